// Stand-in for Unity's master server: listens on 127.0.0.1 (port from the first argument, default
// 23466) and speaks one line at a time. "REGISTER type port name" registers the host at the
// address it connects from, answers "OK" and keeps the entry until that connection closes;
// "LIST type" answers a "HOST ip port name" line for each host of that type, then "END".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MasterServer
{
    public static class Program
    {
        sealed class Host
        {
            public string type, ip, name;
            public int port;
        }

        static readonly List<Host> hosts = new List<Host>();

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 23466;
            // Bound to the loopback address only, so only programs on this machine can register or
            // list hosts; Unity's master server is reached over the network from other machines.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Say("master server listening on 127.0.0.1:" + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Say(string line)
        {
            lock (hosts)
                Console.WriteLine(line);
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                    var words = (reader.ReadLine() ?? "").Split(' ', 4);
                    var ip = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    if (words[0] == "REGISTER" && words.Length >= 3 && int.TryParse(words[2], out var hostPort))
                    {
                        var host = new Host { type = words[1], ip = ip, port = hostPort, name = words.Length > 3 ? words[3] : "" };
                        lock (hosts)
                            hosts.Add(host);
                        Say("registered '" + host.name + "' (" + host.type + ") at " + ip + ":" + hostPort);
                        writer.WriteLine("OK");
                        while (reader.ReadLine() != null) { }
                        lock (hosts)
                            hosts.Remove(host);
                        Say("unregistered '" + host.name + "' at " + ip + ":" + hostPort);
                    }
                    else if (words[0] == "LIST" && words.Length >= 2)
                    {
                        List<Host> found;
                        lock (hosts)
                            found = hosts.Where(h => h.type == words[1]).ToList();
                        Say("host list for " + words[1] + ": " + found.Count + " host(s)");
                        foreach (var h in found)
                            writer.WriteLine("HOST " + h.ip + " " + h.port + " " + h.name);
                        writer.WriteLine("END");
                    }
                    else
                        writer.WriteLine("ERROR");
                }
                catch (IOException) { }
            }
        }
    }
}
