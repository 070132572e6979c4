/*
 * Runs a chess client for one scene: it connects to the server over TCP, retrying every few
 * seconds, and greets it with any stored session. A background thread reads lines into a queue,
 * and each frame drains that queue on the main thread and dispatches the tab-separated fields into
 * game state, HUD screens and board animations. Online moves are sent and only applied when the
 * server echoes them. Offline games apply the player's move at once and ask Computer for a reply
 * on a worker task, which a later frame picks up. The active Match, the colour played and the
 * animation queue are shared by every path.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sah.Core;
using Sah.Online;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// What the scene starts: joins the interface, the board, the sounds and the translations, and
/// plays against the server. Lines from the server are read on a thread of their own and handled
/// here, one frame at a time.
/// </summary>
public sealed class Game : MonoBehaviour
{
    const string StartPosition = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";
    /// <summary>
    /// Send pushes pingAt forward, so a PING goes out only after five seconds with nothing else
    /// sent; retryAt is set when a connect attempt completes, whether it succeeded or failed.
    /// </summary>
    const float PingSeconds = 5f, RetrySeconds = 2f;
    /// <summary>
    /// Indexed by the reason number minus one, so the order must match the Reason values the server
    /// and Match use; each text is passed through L.T when shown.
    /// </summary>
    static readonly string[] Endings =
    {
        "Șah mat", "Pat: jucătorul la mutare nu mai are mutări", "50 de mutări fără captură sau mutare de pion",
        "Aceeași poziție de trei ori", "Nu mai sunt destule piese pentru mat", "Timpul a expirat", "Prin abandon", "De comun acord"
    };

    // The server's address; the defaults meet the server's own on this machine.
    public string Host = "localhost";
    public int Port = 7777;

    Hud hud;
    BoardView view;
    TcpClient tcp;
    Task connecting;
    Task<Move> thinking;
    /// <summary>
    /// Each entry pairs a line with the client that read it: an empty line marks a newly opened
    /// connection and null marks a reader that has ended.
    /// </summary>
    readonly ConcurrentQueue<(TcpClient, string)> inbox = new();
    /// <summary>
    /// Moves waiting to be animated with the position before each; the head stays queued while its
    /// animation runs.
    /// </summary>
    readonly Queue<(Board, Move)> glides = new();
    float pingAt, retryAt;

    Match match;
    Move? last;
    /// <summary>
    /// sent is true while the player's move awaits the server's answer, and it blocks further
    /// clicks.
    /// </summary>
    bool online, white, playing, sent;
    string whiteName, blackName;
    /// <summary>
    /// ply counts applied moves, selected is -1 when no piece is picked, and promotionTo keeps the
    /// target square while the promotion piece is asked for.
    /// </summary>
    int ply, pot, selected = -1, promotionTo, opponentBoard;
    double intro;

    public Hud Hud => hud;
    public BoardView View => view;
    public Match Match => match;

    void Start()
    {
        L.Load();
        AudioListener.volume = PlayerPrefs.GetFloat("volume", 1f);
        Sfx.Init(gameObject);
        hud = new Hud(gameObject.AddComponent<UIDocument>());
        view = gameObject.AddComponent<BoardView>();
        view.SetBoard(hud.Board);
        view.SetPosition(new Board(StartPosition));
        view.Orbit = true;

        hud.SignIn += (created, name, password) => Send(created ? "REGISTER" : "LOGIN", name, password);
        hud.SignOut += () => { PlayerPrefs.DeleteKey("session"); Send("LOGOUT"); };
        hud.Find += () => Send("FIND", hud.Stake, hud.Time);
        hud.StopSearch += () => { Send("LEAVE"); hud.ShowMenu(); };
        hud.Top += () => Send("TOP");
        hud.Buy += board => Send("BUY", board);
        hud.BoardChanged += () =>
        {
            Send("BOARD", hud.Board);
            view.SetBoard(playing && online ? BoardView.Better(hud.Board, opponentBoard) : hud.Board);
        };
        hud.Promote += Play;
        hud.Play += PlayComputer;
        hud.Draw += () => { Send("DRAW"); hud.SetStatus("Ai propus remiză."); };
        // Offline the resignation goes straight to the match, and Update then ends the game
        // because the match is over.
        hud.Resign += () => hud.Confirm("Abandonezi?", online ? L.T("{0} pierde miza.", hud.PlayerName) : "", "Abandonează", () =>
        {
            if (online) Send("RESIGN");
            else match.Resign(white);
        });
        hud.Rematch += () =>
        {
            if (!online) { PlayComputer(); return; }
            Send("REMATCH");
            hud.SetStatus("Aștept răspunsul adversarului...");
        };
        hud.Menu += () =>
        {
            if (online) Send("LEAVE");
            Menu();
        };

        hud.SetOnline(false, 0);
        // With a stored session the menu waits for the server; without one, the login screen does.
        if (PlayerPrefs.GetString("session") == "") hud.ShowLogin();
    }

    void Update()
    {
        Network();
        if (match == null) return;
        // The clocks wait for the intro before the first move. The server owns the online clocks:
        // they stop short of zero until it ends the game.
        double left = match.Board.WhiteToMove ? match.WhiteSeconds : match.BlackSeconds;
        // Short-circuiting means intro only counts down while no move has been played. Online the
        // clock only ticks while more than one frame's time is left: with 0.01 s left and a 0.016
        // s frame it stops there.
        if (playing && (ply > 0 || (intro -= Time.deltaTime) <= 0) && (!online || left > Time.deltaTime)) match.Tick(Time.deltaTime);
        if (thinking != null && thinking.IsCompleted)
        {
            var move = thinking.Result;
            thinking = null;
            // A result that arrives after the game has stopped is dropped.
            if (playing) Apply(move, true);
        }
        // A computer game ends here; an online one when the server says so.
        if (!online && playing && match.IsOver)
        {
            playing = false;
            ShowResult(match.Result, L.T(Endings[(int)match.Reason - 1]), -1);
        }
        // The player can click only on their own turn, with no sent move pending, the versus
        // screen gone and the pointer off the HUD.
        if (playing && !sent && !hud.Versus && match.Board.WhiteToMove == white && Input.GetMouseButtonDown(0)
            && !hud.Blocks(Input.mousePosition))
            Click(view.Pick(Input.mousePosition));
        hud.UpdateCards(match, whiteName, blackName, white);
    }

    void OnDestroy() => tcp?.Close();

    void Network()
    {
        // Only one connect attempt runs at a time. The continuation runs off the main thread, so
        // it never sets tcp itself; it queues the empty-line marker instead.
        if (tcp == null && connecting == null && Time.time >= retryAt)
        {
            var client = new TcpClient();
            connecting = client.ConnectAsync(Host, Port).ContinueWith(t =>
            {
                if (t.IsFaulted) { client.Close(); return; }
                new Thread(() => Read(client)) { IsBackground = true }.Start();
                inbox.Enqueue((client, ""));
            });
        }
        if (connecting != null && connecting.IsCompleted)
        {
            connecting = null;
            // After a failed attempt this spaces the next one two seconds later; after a success
            // tcp is already set by the loop below, so no retry starts.
            retryAt = Time.time + RetrySeconds;
        }
        if (tcp != null && Time.time >= pingAt) Send("PING");
        while (inbox.TryDequeue(out var item))
        {
            var (client, line) = item;
            if (line == "")
            {
                // A new connection greets with the stored session, if any.
                tcp = client;
                Send("HELLO", GameServer.Version, PlayerPrefs.GetString("session"));
            }
            else if (client != tcp) client.Close();
            else if (line == null) Lost();
            else Handle(line.Split('\t'));
        }
    }

    /// <summary>
    /// Runs on its own thread until the stream ends or throws; either way it queues null last, so
    /// the main thread learns the connection is gone.
    /// </summary>
    void Read(TcpClient client)
    {
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            for (string line; (line = reader.ReadLine()) != null;) inbox.Enqueue((client, line));
        }
        catch (Exception) { }
        inbox.Enqueue((client, null));
    }

    void Send(params object[] fields)
    {
        if (tcp == null) return;
        pingAt = Time.time + PingSeconds;
        // Invariant culture keeps numbers such as clock seconds in one format; fields are
        // tab-joined and the line ends with a newline, matching how Read and Handle split them.
        var bytes = Encoding.UTF8.GetBytes(string.Join("\t", fields.Select(f => Convert.ToString(f, CultureInfo.InvariantCulture))) + "\n");
        // A failed write closes the socket, and the reader then reports the lost connection.
        try { tcp.GetStream().Write(bytes, 0, bytes.Length); }
        catch (Exception) { tcp.Close(); }
    }

    void Lost()
    {
        // With tcp null, Network starts a new connection attempt once retryAt has passed.
        tcp.Close();
        tcp = null;
        hud.SetOnline(false, 0);
        hud.SetStatus("Conexiune pierdută. Reconectez...");
    }

    void Handle(string[] f)
    {
        switch (f[0])
        {
            // f.Length decides the case: a bare LOGIN drops the stored session, and one with more
            // fields reports that the account is open elsewhere. Menu runs first so that any game
            // on screen is left.
            case "LOGIN":
                // A refused session is forgotten; an account opened elsewhere keeps it.
                if (f.Length == 1) PlayerPrefs.DeleteKey("session");
                Menu();
                hud.ShowLogin();
                hud.AllowLogin(f.Length > 1 ? "Contul a fost deschis pe alt dispozitiv." : "");
                break;
            case "REFUSED":
                // Any code not listed falls through to the wrong name or password message.
                hud.AllowLogin(f[1] switch
                {
                    "NAME" => "Numele trebuie să aibă 3-14 litere, cifre sau _.",
                    "PASSWORD" => "Parola trebuie să aibă cel puțin 8 caractere.",
                    "TAKEN" => "Numele este deja luat.",
                    "WAIT" => "Prea multe încercări. Așteaptă 15 minute.",
                    _ => "Numele sau parola nu este corectă."
                });
                break;
            case "SESSION":
                PlayerPrefs.SetString("session", f[1]);
                break;
            case "WELCOME":
                hud.PlayerName = f[8];
                hud.SetOnline(true, int.Parse(f[1]));
                Record(f, 3);
                // When the server sends 0 in the third field while an online game is still running
                // here, that game is abandoned with a notice; otherwise the menu opens only if a
                // sign-in was under way.
                if (f[2] == "0" && online && playing)
                {
                    Menu();
                    hud.SetNotice("Meciul s-a încheiat cât ai fost deconectat.");
                }
                else if (hud.SigningIn) Menu();
                break;
            case "WALLET":
                hud.SetWallet(new Wallet { Coins = int.Parse(f[1]), Owned = int.Parse(f[2]) });
                break;
            case "RECORD":
                Record(f, 1);
                break;
            case "TOP":
                hud.ShowTop(f);
                break;
            case "SEARCH":
                hud.ShowSearch();
                break;
            case "START":
                Begin(f);
                break;
            case "MOVE":
                sent = false;
                // This is either the opponent's move or the server's echo of the player's own
                // move, which is why sent is cleared. The server's clocks replace the local ones
                // after the move is applied.
                Apply(new Move(int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3])), true);
                match.WhiteSeconds = double.Parse(f[4], CultureInfo.InvariantCulture);
                match.BlackSeconds = double.Parse(f[5], CultureInfo.InvariantCulture);
                break;
            case "OVER":
                Over(f);
                break;
            case "BOARD":
                opponentBoard = int.Parse(f[1]);
                if (playing) view.SetBoard(BoardView.Better(hud.Board, opponentBoard));
                break;
            case "DRAW":
                hud.Confirm("Remiză?", "Adversarul propune remiză. Fiecare își primește miza înapoi.", "Accept", () => Send("DRAW"));
                break;
            case "REMATCH":
                hud.SetStatus("Adversarul vrea revanșa!");
                break;
            case "AWAY":
                hud.SetStatus(f[1] == "1" ? "Adversarul s-a deconectat." : "");
                break;
            case "LEFT":
                // A room that a refused rematch closed finds the player on the menu already.
                if (!online) break;
                Menu();
                hud.SetNotice("Adversarul a plecat.");
                break;
            case "ERROR":
                // Any error releases the pending move so the player can try again; only TOKENS
                // also leaves for the menu.
                sent = false;
                if (f[1] != "TOKENS") break;
                Menu();
                hud.SetNotice("Nu sunt destule tokenuri pentru miza aceasta.");
                break;
        }
    }

    /// <summary>
    /// Reads five consecutive integer fields starting at index i.
    /// </summary>
    void Record(string[] f, int i) =>
        hud.SetRecord(int.Parse(f[i]), int.Parse(f[i + 1]), int.Parse(f[i + 2]), int.Parse(f[i + 3]), int.Parse(f[i + 4]));

    void Menu()
    {
        // Clearing online makes later room messages such as LEFT do nothing.
        online = playing = false;
        hud.ShowMenu();
        view.Orbit = true;
        view.SetBoard(hud.Board);
    }

    void NewMatch(double seconds)
    {
        match = new Match(seconds, StartPosition);
        // Both steps are needed together: Apply starts a coroutine only when the queue grows to
        // one, so a stopped coroutine with glides left queued would block every later animation.
        view.StopAllCoroutines();
        glides.Clear();
        ply = 0;
        last = null;
        selected = -1;
        playing = true;
        sent = false;
        thinking = null;
        intro = 0;
        view.Orbit = false;
        // Needs white set beforehand, which Begin and PlayComputer both do.
        view.LookFrom(white);
    }

    // A new game, or the running one again after a reconnect: the moves so far are replayed.
    void Begin(string[] f)
    {
        online = true;
        white = f[1] == "1";
        whiteName = f[2];
        blackName = f[3];
        pot = int.Parse(f[4]);
        opponentBoard = int.Parse(f[10]);
        // Fields 8 and 9 are per colour, so the player's own value is taken from field 8 when
        // playing white.
        int mine = int.Parse(f[white ? 8 : 9]), theirs = int.Parse(f[white ? 9 : 8]), best = BoardView.Better(hud.Board, opponentBoard);
        // Online the clock starts at zero; the server's seconds replace it after the replay.
        NewMatch(0);
        hud.ShowGame(pot, mine, theirs);
        // Field 7 lists the moves played so far as space-separated "from,to,promotion" triples,
        // which are replayed without animation; a new game has none.
        foreach (var text in f[7].Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var n = text.Split(',');
            Apply(new Move(int.Parse(n[0]), int.Parse(n[1]), int.Parse(n[2])), false);
        }
        match.WhiteSeconds = double.Parse(f[5], CultureInfo.InvariantCulture);
        match.BlackSeconds = double.Parse(f[6], CultureInfo.InvariantCulture);
        view.SetBoard(best);
        view.SetPosition(match.Board);
        view.ShowMarks(last, -1, null, match.Board);
        // Only a game with no moves gets the intro countdown and versus screen, so a resumed game
        // continues at once.
        if (ply == 0) intro = GameServer.IntroSeconds;
        if (ply == 0) hud.ShowVersus(hud.PlayerName, mine, hud.Board, white ? blackName : whiteName, theirs, opponentBoard, best);
    }

    void Over(string[] f)
    {
        playing = false;
        var result = (Result)int.Parse(f[1]);
        int change = int.Parse(f[4]), before = int.Parse(f[5]), shown = int.Parse(f[6]), series = int.Parse(f[10]);
        // Read before Record updates the HUD, so it tells whether a series was already running.
        bool wasSeries = hud.Series > 0;
        hud.SetOnline(true, int.Parse(f[3]));
        Record(f, 6);
        var lines = new List<string> { L.T(Endings[int.Parse(f[2]) - 1]) };
        // A draw returns half the pot to each player; otherwise the winner receives all of it.
        lines.Add(result == Result.Draw ? L.T("Fiecare își primește înapoi {0} tokenuri.", pot / 2) : L.T("Primește {0} tokenuri.", pot));
        lines.Add(L.T("{0} puncte", change > 0 ? "+" + change : change.ToString()));
        // A series stands one point below the next league.
        if (series > 0 && !wasSeries) lines.Add(L.T("Câștigă un meci din următoarele 3 ca să urci în {0}!", Hud.LeagueName(shown + 1)));
        else if (Hud.LeagueName(shown) != Hud.LeagueName(before))
            lines.Add(L.T(shown % 1000000 > before % 1000000 ? "Ai urcat în {0}!" : "Ai coborât în {0}.", Hud.LeagueName(shown)));
        else if (series != 0) lines.Add(hud.SeriesText);
        ShowResult(result, string.Join("\n", lines), shown);
    }

    void ShowResult(Result result, string text, int points)
    {
        // Parsed as (result == WhiteWins) == white, so the sound plays only when the player's
        // colour won.
        if (result != Result.Draw && result == Result.WhiteWins == white) Sfx.Win();
        view.ShowMarks(last, -1, null, match.Board);
        hud.ShowResult(result == Result.Draw ? L.T("Remiză") : L.T("{0} câștigă!", result == Result.WhiteWins ? whiteName : blackName),
            text, true, points);
    }

    void Click(int s)
    {
        var moves = match.Board.Moves();
        // A second click on a legal target of the selected piece plays the move. When promotion
        // variants exist for that pair, the piece is asked for first and Promote calls Play later.
        if (selected >= 0 && moves.Exists(m => m.From == selected && m.To == s))
        {
            promotionTo = s;
            if (moves.Exists(m => m.From == selected && m.To == s && m.Promotion != 0)) hud.AskPromotion();
            else Play(0);
            return;
        }
        // Only the player's own pieces can be selected.
        selected = s >= 0 && match.Board.Squares[s] * (white ? 1 : -1) > 0 ? s : -1;
        view.ShowMarks(last, selected, moves, match.Board);
    }

    void Play(int promotion)
    {
        // Uses the selected square and the promotionTo square that Click stored; promotion is 0
        // for ordinary moves.
        var move = new Move(selected, promotionTo, promotion);
        selected = -1;
        if (!online)
        {
            Apply(move, true);
            Think();
            return;
        }
        // Online the move is not applied here; it is applied when the server echoes it back in
        // MOVE.
        sent = true;
        Send("MOVE", move.From, move.To, move.Promotion);
    }

    // A game against the computer at the chosen level, colour and time, with no stake.
    void PlayComputer()
    {
        online = false;
        white = hud.PlayWhite;
        whiteName = white ? hud.PlayerName : L.T("Calculator");
        blackName = white ? L.T("Calculator") : hud.PlayerName;
        NewMatch(hud.Time * 60);
        hud.ShowGame(0, -1, -1);
        view.SetBoard(hud.Board);
        view.SetPosition(match.Board);
        view.ShowMarks(null, -1, null, match.Board);
        Think();
    }

    // The computer thinks off the frames, on a copy of the position.
    void Think()
    {
        // Returns when it is the player's turn, so a game where the player takes white waits for
        // their first move.
        if (match.IsOver || match.Board.WhiteToMove == white) return;
        // The copy and the captured level keep the worker task away from the board and HUD that
        // the main thread keeps changing.
        var board = match.Board.Clone();
        int level = hud.Level;
        thinking = Task.Run(() => Computer.Choose(board, level));
    }

    void Apply(Move move, bool animate)
    {
        var before = match.Board.Clone();
        // An illegal move is dropped without being recorded.
        if (!match.TryPlay(move)) return;
        hud.AddMove(ply++, Notation(before, move));
        last = move;
        if (!animate) return;
        // A move glides only once the one before it has landed, so that the view keeps in step.
        glides.Enqueue((before, move));
        if (glides.Count == 1) view.StartCoroutine(Animate());
    }

    IEnumerator Animate()
    {
        // Peek leaves the running glide in the queue, so its count stays above zero and Apply does
        // not start a second coroutine.
        while (glides.TryPeek(out var glide))
        {
            yield return view.Animate(glide.Item1, glide.Item2);
            glides.Dequeue();
        }
        // Once the queue is empty, the marks show the latest move and the current selection.
        view.ShowMarks(last, selected, match.Board.Moves(), match.Board);
    }

    // Short notation with the translated piece letters: knight, bishop, rook, queen, king.
    string Notation(Board before, Move m)
    {
        // Indexed by piece code minus two, knight 2 through king 6; promotions use the same index.
        var letters = L.T("CNTDR");
        // File from the low three bits, rank from the rest: square 12 gives "e2".
        string Square(int s) => "abcdefgh"[s & 7] + ((s >> 3) + 1).ToString();
        int piece = Math.Abs(before.Squares[m.From]);
        bool capture = before.CapturedSquare(m) >= 0;
        string text;
        if (before.IsCastling(m)) text = m.To > m.From ? "O-O" : "O-O-O";
        else if (piece == 1) text = (capture ? Square(m.From)[0] + "x" : "") + Square(m.To) + (m.Promotion != 0 ? "=" + letters[m.Promotion - 2] : "");
        else
        {
            // Another piece of the same kind reaching the square is told apart by file, or by rank.
            var twins = before.Moves().Where(o => o.To == m.To && o.From != m.From && before.Squares[o.From] == before.Squares[m.From]).ToList();
            // If every other such piece stands on a different file, the file alone disambiguates;
            // otherwise the rank is used.
            string from = twins.Count == 0 ? "" : twins.All(o => (o.From & 7) != (m.From & 7)) ? Square(m.From)[..1] : Square(m.From)[1..];
            text = letters[piece - 2] + from + (capture ? "x" : "") + Square(m.To);
        }
        // Read from the match after the move has been played, so the suffix describes the side now
        // to move.
        return text + (match.Reason == Reason.Checkmate ? "#" : match.Board.InCheck(match.Board.WhiteToMove) ? "+" : "");
    }
}
