// Stand-in for the game client otclient_gl_x64.exe (a host program, not rebuilt here). It does what
// the client does with the launcher: reads an email and a password from standard input, logs in
// through the login relay and prints the reply, then sends each further line to world w01 through
// its game relay and prints what comes back, until the input ends.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

internal class Client
{
    private static int Main()
    {
        var email = Console.ReadLine(); var password = Console.ReadLine();
        using (var web = new WebClient())
        {
            web.Headers[HttpRequestHeader.ContentType] = "application/json";
            Console.WriteLine(web.UploadString("http://127.0.0.1:28680/", new JavaScriptSerializer().Serialize(new { type = "login", email, password })));
        }
        using (var game = new TcpClient("127.0.0.1", 22785))
        {
            var stream = game.GetStream(); var buffer = new byte[65536];
            for (string line; (line = Console.ReadLine()) != null; )
            {
                var bytes = Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
                Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
            }
        }
        return 0;
    }
}
