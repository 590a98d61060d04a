/*
 * Checks a portal HTTPS address read from a JSON config, makes sure the required graphics files on
 * disk match a manifest of sizes and SHA-256 hashes (importing them from a user-chosen folder if
 * not), then opens loopback TCP listeners and starts the game client. The listener on port 28680
 * takes plain HTTP login posts and forwards them to the portal's /client/login, moving a transport
 * ticket from the reply into shared static state. Each world key in Ports gets its own listener
 * that tunnels raw TCP traffic over a WebSocket to /client/game/{world}, sending that ticket, so a
 * login must succeed before any game connection is relayed. Listeners and tunnels all stop through
 * the shared Stop token when Main ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class SyveLio
{
    /// <summary>
    /// The config, the manifest, the assets and the client executable are all resolved against this
    /// folder.
    /// </summary>
    private static string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The limit is raised above the serializer's default so that large manifests and portal
    /// replies still parse.
    /// </summary>
    private static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8000000 };
    /// <summary>
    /// Keys are the world names placed in the game URL, and values are the loopback ports the
    /// client connects to for each world.
    /// </summary>
    private static Dictionary<string, int> Ports = new Dictionary<string, int> { { "w01", 22785 }, { "w02", 22885 }, { "w03", 22985 } };
    /// <summary>
    /// Cancelled in Main's finally block, or by Ctrl+C in relay mode; the accept loops and each
    /// game tunnel's linked token watch it.
    /// </summary>
    private static CancellationTokenSource Stop = new CancellationTokenSource();
    private static List<TcpListener> Listeners = new List<TcpListener>();
    /// <summary>
    /// Server keeps only the scheme and authority; Login sets Ticket and Game reads it; ActiveLogin
    /// is a 0/1 flag taken with Interlocked.
    /// </summary>
    private static string Server, Ticket; private static int ActiveLogin;

    /// <summary>
    /// Lowercase hex with no dashes, the same form as the manifest's sha256 strings, so a plain
    /// string compare is enough.
    /// </summary>
    private static string Hash(string path)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Maps a manifest path to an absolute path under Root. It accepts only relative paths below
    /// data/things/1525/ that contain no "..": "data/things/1525/a.spr" becomes
    /// Root\data\things\1525\a.spr, while "/x" or "data/things/1525/../../a" throw.
    /// </summary>
    private static string SafeAsset(string rel)
    {
        rel = rel.Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(rel) || rel.Contains("..") || !rel.StartsWith("data" + Path.DirectorySeparatorChar + "things" + Path.DirectorySeparatorChar + "1525" + Path.DirectorySeparatorChar)) throw new Exception("Manifesto grafico invalido.");
        var full = Path.GetFullPath(Path.Combine(Root, rel));
        // Checked again after normalization, so any path that GetFullPath resolves outside Root is
        // refused; the compare ignores case.
        if (!full.StartsWith(Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase)) throw new Exception("Caminho grafico invalido.");
        return full;
    }
    /// <summary>
    /// Entries whose file already has the right size and hash are skipped. With source null the
    /// method only checks and returns false at the first mismatch; otherwise it copies a matching
    /// file from source over the target, and throws if none is found. It returns true once every
    /// entry is satisfied.
    /// </summary>
    private static bool Assets(string source)
    {
        var required = (object[])Json.DeserializeObject(File.ReadAllText(Path.Combine(Root, "assets-required.json")));
        foreach (Dictionary<string, object> item in required)
        {
            var rel = (string)item["path"]; var hash = (string)item["sha256"]; var target = SafeAsset(rel);
            // Size is compared first, so the file is hashed only when its length already matches.
            if (File.Exists(target) && new FileInfo(target).Length == Convert.ToInt64(item["size"]) && Hash(target) == hash) continue;
            if (source == null) return false;
            // Strips the prefix that SafeAsset enforced, so "data/things/1525/sub/a.spr" gives
            // "sub/a.spr".
            var name = rel.Substring("data/things/1525/".Length);
            // A source folder laid out like the install is tried first, then a flat folder holding
            // the file directly.
            var candidates = new[] { Path.Combine(source, rel.Replace('/', Path.DirectorySeparatorChar)), Path.Combine(source, name) };
            string valid = null;
            foreach (var c in candidates) if (File.Exists(c) && new FileInfo(c).Length == Convert.ToInt64(item["size"]) && Hash(c) == hash) { valid = c; break; }
            if (valid == null) throw new Exception("Graficos incompativeis ou incompletos. Necessario: Tibia 15.25.0a00a0. Arquivo: " + name);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(valid, target, true);
        }
        return true;
    }
    /// <summary>
    /// Any failure here throws, and Main reports it and returns 1.
    /// </summary>
    private static void LoadConfig()
    {
        var network = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Root, "syvelio-network.json")));
        Server = (string)network["url"];
        // The url must have no surrounding whitespace, use https, name one of the allowed hosts,
        // and have root path, default port, and no user info, query or fragment. The pattern
        // allows one subdomain label of 1 to 63 lowercase letters, digits or hyphens that neither
        // starts nor ends with a hyphen.
        Uri u; if (Server != Server.Trim() || !Uri.TryCreate(Server, UriKind.Absolute, out u) || u.Scheme != "https" ||
            (!u.Host.Equals("game-portal.example", StringComparison.OrdinalIgnoreCase) &&
             !u.Host.Equals("www.game-portal.example", StringComparison.OrdinalIgnoreCase) &&
             !Regex.IsMatch(u.Host, @"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.trycloudflare\.com$")) ||
            u.AbsolutePath != "/" || !u.IsDefaultPort || u.UserInfo != "" || u.Query != "" || u.Fragment != "") throw new Exception("Endereco HTTPS do SyveLio invalido.");
        Server = u.GetLeftPart(UriPartial.Authority);
        // Sets TLS 1.2 for the HttpWebRequest calls made later.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }
    /// <summary>
    /// Status text is OK for 200 and Error for anything else; Content-Length counts UTF-8 bytes,
    /// not characters, and Connection: close matches the one response each connection gets.
    /// </summary>
    private static async Task Reply(NetworkStream stream, int status, string body)
    {
        var payload = System.Text.Encoding.UTF8.GetBytes(body);
        var headers = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\nContent-Type: application/json\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + payload.Length + "\r\n\r\n";
        var headerBytes = System.Text.Encoding.ASCII.GetBytes(headers);
        await stream.WriteAsync(headerBytes, 0, headerBytes.Length);
        await stream.WriteAsync(payload, 0, payload.Length);
    }
    /// <summary>
    /// Headers are read one byte at a time up to the blank line, so no body bytes are taken before
    /// Content-Length is known. Requests with an Origin header get 403 on any path, GET / returns
    /// an identity JSON, other methods get 404, and POST / is forwarded to the portal.
    /// </summary>
    private static async Task Login(TcpClient client)
    {
        using (client) using (var s = client.GetStream()) try
        {
            client.ReceiveTimeout = 10000; client.SendTimeout = 10000;
            var headerBytes = new List<byte>();
            var one = new byte[1];
            while (headerBytes.Count < 16384)
            {
                var n = await s.ReadAsync(one, 0, 1);
                if (n == 0) return;
                headerBytes.Add(one[0]);
                int count = headerBytes.Count;
                if (count >= 4 && headerBytes[count - 4] == 13 && headerBytes[count - 3] == 10 && headerBytes[count - 2] == 13 && headerBytes[count - 1] == 10) break;
            }
            var headers = System.Text.Encoding.ASCII.GetString(headerBytes.ToArray());
            // If 16384 bytes pass with no blank line, the loop ends and the connection closes
            // without a reply.
            if (!headers.EndsWith("\r\n\r\n")) return;
            if (headers.IndexOf("\r\nOrigin:", StringComparison.OrdinalIgnoreCase) >= 0) await Reply(s, 403, "{}");
            else if (headers.StartsWith("GET / ")) await Reply(s, 200, "{\"service\":\"syvelio-local-relay/1\"}");
            else if (!headers.StartsWith("POST / ")) await Reply(s, 404, "{}");
            else
            {
                int contentLength = 0;
                // The last Content-Length line wins, and an unparseable value yields 0;
                // "Content-Length: 120" gives Substring(15) = " 120", which parses to 120.
                foreach (var line in headers.Split(new[] { "\r\n" }, StringSplitOptions.None)) if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(line.Substring(15).Trim(), out contentLength);
                if (contentLength <= 0 || contentLength > 8192) { await Reply(s, 400, "{}"); return; }
                var body = new byte[contentLength]; int filled = 0;
                while (filled < contentLength) { int n = await s.ReadAsync(body, filled, contentLength - filled); if (n == 0) return; filled += n; }
                // A second login that arrives while one is in flight gets 429 at once instead of
                // waiting; the finally block clears the flag.
                if (Interlocked.CompareExchange(ref ActiveLogin, 1, 0) != 0) { await Reply(s, 429, "{}"); return; }
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(Server + "/client/login");
                // With redirects off, the body is posted only to the validated Server.
                request.UserAgent = "SyveLio-Launcher/1.0"; request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.AllowAutoRedirect = false; request.ContentLength = body.Length;
                    string raw;
                    // Timeout does not bind the asynchronous calls below, so the request is aborted once
                    // it runs out; a portal that never answers cannot hold the login forever.
                    using (var timeout = new CancellationTokenSource(request.Timeout)) using (timeout.Token.Register(request.Abort))
                    {
                        using (var upstream = await request.GetRequestStreamAsync()) await upstream.WriteAsync(body, 0, body.Length);
                        using (var upstreamResponse = await request.GetResponseAsync())
                        using (var reader = new StreamReader(upstreamResponse.GetResponseStream()))
                            raw = await reader.ReadToEndAsync();
                    }
                    var decoded = (Dictionary<string, object>)Json.DeserializeObject(raw);
                    // The ticket is kept for Game and removed, so the client sees only the other
                    // fields.
                    if (decoded.ContainsKey("syvelio_transport"))
                    {
                        var transport = (Dictionary<string, object>)decoded["syvelio_transport"];
                        Ticket = (string)transport["ticket"]; decoded.Remove("syvelio_transport");
                    }
                    await Reply(s, 200, Json.Serialize(decoded));
                }
                finally
                {
                    Interlocked.Exchange(ref ActiveLogin, 0);
                    // Clears the request bytes once they have been forwarded or have failed.
                    Array.Clear(body, 0, body.Length);
                }
            }
        }
        catch (Exception)
        {
            // Any failure, such as a timeout, a non-object reply or a cast error, is answered with
            // status 200 and a JSON error object for the client to show. Errors from this write
            // are ignored because the connection may already be gone.
            try { Reply(s, 200, "{\"errorCode\":3,\"errorMessage\":\"SyveLio indisponivel. Verifique o site e baixe o cliente atualizado.\"}").GetAwaiter().GetResult(); } catch { }
        }
    }
    /// <summary>
    /// Returns without connecting if no login has stored a ticket yet. Two pumps then run over one
    /// token: upload sends each TCP read as one binary WebSocket message, and download writes each
    /// received chunk to TCP, stopping on a text or close message.
    /// </summary>
    private static async Task Game(TcpClient client, string world)
    {
        using (client)
        using (var ws = new ClientWebSocket())
        using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(Stop.Token))
        {
            try
            {
                if (Ticket == null) return;
                ws.Options.SetRequestHeader("Authorization", "Bearer " + Ticket);
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                // Connecting has 20 seconds; after that the same token is reset to three hours,
                // which caps each session.
                cancel.CancelAfter(TimeSpan.FromSeconds(20));
                await ws.ConnectAsync(new Uri(Server.Replace("https://", "wss://") + "/client/game/" + world), cancel.Token);
                cancel.CancelAfter(TimeSpan.FromHours(3));
                client.NoDelay = true;
                var stream = client.GetStream();
                var upload = Task.Run(async delegate {
                    var buffer = new byte[32768];
                    while (!cancel.IsCancellationRequested)
                    {
                        var read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token);
                        if (read == 0) break;
                        await ws.SendAsync(new ArraySegment<byte>(buffer, 0, read), WebSocketMessageType.Binary, true, cancel.Token);
                    }
                });
                var download = Task.Run(async delegate {
                    var buffer = new byte[65536];
                    while (!cancel.IsCancellationRequested)
                    {
                        var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
                        if (result.MessageType != WebSocketMessageType.Binary) break;
                        // A message larger than the 64 KB buffer arrives over several receives,
                        // each written in order, so the TCP stream stays continuous.
                        await stream.WriteAsync(buffer, 0, result.Count, cancel.Token);
                    }
                });
                // Whichever pump ends first cancels the token and closes the socket, which
                // unblocks the other; its exception is then swallowed.
                await Task.WhenAny(upload, download); cancel.Cancel(); client.Close();
                try { await Task.WhenAll(upload, download); } catch { }
            }
            catch { }
        }
    }
    /// <summary>
    /// Binds to loopback only with a backlog of 8 and registers the listener for Main's cleanup. A
    /// null world marks the login port. Handlers are not awaited, so connections run at the same
    /// time; an accept error after Stop ends the loop, and other errors are retried.
    /// </summary>
    private static void Listen(int port, string world)
    {
        var listener = new TcpListener(IPAddress.Loopback, port); listener.Start(8); Listeners.Add(listener);
        Task.Run(async delegate {
            while (!Stop.IsCancellationRequested)
            {
                try { var c = await listener.AcceptTcpClientAsync(); var _ = world == null ? Login(c) : Game(c, world); }
                catch { if (Stop.IsCancellationRequested) break; }
            }
        });
    }
    [STAThread]
    private static int Main(string[] args)
    {
        bool relayOnly = Array.IndexOf(args, "--relay-only") >= 0;
        bool checkConfig = Array.IndexOf(args, "--check-config") >= 0;
        try
        {
            LoadConfig();
            if (checkConfig) { Console.WriteLine("SyveLio HTTPS endpoint valid."); return 0; }
            // The import mode needs exactly two arguments and reports errors through the message
            // box, because neither console flag is set.
            if (args.Length == 2 && args[0] == "--import-assets") { Assets(Path.GetFullPath(args[1])); Console.WriteLine("Graficos locais verificados e importados."); return 0; }
            // Relay-only mode skips the asset check, since it never starts the client.
            if (!relayOnly && !Assets(null))
            {
                // Declining either prompt exits with 2; a failed import throws and exits with 1.
                if (MessageBox.Show("O download nao inclui graficos de terceiros. Importe os seus arquivos locais compativeis com 15.25.0a00a0, somente se voce tem direito de usa-los. Continuar?", "SyveLio - graficos locais", MessageBoxButtons.YesNo) != DialogResult.Yes) return 2;
                using (var dialog = new FolderBrowserDialog()) { dialog.Description = "Selecione a pasta dos seus graficos 15.25.0a00a0 ou outro cliente local autorizado."; if (dialog.ShowDialog() != DialogResult.OK) return 2; Assets(dialog.SelectedPath); }
            }
            // Listeners start before the client launches, so the client can connect right away.
            Listen(28680, null); foreach (var pair in Ports) Listen(pair.Value, pair.Key);
            Console.WriteLine("SyveLio: conexao HTTPS ativa. Mantenha esta janela aberta enquanto joga.");
            if (relayOnly)
            {
                // Ctrl+C is cancelled so the process keeps running until the polling loop sees
                // Stop, checking every 300 ms.
                Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) { e.Cancel = true; Stop.Cancel(); };
                while (!Stop.IsCancellationRequested) Thread.Sleep(300);
            }
            else
            {
                var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Root, "otclient_gl_x64.exe")) { WorkingDirectory = Root, UseShellExecute = false });
                // The relay lives exactly as long as the client process; after it exits, finally
                // stops every listener and tunnel.
                process.WaitForExit();
            }
            return 0;
        }
        catch (Exception ex)
        {
            if (relayOnly || checkConfig) Console.Error.WriteLine(ex.Message);
            else MessageBox.Show(ex.Message, "SyveLio - nao foi possivel iniciar");
            return 1;
        }
        finally { Stop.Cancel(); foreach (var listener in Listeners) listener.Stop(); }
    }
}
