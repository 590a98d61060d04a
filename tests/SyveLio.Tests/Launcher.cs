using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

// The launcher uses fixed ports, so its runs never overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built SyveLio.exe under Mono as a separate process, as a user does.
internal static class Launcher
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    public static readonly string Output = Path.Combine(Repo, "src", "bin", "Debug", "net48");
    public static readonly string Graphics = Path.Combine(Repo, "stubs", "graphics");

    private static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "src", "SyveLio.csproj")) ? dir : FindRepo(Path.GetDirectoryName(dir));

    // A copy of the output folder, for runs that change files in it.
    public static string Copy()
    {
        var dir = Directory.CreateTempSubdirectory("syvelio-").FullName;
        foreach (var file in Directory.GetFiles(Output)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        return dir;
    }

    public static Process Start(string dir, string file, string args) =>
        Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });

    // Runs SyveLio.exe to its end; a window titled `window` is answered with Return once it shows.
    public static (int Code, string Out, string Err) Run(string dir, string args, string input = "", string window = null)
    {
        using var launcher = Start(dir, "mono", "SyveLio.exe " + args);
        using var answer = window == null ? null : Process.Start("xdotool", new[] { "search", "--sync", "--name", window, "sleep", "1", "key", "--window", "%1", "Return" });
        var output = launcher.StandardOutput.ReadToEndAsync(); var error = launcher.StandardError.ReadToEndAsync();
        launcher.StandardInput.Write(input); launcher.StandardInput.Close();
        var ended = launcher.WaitForExit(120000);
        if (!ended) launcher.Kill(true);
        var answered = answer == null || answer.WaitForExit(5000) && answer.ExitCode == 0;
        if (answer is { HasExited: false }) answer.Kill();
        Assert.True(ended, "SyveLio.exe did not end");
        Assert.True(answered, "no window titled " + window);
        return (launcher.ExitCode, output.Result, error.Result);
    }

    // Sends a request to the login relay and reads until the relay closes the connection.
    public static string Raw(string request)
    {
        using var client = new TcpClient("127.0.0.1", 28680) { ReceiveTimeout = 30000 };
        client.GetStream().Write(Encoding.UTF8.GetBytes(request));
        return new StreamReader(client.GetStream()).ReadToEnd();
    }

    public static string Login(string body) => Raw("POST / HTTP/1.1\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
}

// --relay-only on a terminal, as a user starts it, so that Ctrl+C (the terminal's ^C) reaches it;
// exec leaves no shell between the terminal and Mono to be ended by ^C instead.
internal sealed class Relay : IDisposable
{
    private readonly Process script = Launcher.Start(Launcher.Output, "script", "-qec \"exec mono SyveLio.exe --relay-only\" /dev/null");

    // Once listening, Mono asks the terminal for its cursor (ESC[6n) and reads the answer before it
    // takes Ctrl+C: answered here as a terminal does.
    public Relay()
    {
        var seen = new StringBuilder();
        for (int c; !seen.ToString().EndsWith("\x1b[6n") && (c = script.StandardOutput.Read()) >= 0; ) seen.Append((char)c);
        script.StandardInput.Write("\x1b[1;1R");
    }

    // At its exit Mono at times waits for an idle thread-pool worker to time out, up to a minute.
    public int CtrlC()
    {
        script.StandardInput.Write("\x03"); script.StandardInput.Flush();
        return script.WaitForExit(90000) ? script.ExitCode : -1;
    }

    public void Dispose()
    {
        if (!script.HasExited) script.Kill(true);
        script.Dispose();
    }
}

// The stand-in portal (stubs/portal), started once for the tests that reach it.
public sealed class Portal : IDisposable
{
    private readonly Process portal = Launcher.Start(Launcher.Repo, "dotnet", "stubs/portal/bin/Debug/net10.0/portal.dll");

    public Portal()
    {
        portal.BeginOutputReadLine(); portal.BeginErrorReadLine();
        for (var i = 0; ; i++)
            try { new TcpClient("127.0.0.1", 443).Dispose(); return; }
            catch (SocketException) when (i < 150) { Thread.Sleep(200); }
    }

    public void Dispose()
    {
        portal.Kill(true);
        portal.Dispose();
    }
}

[CollectionDefinition("portal")]
public class PortalCollection : ICollectionFixture<Portal> { }
