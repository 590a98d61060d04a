// Stand-in for the game portal at https://game-portal.example (a game's server, not rebuilt here).
// Run as root: it makes this machine answer for the portal's names, serves HTTPS on 127.0.0.1:443
// with a self-signed certificate that Mono is made to trust, issues a ticket for each login and
// echoes each game WebSocket message back prefixed with its world's name.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

const string HostsLine = "127.0.0.1 game-portal.example www.game-portal.example";
if (!File.ReadAllLines("/etc/hosts").Contains(HostsLine)) File.AppendAllText("/etc/hosts", HostsLine + "\n");

// A new subject each start: Mono's user store files a certificate under its subject's hash, and
// cert-sync drops the one it replaces, so a reused subject would lose the new file with the old.
var request = new CertificateRequest("CN=game-portal.example " + Guid.NewGuid(), RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("game-portal.example"); names.AddDnsName("www.game-portal.example");
request.CertificateExtensions.Add(names.Build());
var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var pem = Path.Combine(Path.GetTempPath(), "game-portal.pem");
File.WriteAllText(pem, certificate.ExportCertificatePem());
Process.Start("cert-sync", "--user " + pem).WaitForExit();

var tickets = new ConcurrentDictionary<string, string>();
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/client/login", async (HttpRequest http) =>
{
    string email;
    try { email = JsonNode.Parse(await new StreamReader(http.Body).ReadToEndAsync())["email"]?.ToString(); }
    catch (Exception) { return Results.BadRequest(); }
    var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tickets[ticket] = email;
    return Results.Json(new { session = new { email }, syvelio_transport = new { ticket } });
});

app.Map("/client/game/{world}", async (HttpContext http, string world) =>
{
    var authorization = http.Request.Headers.Authorization.ToString();
    if (!http.WebSockets.IsWebSocketRequest || !authorization.StartsWith("Bearer ") || !tickets.ContainsKey(authorization.Substring(7)))
    {
        http.Response.StatusCode = 401;
        return;
    }
    using var socket = await http.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[65536];
    var prefix = Encoding.ASCII.GetBytes(world + ":");
    while (true)
    {
        var received = await socket.ReceiveAsync(buffer, http.RequestAborted);
        if (received.MessageType == WebSocketMessageType.Close) break;
        await socket.SendAsync(prefix.Concat(buffer.Take(received.Count)).ToArray(), WebSocketMessageType.Binary, true, http.RequestAborted);
    }
});

app.Run();
