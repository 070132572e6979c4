using System;
using System.Net;
using System.Threading;
using Sah.Online;

// Starts the game server: SahServer [port] [save file]. It runs until it is stopped.
var port = args.Length > 0 ? int.Parse(args[0]) : 7777;
var save = args.Length > 1 ? args[1] : "accounts.txt";
using var server = new GameServer(IPAddress.Any, port, save);
Console.WriteLine($"Listening on port {server.Port}, saving to {save}");
Thread.Sleep(Timeout.Infinite);
