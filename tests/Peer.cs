using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Sah.Online;
using Xunit;

// A raw client of the line protocol, over a real loopback connection.
sealed class Peer : IDisposable
{
    readonly TcpClient tcp;
    readonly StreamReader reader;
    readonly StreamWriter writer;
    public string Session;

    public Peer(GameServer server, string session = "none")
    {
        tcp = new TcpClient("localhost", server.Port) { ReceiveTimeout = 5000 };
        reader = new StreamReader(tcp.GetStream());
        writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
        Send("HELLO", GameServer.Version, session);
    }

    // A new account, signed in.
    public static Peer Join(GameServer server, string name)
    {
        var peer = new Peer(server);
        peer.Send("REGISTER", name, "password1");
        peer.Expect("WELCOME");
        return peer;
    }

    public void Send(params object[] fields) => writer.WriteLine(string.Join("\t", fields));

    // Skips lines until one that starts with the given fields.
    public string[] Expect(string start, int seconds = 5)
    {
        tcp.ReceiveTimeout = seconds * 1000;
        for (;;)
        {
            var line = reader.ReadLine();
            Assert.NotNull(line);
            if (line.StartsWith("SESSION\t")) Session = line.Split('\t')[1];
            if ((line + "\t").StartsWith(start + "\t")) return line.Split('\t');
        }
    }

    public void Dispose() => tcp.Dispose();
}

// A server on a free port with its own save file.
sealed class TestServer : IDisposable
{
    public readonly string Save = Path.GetTempFileName();
    public GameServer Server;

    public TestServer() => Restart();

    public void Restart()
    {
        Server?.Dispose();
        Server = new GameServer(IPAddress.Loopback, 0, Save);
    }

    // Two players in a started game of 100 tokens and 5 minutes, white first.
    public (Peer, Peer) Game(string a = "alice", string b = "bob")
    {
        var one = Peer.Join(Server, a);
        var two = Peer.Join(Server, b);
        one.Send("FIND", 100, 5);
        one.Expect("SEARCH");
        two.Send("FIND", 100, 5);
        var white = one.Expect("START")[1] == "1";
        two.Expect("START");
        return white ? (one, two) : (two, one);
    }

    public void Dispose()
    {
        Server.Dispose();
        File.Delete(Save);
    }
}
