// Stand-in for the Wakeel server, runtime\WakeelServer.exe: the office web application is not in
// this repository. Serves the files under WAKEEL_APP_DIR/public on HOST:PORT, as the launcher sets
// them, and keeps the office data file DATA_DIR/db.json.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal static class Server
{
    private static string Public;

    private static int Main()
    {
        string data = Environment.GetEnvironmentVariable("DATA_DIR");
        Directory.CreateDirectory(data);
        if (!File.Exists(Path.Combine(data, "db.json"))) File.WriteAllText(Path.Combine(data, "db.json"), "{}");
        Public = Path.Combine(Environment.GetEnvironmentVariable("WAKEEL_APP_DIR"), "public");

        TcpListener listener = new TcpListener(IPAddress.Parse(Environment.GetEnvironmentVariable("HOST")), int.Parse(Environment.GetEnvironmentVariable("PORT")));
        listener.Start();
        Console.WriteLine("Wakeel server listening on " + listener.LocalEndpoint);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(delegate() { Answer(client); }).Start();
        }
    }

    // One request a connection; a connection that sends nothing (the launcher's port probe) just ends.
    private static void Answer(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream);
                string request = reader.ReadLine();
                if (request == null) return;
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }

                string path = request.Split(' ')[1].Split('?')[0].TrimStart('/');
                string file = Path.Combine(Public, path == "" ? "index.html" : path);
                bool found = File.Exists(file);
                byte[] body = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("Not found");
                string type = file.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream";
                byte[] head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                    "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
                Console.WriteLine(request + " " + (found ? 200 : 404));
            }
            catch (IOException) { }
        }
    }
}
