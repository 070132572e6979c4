/*
 * Runs a TCP chess server. An accept thread takes connections, and one thread per connection
 * splits the incoming bytes into tab-separated lines and queues them. A single loop thread ticks
 * room clocks, handles every queued line and runs the callbacks left by background password
 * hashing. Once the constructor returns, the account, room, token, record and wallet dictionaries
 * are touched only on that loop thread, so the queues are the only hand-off between threads.
 * Players register or log in, search by stake and minutes, get paired into a Room whose stakes the
 * TokenBank locks, and play through Match. When a game finishes, the stake is settled, records are
 * rated and the whole state is rewritten to a tab-separated save file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sah.Core;

namespace Sah.Online
{
    // Clients can run hostile builds and race cleverly. None of that changes who owes what.
    public sealed class GameServer : IDisposable
    {
        /// <summary>
        /// Guest closes any connection whose HELLO carries a different value in its second field.
        /// </summary>
        public const string Version = "6";
        /// <summary>
        /// Counts every open connection, logged in or not; Accept closes new sockets once the count
        /// reaches this.
        /// </summary>
        private const int MaxClients = 500;
        /// <summary>
        /// Added once when a player who became broke on an earlier UTC day enters again.
        /// </summary>
        private const int DailyTokens = 200;
        /// <summary>
        /// A room that is not playing is closed once some player in it has been offline for longer
        /// than this without a break.
        /// </summary>
        private const double EmptyRoomSeconds = 60;
        /// <summary>
        /// The clock stays frozen for this long before the first move; see Tick.
        /// </summary>
        public const double IntroSeconds = 4.5;
        private readonly TcpListener listener;
        /// <summary>
        /// With port 0 the OS picks the port, and this reports the one it chose.
        /// </summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        private readonly string savePath;
        private readonly Thread loop;

        private readonly TokenBank bank = new TokenBank();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, Account> byName = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds "" when the account is not broke, or the UTC day its balance first fell below
        /// TokenBank.Stakes[0] after a game.
        /// </summary>
        private readonly Dictionary<string, string> brokeSince = new Dictionary<string, string>();
        private readonly Dictionary<string, Record> records = new Dictionary<string, Record>();
        private readonly Dictionary<string, Wallet> wallets = new Dictionary<string, Wallet>();
        private readonly Dictionary<string, Client> online = new Dictionary<string, Client>();
        /// <summary>
        /// The board each player chose; BOARD stores 0 for any board the player's wallet does not
        /// own.
        /// </summary>
        private readonly Dictionary<string, int> boards = new Dictionary<string, int>();
        /// <summary>
        /// Every player in a room, whether waiting, playing or after the game ended, until Close
        /// removes the entry.
        /// </summary>
        private readonly Dictionary<string, Room> roomOf = new Dictionary<string, Room>();
        /// <summary>
        /// Also holds rooms that are still waiting, whose Black is null.
        /// </summary>
        private readonly List<Room> rooms = new List<Room>();

        /// <summary>
        /// Used as a concurrent set whose values are ignored: Accept checks the count, and login
        /// callbacks check membership to skip clients that have gone.
        /// </summary>
        private readonly ConcurrentDictionary<Client, bool> connections = new ConcurrentDictionary<Client, bool>();
        /// <summary>
        /// A null line is the reader's signal that its connection has ended.
        /// </summary>
        private readonly ConcurrentQueue<(Client, string)> inbox = new ConcurrentQueue<(Client, string)>();
        /// <summary>
        /// Work queued by hashing tasks, run by Loop so it never races the dictionaries.
        /// </summary>
        private readonly ConcurrentQueue<Action> finished = new ConcurrentQueue<Action>();
        private volatile bool running = true;

        /// <summary>
        /// Load and SharePlaces run before any thread starts, so nothing reads the dictionaries
        /// while they fill. SharePlaces reaches nobody here, since no one is online yet.
        /// </summary>
        public GameServer(IPAddress address, int port, string savePath)
        {
            this.savePath = savePath;
            listener = new TcpListener(address, port) { ExclusiveAddressUse = true };
            listener.Start();
            Load();
            SharePlaces();
            new Thread(Accept) { IsBackground = true }.Start();
            loop = new Thread(Loop) { IsBackground = true };
            loop.Start();
        }

        public void Dispose()
        {
            // Clearing the flag before Stop lets the exception thrown in AcceptTcpClient fall into
            // Accept's filtered catch and end that thread.
            running = false;
            listener.Stop();
            loop.Join(2000);
            foreach (var c in connections.Keys) c.Tcp.Close(); // Unblocks the readers.
        }

        // One thread per connection only reads; this one listens.
        private void Accept()
        {
            while (running)
            {
                try
                {
                    var tcp = listener.AcceptTcpClient();
                    // Only this thread adds to connections, so the count can only fall between
                    // this check and the add.
                    if (connections.Count >= MaxClients) { tcp.Close(); continue; }
                    tcp.NoDelay = true;
                    // A client that sends nothing for 20 seconds has its read throw, which ends
                    // its reader, so clients must send something such as PING more often than
                    // that.
                    tcp.ReceiveTimeout = 20000;
                    // Send writes on the loop thread, so a stuck write fails after two seconds and
                    // closes that socket instead of stalling every room.
                    tcp.SendTimeout = 2000;
                    var client = new Client { Tcp = tcp };
                    connections[client] = true;
                    new Thread(() => Read(client)) { IsBackground = true }.Start();
                }
                catch (Exception) when (!running) { }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Fills a fixed 512-byte buffer and queues each complete line, keeping the unfinished tail
        /// at the front of the buffer. For example, a read of "PING\nMO" queues "PING", leaves
        /// start at 5, and moves the two bytes "MO" to the front with used set to 2. The loop ends
        /// on a closed stream, on a read error or timeout, on a full buffer with no newline, or on
        /// more than 40 lines in one window.
        /// </summary>
        private void Read(Client client)
        {
            try
            {
                var stream = client.Tcp.GetStream();
                var buffer = new byte[512];          // A valid move is under twenty bytes.
                var window = Stopwatch.StartNew();   // Long lines and floods both come from here.
                int used = 0, count = 0;
                int n;
                while (running && used < buffer.Length && (n = stream.Read(buffer, used, buffer.Length - used)) > 0)
                {
                    used += n;
                    int start = 0;
                    for (int end; (end = Array.IndexOf(buffer, (byte)'\n', start, used - start)) >= 0; start = end + 1)
                    {
                        // The window restarts only when a line arrives after more than a second,
                        // so the 41st line inside one window ends the connection.
                        if (window.ElapsedMilliseconds > 1000) { window.Restart(); count = 0; }
                        if (++count > 40) return;
                        inbox.Enqueue((client, Encoding.UTF8.GetString(buffer, start, end - start)));
                    }
                    used -= start;
                    Array.Copy(buffer, start, buffer, 0, used); // Keep the half line that has not arrived yet.
                }
            }
            catch (Exception) { }
            finally
            {
                // Whatever ended the loop, the client leaves the connection set and the loop is
                // told through a null line.
                connections.TryRemove(client, out _);
                client.Tcp.Close();
                inbox.Enqueue((client, null));
            }
        }

        // The clocks live in rooms and nowhere else.
        private void Loop()
        {
            // Each pass gives every room the real seconds since the previous pass, about 15 ms
            // plus the work done, so clock time does not drift with load.
            var step = Stopwatch.StartNew();
            double last = 0;
            while (running)
            {
                double now = step.Elapsed.TotalSeconds;
                // Iterates over a copy because Tick can call Close, which removes rooms from the
                // list.
                foreach (var room in rooms.ToList()) Tick(room, now - last);
                last = now;
                while (inbox.TryDequeue(out var item))
                    try { Handle(item.Item1, item.Item2); }
                    catch (Exception e) { Console.Error.WriteLine(e); item.Item1.Tcp.Close(); }
                while (finished.TryDequeue(out var done))
                    try { done(); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                Thread.Sleep(15);
            }
        }

        // The intro counts down only before the first move.
        private void Tick(Room room, double seconds)
        {
            // While no move has been made, the intro drains and Match gets no time; for example,
            // 4.5 s at about 15 ms per pass takes roughly 300 passes. Once a move is made the
            // intro is never checked again.
            if (room.Playing)
            {
                if (room.Intro > 0 && room.Moves.Count == 0) { room.Intro -= seconds; return; }
                room.Match.Tick(seconds);
                // A flag fall found by Match.Tick ends the game here, with no client message
                // needed.
                if (room.Match.IsOver) Finish(room);
                return;
            }
            // Runs for waiting and finished rooms. The counter resets whenever every player is
            // online, so only one unbroken absence of more than 60 s closes the room.
            room.EmptySeconds = room.Players.All(p => online.ContainsKey(p.Id)) ? 0 : room.EmptySeconds + seconds;
            if (room.EmptySeconds > EmptyRoomSeconds) Close(room, null);
        }

        private void Send(string id, params object[] fields)
        {
            // Players who are offline are skipped silently.
            if (online.TryGetValue(id, out var client)) Send(client, fields);
        }
        private static void Send(Client client, params object[] fields)
        {
            // Invariant culture keeps clock seconds written with a dot. Each message is one line
            // of tab-separated fields.
            var bytes = Encoding.UTF8.GetBytes(string.Join("\t", fields.Select(f => Convert.ToString(f, CultureInfo.InvariantCulture))) + "\n");
            try { client.Tcp.GetStream().Write(bytes, 0, bytes.Length); }
            catch (Exception) { client.Tcp.Close(); }
        }

        private void Handle(Client client, string line)
        {
            // A null line means the connection dropped. It only matters if this connection still
            // owns its id, since a connection that another login replaced has its Id cleared. The
            // room is kept and its clocks go on, while the other players get AWAY 1.
            if (line == null)
            {
                if (client.Id == null || !online.TryGetValue(client.Id, out var current) || current != client) return;
                online.Remove(client.Id);
                if (roomOf.TryGetValue(client.Id, out var left))
                    foreach (var p in left.Players) Send(p.Id, "AWAY", 1);
                return;
            }
            var fields = line.Split('\t');
            if (client.Id == null) { Guest(client, fields); return; }
            var id = client.Id;
            // Lines from a connection that no longer owns its id in online are dropped.
            if (!online.TryGetValue(id, out var owner) || owner != client) return;
            roomOf.TryGetValue(id, out var room);
            var me = room != null ? room.Players.First(p => p.Id == id) : null;
            // Cases that break out of the switch ignore the line without any reply.
            switch (fields[0])
            {
                case "PING":
                    Send(id, "PONG");
                    return;
                case "TOP":
                    SendTop(id);
                    return;
                case "LOGOUT":
                    // Logging out is refused during a running game. Otherwise the room is left,
                    // and the session is dropped and saved so its token can no longer resume.
                    // Greeted stays set, so the connection can go on to LOGIN or REGISTER.
                    if (room != null && room.Playing) break;
                    if (room != null) Close(room, id);
                    accounts[id].Sessions.Remove(client.Session);
                    Save();
                    online.Remove(id);
                    client.Id = null;
                    Send(client, "LOGIN");
                    return;
                case "BOARD":
                    if (fields.Length != 2 || !int.TryParse(fields[1], out var board)) break;
                    // The stored choice falls back to 0 when the board is not owned. Outside a
                    // match it still reaches the opponent later through SendStart.
                    boards[id] = board = WalletOf(id).Owns(board) ? board : 0;
                    if (room?.Match == null) break;
                    Send(room.Other(me).Id, "BOARD", board);
                    return;
                case "BUY":
                    if (fields.Length != 2 || !int.TryParse(fields[1], out var item)) break;
                    // Saves only on a successful purchase, but always sends the wallet so the
                    // client resyncs.
                    if (WalletOf(id).Buy(item)) Save();
                    SendWallet(id);
                    return;
                case "FIND":
                    if (fields.Length != 3 || room != null) break;
                    Find(id, fields[1], fields[2]);
                    return;
                case "LEAVE":
                    if (room == null || room.Playing) break;
                    Close(room, id);
                    return;
                case "MOVE":
                    if (fields.Length != 4 || room == null || !room.Playing) break;
                    Play(room, me, fields);
                    return;
                case "RESIGN":
                    if (room == null || !room.Playing) break;
                    // Resign gets true when the caller plays White.
                    room.Match.Resign(me == room.White);
                    Finish(room);
                    return;
                case "DRAW":
                    // Repeat offers from the same side are ignored. Play clears both flags on
                    // every move, so an offer lasts only until the next move.
                    if (room == null || !room.Playing || me.Draw) break;
                    me.Draw = true;
                    if (room.Other(me).Draw)
                    {
                        room.Match.AgreeDraw();
                        Finish(room);
                        return;
                    }
                    Send(room.Other(me).Id, "DRAW");
                    return;
                case "REMATCH":
                    // Needs a finished match in a room that is still open, and each side may ask
                    // only once.
                    if (room?.Match == null || !room.Match.IsOver || me.Rematch) break;
                    me.Rematch = true;
                    if (!room.Other(me).Rematch)
                    {
                        Send(room.Other(me).Id, "REMATCH");
                        return;
                    }
                    (room.White, room.Black) = (room.Black, room.White);
                    // Start fails when either balance cannot cover the stake, and then the room is
                    // closed for both players.
                    if (!Start(room))
                    {
                        foreach (var p in room.Players) Send(p.Id, "ERROR", "TOKENS");
                        Close(room, null);
                    }
                    return;
            }
        }

        private void Guest(Client client, string[] fields)
        {
            // The first line must be HELLO carrying Version and a session token. The token is
            // hidden with Account.Hide and searched for among every account's stored sessions, and
            // an unknown token gets a LOGIN prompt.
            if (!client.Greeted)
            {
                if (fields[0] != "HELLO" || fields.Length != 3 || fields[1] != Version) { client.Tcp.Close(); return; }
                client.Greeted = true;
                var session = Account.Hide(fields[2]);
                var account = accounts.Values.FirstOrDefault(a => a.Sessions.Contains(session));
                if (account == null) { Send(client, "LOGIN"); return; }
                Enter(client, account, session);
                return;
            }
            if (fields[0] == "PING") { Send(client, "PONG"); return; }
            // Busy blocks a second REGISTER or LOGIN while a hash for this connection is still
            // running.
            if (fields.Length == 3 && !client.Busy && fields[0] == "REGISTER") { Register(client, fields[1], fields[2]); return; }
            if (fields.Length == 3 && !client.Busy && fields[0] == "LOGIN") Login(client, fields[1], fields[2]);
        }

        // Hashing is slow on purpose, so it runs off the loop and reports back through finished.
        private void Register(Client client, string name, string password)
        {
            // Checks run in order: name format, then password format, then whether the name is
            // taken.
            var refusal = !Account.ValidName(name) ? "NAME" : !Account.ValidPassword(password) ? "PASSWORD" : byName.ContainsKey(name) ? "TAKEN" : null;
            if (refusal != null) { Send(client, "REFUSED", refusal); return; }
            client.Busy = true;
            Task.Run(() =>
            {
                var secret = Account.Protect(password);
                finished.Enqueue(() =>
                {
                    client.Busy = false;
                    // The name is checked again because another registration may have taken it
                    // while this hash ran.
                    if (byName.ContainsKey(name)) { Send(client, "REFUSED", "TAKEN"); return; }
                    // No account is created for a client that disconnected during hashing.
                    if (!connections.ContainsKey(client)) return;
                    var account = new Account { Id = Guid.NewGuid().ToString("N"), Name = name, Secret = secret };
                    accounts[account.Id] = byName[name] = account;
                    // A new account starts out not broke.
                    brokeSince[account.Id] = "";
                    OpenSession(client, account);
                });
            });
        }

        private void Login(Client client, string name, string password)
        {
            // An unknown name gets the same WRONG reply as a bad password.
            if (!byName.TryGetValue(name, out var account)) { Send(client, "REFUSED", "WRONG"); return; }
            if (!account.Try()) { Send(client, "REFUSED", "WAIT"); return; }
            client.Busy = true;
            // The secret is read on the loop thread, so the task never touches the account's
            // fields.
            var secret = account.Secret;
            Task.Run(() =>
            {
                var ok = Account.Matches(password, secret);
                finished.Enqueue(() =>
                {
                    client.Busy = false;
                    if (!ok) { Send(client, "REFUSED", "WRONG"); return; }
                    // SignedIn runs on a correct password even if the client has already gone.
                    account.SignedIn();
                    if (connections.ContainsKey(client)) OpenSession(client, account);
                });
            });
        }

        private void OpenSession(Client client, Account account)
        {
            // The client gets the raw token, while the account and the connection keep the hidden
            // form, which is what Guest compares and LOGOUT removes.
            var session = account.NewSession();
            // Saving first means the token survives a restart before the client can use it.
            Save();
            Send(client, "SESSION", session);
            Enter(client, account, Account.Hide(session));
        }

        private void Enter(Client client, Account account, string session)
        {
            var id = account.Id;
            // A second login takes over. The old connection is told ELSEWHERE and has its Id
            // cleared, so its later lines and its disconnect are handled as a guest.
            if (online.TryGetValue(id, out var previous))
            {
                previous.Id = null;
                Send(previous, "LOGIN", "ELSEWHERE");
            }
            client.Id = id;
            client.Session = session;
            online[id] = client;
            var broke = brokeSince[id];
            // A player broke on any earlier UTC day gets DailyTokens once, and the marker is
            // cleared; Finish sets a new date if the balance is still too low after a later game.
            if (broke != "" && broke != Today)
            {
                bank.Load(id, bank.Balance(id) + DailyTokens);
                brokeSince[id] = "";
                Save();
            }
            roomOf.TryGetValue(id, out var room);
            // Fields after WELCOME are the balance, a 1 or 0 for being in a room, the record
            // fields and the name.
            Send(id, "WELCOME", bank.Balance(id), room != null ? 1 : 0, Fields(id), account.Name);
            SendWallet(id);
            // A returning player gets back a waiting search, or the running or finished game with
            // its moves, and AWAY flags are exchanged with the opponent.
            if (room == null) return;
            if (room.Match == null) { Send(id, "SEARCH"); return; }
            SendStart(room, room.Players.First(p => p.Id == id));
            if (room.Match.IsOver) SendOver(room, id);
            foreach (var other in room.Players.Where(p => p.Id != id))
            {
                Send(other.Id, "AWAY", 0);
                if (!online.ContainsKey(other.Id)) Send(id, "AWAY", 1);
            }
        }

        private static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private void Find(string id, string stakeText, string minutesText)
        {
            // Stake and minutes must parse and be among the allowed values, or the request is
            // ignored.
            if (!int.TryParse(stakeText, out var stake) || !int.TryParse(minutesText, out var minutes)
                || !TokenBank.Stakes.Contains(stake) || !Match.Minutes.Contains(minutes)) return;
            // This only checks the balance; tokens are locked later in Start.
            if (bank.Balance(id) < stake) { Send(id, "ERROR", "TOKENS"); return; }
            var player = new Player { Id = id, Name = accounts[id].Name };
            // Pairs with the first waiting room of the same stake and minutes whose creator is
            // still online.
            var room = rooms.Find(r => r.Black == null && r.Stake == stake && r.Minutes == minutes && online.ContainsKey(r.White.Id));
            if (room == null)
            {
                room = new Room { Stake = stake, Minutes = minutes, White = player };
                rooms.Add(room);
                roomOf[id] = room;
                Send(id, "SEARCH");
                return;
            }
            room.Black = player;
            // A random coin flip decides colours.
            if (RandomNumberGenerator.GetInt32(2) == 0) (room.White, room.Black) = (room.Black, room.White);
            roomOf[id] = room;
            Start(room);
        }

        private bool Start(Room room)
        {
            // Lock gives null when the stakes cannot be locked; otherwise it holds the pot that
            // Finish later settles.
            room.Locked = bank.Lock(room.White.Id, room.Black.Id, room.Stake);
            if (room.Locked == null) return false;
            // Each side gets Minutes × 60 seconds from the standard starting position.
            room.Match = new Match(room.Minutes * 60, "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1");
            // Clearing the list matters for rematches, because SendStart replays it.
            room.Moves.Clear();
            room.Intro = IntroSeconds;
            foreach (var p in room.Players)
            {
                // Pending draw and rematch flags from the last game are reset.
                p.Draw = p.Rematch = false;
                SendStart(room, p);
                if (!online.ContainsKey(p.Id)) Send(room.Other(p).Id, "AWAY", 1);
            }
            return true;
        }

        private void SendStart(Room room, Player p)
        {
            // START sends 1 if the receiver plays White, then both names, the pot, both clocks,
            // the moves so far, both shown ratings, and the opponent's board.
            Send(p.Id, "START", p == room.White ? 1 : 0, room.White.Name, room.Black.Name, room.Locked.Pot,
                room.Match.WhiteSeconds, room.Match.BlackSeconds, string.Join(" ", room.Moves),
                RecordOf(room.White.Id).Shown, RecordOf(room.Black.Id).Shown,
                boards.TryGetValue(room.Other(p).Id, out var board) ? board : 0);
        }

        private void Play(Room room, Player me, string[] fields)
        {
            // A move is refused when it is not the sender's turn, when a field is not a number, or
            // when Match rejects it.
            if (room.Match.Board.WhiteToMove != (me == room.White)
                || !int.TryParse(fields[1], out var from) || !int.TryParse(fields[2], out var to) || !int.TryParse(fields[3], out var promotion)
                || !room.Match.TryPlay(new Move(from, to, promotion)))
            {
                Send(me.Id, "ERROR", "MOVE");
                return;
            }
            // Saved as from,to,promotion so a reconnecting player can replay the game from START.
            room.Moves.Add($"{from},{to},{promotion}");
            foreach (var p in room.Players)
            {
                // Any move withdraws pending draw offers on both sides.
                p.Draw = false;
                Send(p.Id, "MOVE", from, to, promotion, room.Match.WhiteSeconds, room.Match.BlackSeconds);
            }
            if (room.Match.IsOver) Finish(room);
        }

        private void Finish(Room room)
        {
            // Settlement comes first, so the balances in OVER and the broke check below already
            // include the result.
            bank.Settle(room.Locked, room.Match.Result);
            Rate(room);
            foreach (var p in room.Players)
            {
                if (bank.Balance(p.Id) >= TokenBank.Stakes[0]) brokeSince[p.Id] = "";
                else if (brokeSince[p.Id] == "") brokeSince[p.Id] = Today;
                SendOver(room, p.Id);
            }
            // A finished room gets a fresh 60 seconds before Tick can close it.
            room.EmptySeconds = 0;
            Save();
        }

        private void SendOver(Room room, string id)
        {
            Send(id, "OVER", (int)room.Match.Result, (int)room.Match.Reason, bank.Balance(id),
                id == room.White.Id ? room.WhiteChange : room.BlackChange, Fields(id));
        }

        private Record RecordOf(string id)
        {
            // Created on demand, so accounts with no saved record still get defaults and Save can
            // read every account.
            if (!records.TryGetValue(id, out var record)) records[id] = record = new Record();
            return record;
        }

        private Wallet WalletOf(string id)
        {
            if (!wallets.TryGetValue(id, out var wallet)) wallets[id] = wallet = new Wallet();
            return wallet;
        }

        private void SendWallet(string id)
        {
            Send(id, "WALLET", WalletOf(id).Coins, WalletOf(id).Owned);
        }

        private string Fields(string id)
        {
            var r = RecordOf(id);
            // Goes out as one argument, but its tabs make it five fields on the wire.
            return string.Format("{0}\t{1}\t{2}\t{3}\t{4}", r.Shown, r.Wins, r.Draws, r.Losses, r.Series);
        }

        private void Rate(Room room)
        {
            var white = RecordOf(room.White.Id);
            var black = RecordOf(room.Black.Id);
            // White's score is 1 for a white win and 0.5 for a draw; any other result counts as 0
            // for White and 1 for Black.
            double score = room.Match.Result == Result.WhiteWins ? 1 : room.Match.Result == Result.Draw ? 0.5 : 0;
            room.WhiteChange = Count(white, score);
            room.BlackChange = Count(black, 1 - score);
            foreach (var r in new[] { white, black })
                if (r.Points < League.Top) r.Place = 0;
            SharePlaces();
        }

        private static string Count(Record r, double score)
        {
            int before = r.Shown;
            if (score == 1) r.Wins++;
            else if (score == 0) r.Losses++;
            else r.Draws++;
            // League.Play updates Points and Series through the refs.
            return League.Play(ref r.Points, ref r.Series, score) + "\t" + before;
        }

        private void SharePlaces()
        {
            // Only records at League.Top or above are ranked. Ties on points go to the higher
            // current place and then to the ordinal id, so the order holds steady between calls.
            var ranked = records.Where(r => r.Value.Points >= League.Top)
                .OrderByDescending(r => r.Value.Points)
                .ThenByDescending(r => r.Value.Place)
                .ThenBy(r => r.Key, StringComparer.Ordinal)
                .ToList();
            var places = League.Places(ranked.Select(r => r.Value.Points));
            for (int i = 0; i < ranked.Count; i++)
            {
                // Only players whose place changed get RECORD pushed, and offline ones are skipped
                // by Send.
                if (ranked[i].Value.Place == places[i]) continue;
                ranked[i].Value.Place = places[i];
                Send(ranked[i].Key, "RECORD", Fields(ranked[i].Key));
            }
        }

        private void SendTop(string id)
        {
            var ranked = records.Where(r => r.Value.Played).OrderByDescending(r => r.Value.Shown).ToList();
            // The caller's rank is 1-based among players with at least one game, and 0 when
            // unranked.
            var fields = new List<object> { "TOP", ranked.FindIndex(r => r.Key == id) + 1 };
            // Up to ten name and score pairs follow the rank.
            foreach (var r in ranked.Take(10))
            {
                fields.Add(accounts[r.Key].Name);
                fields.Add(r.Value.Shown);
            }
            Send(id, fields.ToArray());
        }

        /// <summary>
        /// Every caller reaches this only when the room is not playing, so no locked stake is left
        /// behind. The leaver, if given, gets no LEFT message.
        /// </summary>
        private void Close(Room room, string leaver)
        {
            rooms.Remove(room);
            foreach (var p in room.Players)
            {
                roomOf.Remove(p.Id);
                if (p.Id != leaver) Send(p.Id, "LEFT");
            }
        }

        private void Load()
        {
            if (!File.Exists(savePath)) return;
            foreach (var line in File.ReadAllLines(savePath))
            {
                var f = line.Split('\t');
                // Save writes 13 fields per line: id, balance, broke date, shown rating, wins,
                // draws, losses, series, coins, owned, secret, space-separated sessions and name.
                // Lines with any other count are skipped.
                if (f.Length != 13) continue;
                var account = new Account
                {
                    Id = f[0],
                    Name = f[12],
                    Secret = f[10],
                    Sessions = f[11].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                };
                accounts[account.Id] = byName[account.Name] = account;
                bank.Load(f[0], int.Parse(f[1]));
                brokeSince[f[0]] = f[2];
                records[f[0]] = new Record
                {
                    Points = int.Parse(f[3]) % 1000000,
                    Place = int.Parse(f[3]) / 1000000,
                    Wins = int.Parse(f[4]),
                    Draws = int.Parse(f[5]),
                    Losses = int.Parse(f[6]),
                    Series = int.Parse(f[7])
                };
                wallets[f[0]] = new Wallet { Coins = int.Parse(f[8]), Owned = int.Parse(f[9]) };
            }
        }

        // A stake locked in a running game is saved back to its owner.
        private void Save()
        {
            var lines = accounts.Values.Select(a =>
            {
                // Adding the stake of a running game to the saved balance means that after a
                // restart from this file the player holds it again.
                int locked = roomOf.TryGetValue(a.Id, out var room) && room.Playing ? room.Stake : 0;
                var wallet = WalletOf(a.Id);
                return string.Join("\t", a.Id, bank.Balance(a.Id) + locked, brokeSince[a.Id], Fields(a.Id),
                    wallet.Coins, wallet.Owned, a.Secret, string.Join(" ", a.Sessions), a.Name);
            });
            // Writing to a temporary file and then replacing leaves the previous save whole if
            // writing fails.
            var temp = savePath + ".tmp";
            File.WriteAllLines(temp, lines);
            if (File.Exists(savePath)) File.Replace(temp, savePath, null);
            else File.Move(temp, savePath);
        }

        private sealed class Client
        {
            public TcpClient Tcp;
            public string Id;
            public string Session;
            /// <summary>
            /// Greeted is set after a valid HELLO, and Busy lasts while a password hash is pending.
            /// </summary>
            public bool Greeted, Busy;
        }
        private sealed class Player { public string Id, Name; public bool Draw, Rematch; }

        private sealed class Record
        {
            public int Points, Wins, Draws, Losses, Series, Place;
            /// <summary>
            /// The place sits in the millions digit and above, so placed players sort above all
            /// others in SendTop.
            /// </summary>
            public int Shown => Points + Place * 1000000;
            public bool Played => Wins + Draws + Losses > 0;
        }

        private sealed class Room
        {
            public int Stake, Minutes;
            /// <summary>
            /// Each holds the change text from Count for OVER.
            /// </summary>
            public string WhiteChange, BlackChange;
            public Player White, Black;
            public Match Match;
            public TokenBank.Stake Locked;
            public readonly List<string> Moves = new List<string>();
            public double EmptySeconds, Intro;
            public bool Playing => Match != null && !Match.IsOver;
            /// <summary>
            /// A waiting room has only White, so this yields one player.
            /// </summary>
            public IEnumerable<Player> Players => new[] { White, Black }.Where(p => p != null);
            /// <summary>
            /// Any player who is not White gets White back.
            /// </summary>
            public Player Other(Player p) => p == White ? Black : White;
        }
    }
}
