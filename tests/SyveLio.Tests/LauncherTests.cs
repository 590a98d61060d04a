using System.Net.Sockets;
using System.Text;
using Xunit;

public class ConfigAndGraphicsTests
{
    /// <summary>
    /// Passing this title to Launcher.Run presses Return on the error window and also asserts that
    /// the window showed.
    /// </summary>
    private const string ErrorWindow = "SyveLio - nao foi possivel iniciar";

    [Fact]
    public void CheckConfigAcceptsTheShippedPortal()
    {
        var run = Launcher.Run(Launcher.Output, "--check-config");
        Assert.Equal((0, "SyveLio HTTPS endpoint valid."), (run.Code, run.Out.Trim()));
    }

    [Fact]
    public void CheckConfigRefusesUrlsOutsideTheHostRule()
    {
        var dir = Launcher.Copy();
        // Each URL breaks the accepted form in one way: plain http, a path, a port, a leading
        // space, or a host other than the portal's.
        foreach (var url in new[] { "http://game-portal.example", "https://game-portal.example/client", "https://game-portal.example:8443", " https://game-portal.example", "https://other.example", "https://a.b.trycloudflare.com" })
        {
            File.WriteAllText(Path.Combine(dir, "syvelio-network.json"), "{\"url\": \"" + url + "\"}");
            var run = Launcher.Run(dir, "--check-config");
            // The URL is kept in the tuple so that a failure names the URL that was let through.
            Assert.Equal((url, 1, "Endereco HTTPS do SyveLio invalido."), (url, run.Code, run.Err.Trim()));
        }
    }

    [Fact]
    public void ImportTakesGraphicsAtTheirPathOrFlat()
    {
        var dir = Launcher.Copy();
        var source = Directory.CreateTempSubdirectory("graphics-").FullName;
        // The catalog sits at its path under data/things/1525, while appearances.dat lies flat at
        // the source root; both must end up under data/things/1525.
        Directory.CreateDirectory(Path.Combine(source, "data/things/1525"));
        File.Copy(Path.Combine(Launcher.Graphics, "catalog-content.json"), Path.Combine(source, "data/things/1525/catalog-content.json"));
        File.Copy(Path.Combine(Launcher.Graphics, "appearances.dat"), Path.Combine(source, "appearances.dat"));
        var run = Launcher.Run(dir, "--import-assets " + source);
        Assert.Equal((0, "Graficos locais verificados e importados."), (run.Code, run.Out.Trim()));
        foreach (var name in new[] { "catalog-content.json", "appearances.dat" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(Launcher.Graphics, name)), File.ReadAllBytes(Path.Combine(dir, "data/things/1525", name)));
    }

    [Fact]
    public void ImportRefusesAWrongFileOrAManifestEntryOutsideTheGraphicsFolder()
    {
        var wrong = Directory.CreateTempSubdirectory("graphics-").FullName;
        // A bare JSON object stands in for the catalog; the import must fail and copy nothing.
        File.WriteAllText(Path.Combine(wrong, "catalog-content.json"), "{}\n");
        var dir = Launcher.Copy();
        Assert.Equal(1, Launcher.Run(dir, "--import-assets " + wrong, window: ErrorWindow).Code);
        Assert.False(File.Exists(Path.Combine(dir, "data/things/1525/catalog-content.json")));

        dir = Launcher.Copy();
        var manifest = Path.Combine(dir, "assets-required.json");
        // Moves the manifest's catalog entry out of data/things/1525, so the import must refuse it
        // even when the graphics are right.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("data/things/1525/catalog", "data/catalog"));
        Assert.Equal(1, Launcher.Run(dir, "--import-assets " + Launcher.Graphics, window: ErrorWindow).Code);
        Assert.False(File.Exists(Path.Combine(dir, "data/catalog-content.json")));
    }
}

[Collection("portal")]
public class RelayTests
{
    private const string LoginBody = "{\"type\":\"login\",\"email\":\"a@b\",\"password\":\"secret\"}";

    [Fact]
    public void LoginRelayAnswersWithThePortalReplyLessTheTransport()
    {
        using var relay = new Relay();
        var reply = Launcher.Login(LoginBody);
        Assert.StartsWith("HTTP/1.1 200 ", reply);
        // The portal replies with session and syvelio_transport; only session may come back
        // through the relay.
        Assert.EndsWith("\r\n\r\n{\"session\":{\"email\":\"a@b\"}}", reply);
    }

    [Fact]
    public void GameRelaysReachTheirWorldsAfterALoginAndCtrlCEndsThem()
    {
        using var relay = new Relay();
        Launcher.Login(LoginBody);
        // The game ports are 100 apart, and each is paired with the world name that the portal's
        // echo puts in front of the message.
        foreach (var (port, world) in new[] { (22785, "w01"), (22885, "w02"), (22985, "w03") })
        {
            using var game = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 30000 };
            game.GetStream().Write("ping"u8);
            var buffer = new byte[64];
            Assert.Equal(world + ":ping", Encoding.ASCII.GetString(buffer, 0, game.GetStream().Read(buffer)));
        }
        // An exit code of 0 shows that Ctrl+C ended the relay; -1 means it had not ended within 90
        // seconds.
        Assert.Equal(0, relay.CtrlC());
    }

    [Fact]
    public void RelaysRefuseWhatTheyDoNotServe()
    {
        using var relay = new Relay();
        using (var game = new TcpClient("127.0.0.1", 22785) { ReceiveTimeout = 30000 })
            Assert.Equal(0, game.GetStream().Read(new byte[64]));
        Assert.StartsWith("HTTP/1.1 403 ", Launcher.Raw("GET / HTTP/1.1\r\nOrigin: http://page.example\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 404 ", Launcher.Raw("GET /x HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 400 ", Launcher.Raw("POST / HTTP/1.1\r\n\r\n"));
        // A body declared at 8193 bytes is refused, just as a missing Content-Length is.
        Assert.StartsWith("HTTP/1.1 400 ", Launcher.Raw("POST / HTTP/1.1\r\nContent-Length: 8193\r\n\r\n"));
        // A body that is not JSON still gets a JSON reply, with errorCode 3.
        Assert.Contains("\r\n\r\n{\"errorCode\":3,", Launcher.Login("not json"));
    }

    [Fact]
    public void PlainStartWithGraphicsInPlaceRunsTheClientThroughTheRelays()
    {
        var dir = Launcher.Copy();
        var graphics = Directory.CreateDirectory(Path.Combine(dir, "data/things/1525")).FullName;
        foreach (var file in Directory.GetFiles(Launcher.Graphics)) File.Copy(file, Path.Combine(graphics, Path.GetFileName(file)));
        // The stub client takes the email and the password, then hello as its one game line.
        var run = Launcher.Run(dir, "", "a@b\nsecret\nhello\n");
        Assert.Equal(0, run.Code);
        // The stub client prints the login reply, then w01's echo of hello.
        Assert.Contains("{\"session\":{\"email\":\"a@b\"}}" + Environment.NewLine + "w01:hello", run.Out);
    }
}
