/*
 * Each test starts its own TestServer and talks to it through Peer connections that send a command
 * with fields and wait for a reply by kind, whose fields come back with the kind at index 0. They
 * check account registration and login, stored sessions, the chess game that s.Game() sets up
 * between a white and a black peer, clocks, the board shop, and what survives s.Restart(). Replies
 * are compared field by field, so these tests pin the wire format.
 */
using System.IO;
using System.Threading;
using Sah.Online;
using Xunit;

public class ServerTests
{
    [Fact]
    public void RegisterRefusesBadNamesPasswordsAndTakenNames()
    {
        using var s = new TestServer();
        using var peer = new Peer(s.Server);
        // A fresh connection is greeted with LOGIN before anything is sent.
        Assert.Equal("LOGIN", peer.Expect("LOGIN")[0]);
        // "ab" is refused for its name and "short" for its password; the same peer stays usable
        // after each refusal.
        foreach (var (name, password, refusal) in new[] { ("ab", "password1", "NAME"), ("alice", "short", "PASSWORD") })
        {
            peer.Send("REGISTER", name, password);
            Assert.Equal(refusal, peer.Expect("REFUSED")[1]);
        }
        peer.Send("REGISTER", "alice", "password1");
        // Field 1 of WELCOME and WALLET agree at 1000 for a new account, and field 8 carries the
        // name.
        Assert.Equal(new[] { "WELCOME", "1000", "0", "0", "0", "0", "0", "0", "alice" }, peer.Expect("WELCOME"));
        Assert.Equal(new[] { "WALLET", "1000", "0" }, peer.Expect("WALLET"));
        using var other = new Peer(s.Server);
        // "ALICE" counts as taken by "alice", so names clash regardless of case.
        other.Send("REGISTER", "ALICE", "password1");
        Assert.Equal("TAKEN", other.Expect("REFUSED")[1]);
        // The PING/PONG round trip shows a refused registration does not close the connection.
        other.Send("PING");
        other.Expect("PONG");
    }

    [Fact]
    public void LoginRefusesWrongPasswordsThenMakesTheAccountWait()
    {
        using var s = new TestServer();
        Peer.Join(s.Server, "alice").Dispose();
        using var peer = new Peer(s.Server);
        peer.Send("LOGIN", "nobody", "password1");
        Assert.Equal("WRONG", peer.Expect("REFUSED")[1]);
        peer.Send("LOGIN", "alice", "password1");
        Assert.Equal("alice", peer.Expect("WELCOME")[8]);
        using var guest = new Peer(s.Server);
        // Ten wrong passwords from another connection make even the correct password get WAIT,
        // though the account was already logged in elsewhere.
        for (int i = 0; i < 10; i++)
        {
            guest.Send("LOGIN", "alice", "password2");
            Assert.Equal("WRONG", guest.Expect("REFUSED")[1]);
        }
        guest.Send("LOGIN", "alice", "password1");
        Assert.Equal("WAIT", guest.Expect("REFUSED")[1]);
    }

    [Fact]
    public void StoredSessionResumesAndSendsTheOlderConnectionAway()
    {
        using var s = new TestServer();
        using var first = Peer.Join(s.Server, "alice");
        // Passing a stored session logs straight in without LOGIN, and the older connection is
        // sent LOGIN with reason ELSEWHERE.
        using var second = new Peer(s.Server, first.Session);
        Assert.Equal("alice", second.Expect("WELCOME")[8]);
        Assert.Equal(new[] { "LOGIN", "ELSEWHERE" }, first.Expect("LOGIN"));
    }

    [Fact]
    public void LogoutEndsOnlyThatSession()
    {
        using var s = new TestServer();
        using var peer = Peer.Join(s.Server, "alice");
        peer.Send("LOGOUT");
        peer.Expect("LOGIN");
        // After LOGOUT the same session gets a bare LOGIN, so it no longer resumes.
        using var again = new Peer(s.Server, peer.Session);
        Assert.Equal(new[] { "LOGIN" }, again.Expect("LOGIN"));
    }

    [Fact]
    public void FindStartsAGameWhereOnlyLegalMovesOfTheSideToMovePass()
    {
        using var s = new TestServer();
        var (white, black) = s.Game();
        // With squares counted from a1 as 0, black's e7-e5 is refused because it is white's turn,
        // and white's e2-e5 is refused as illegal; only e2-e4 is relayed.
        black.Send("MOVE", 52, 36, 0);
        Assert.Equal("MOVE", black.Expect("ERROR")[1]);
        white.Send("MOVE", 12, 36, 0);
        white.Expect("ERROR");
        white.Send("MOVE", 12, 28, 0);
        Assert.Equal(new[] { "MOVE", "12", "28", "0" }, black.Expect("MOVE")[..4]);
    }

    [Fact]
    public void MateSettlesTheStakesAndTheLeague()
    {
        using var s = new TestServer();
        var (white, black) = s.Game();
        // These four moves are fool's mate; both players receive every move before the next is
        // sent.
        foreach (var (peer, from, to) in new[] { (white, 13, 21), (black, 52, 36), (white, 14, 30), (black, 59, 31) })
        {
            peer.Send("MOVE", from, to, 0);
            white.Expect("MOVE");
            black.Expect("MOVE");
        }
        // Black wins with result 2 and reason 1, its field 3 rising from 1000 to 1100 while
        // white's falls to 900.
        Assert.Equal(new[] { "OVER", "2", "1", "1100", "20", "0", "20", "1", "0", "0", "0" }, black.Expect("OVER"));
        Assert.Equal("900", white.Expect("OVER")[3]);
    }

    [Fact]
    public void ResignThenRematchSwapsColoursAndRankingPlacesTheWinnerFirst()
    {
        using var s = new TestServer();
        var (white, black) = s.Game();
        white.Send("RESIGN");
        // A resignation ends with the same result 2 as the mate but reason 7.
        Assert.Equal(new[] { "OVER", "2", "7", "1100" }, black.Expect("OVER")[..4]);
        white.Expect("OVER");
        white.Send("TOP");
        var top = white.Expect("TOP");
        Assert.Equal("2", top[1]);
        Assert.Equal("20", top[3]);
        white.Send("REMATCH");
        black.Expect("REMATCH");
        black.Send("REMATCH");
        // After both send REMATCH, the two START replies carry opposite values in field 1.
        Assert.Equal("0", white.Expect("START")[1]);
        Assert.Equal("1", black.Expect("START")[1]);
    }

    [Fact]
    public void DrawNeedsBothOffersAndReturnsTheStakes()
    {
        using var s = new TestServer();
        var (white, black) = s.Game();
        white.Send("DRAW");
        black.Expect("DRAW");
        black.Send("DRAW");
        // A draw needs an offer from each side; it ends with result 3, reason 8, and field 3 back
        // at 1000.
        Assert.Equal(new[] { "OVER", "3", "8", "1000" }, white.Expect("OVER")[..4]);
        white.Send("LEAVE");
        black.Expect("LEFT");
    }

    [Fact]
    public void AwayPlayerComesBackToTheRunningGame()
    {
        using var s = new TestServer();
        var (white, black) = s.Game();
        white.Send("MOVE", 12, 28, 0);
        black.Expect("MOVE");
        white.Dispose();
        // Disposing white's connection tells black AWAY 1; resuming shows WELCOME field 2 as 1,
        // replays the move list in START field 7, and tells black AWAY 0.
        Assert.Equal("1", black.Expect("AWAY")[1]);
        using var back = new Peer(s.Server, white.Session);
        Assert.Equal("1", back.Expect("WELCOME")[2]);
        Assert.Equal("12,28,0", back.Expect("START")[7]);
        Assert.Equal("0", black.Expect("AWAY")[1]);
    }

    [Fact]
    public void TimeRunsOutForTheSideToMove()
    {
        using var s = new TestServer();
        using var one = Peer.Join(s.Server, "alice");
        using var two = Peer.Join(s.Server, "bob");
        one.Send("FIND", 50, 1);
        one.Expect("SEARCH");
        two.Send("FIND", 50, 1);
        // The server drops a client that is silent for 20 seconds.
        for (int i = 0; i < 14; i++)
        {
            Thread.Sleep(5000);
            one.Send("PING");
            two.Send("PING");
        }
        Assert.Equal("6", one.Expect("OVER")[2]);
    }

    [Fact]
    public void ShopSellsOwnedBoardsOnceAndTheOpponentSeesOnlyOwnedBoards()
    {
        using var s = new TestServer();
        var (white, black) = s.Game();
        foreach (var board in new[] { 3, 3, 1 })
        {
            white.Send("BUY", board);
            // All three replies are identical, so only the first purchase changes the wallet.
            Assert.Equal(new[] { "WALLET", "700", "8" }, white.Expect("WALLET"));
        }
        white.Send("BOARD", 3);
        Assert.Equal("3", black.Expect("BOARD")[1]);
        white.Send("BOARD", 1);
        // Board 1 was never bought, so the opponent is shown 0 instead.
        Assert.Equal("0", black.Expect("BOARD")[1]);
    }

    [Fact]
    public void RestartKeepsAccountsSessionsAndWalletsAndTopsUpTheBroke()
    {
        using var s = new TestServer();
        using var alice = Peer.Join(s.Server, "alice");
        alice.Send("BUY", 2);
        alice.Expect("WALLET");
        // A raw line is appended to the save file in its tab-separated form, with the password and
        // session passed through Account.Protect and Account.Hide, so the plain "carol-session"
        // must resume after the restart.
        File.AppendAllText(s.Save, string.Join("\t", "carol1", 0, "2020-01-01", 0, 0, 0, 1, 0, 1000, 0,
            Account.Protect("password1"), Account.Hide("carol-session"), "carol") + "\n");
        s.Restart();
        using var again = new Peer(s.Server, alice.Session);
        Assert.Equal("alice", again.Expect("WELCOME")[8]);
        // Alice's spent wallet and bought board survive the restart unchanged.
        Assert.Equal(new[] { "WALLET", "400", "4" }, again.Expect("WALLET"));
        using var carol = new Peer(s.Server, "carol-session");
        // Carol's WELCOME field 1 reads 200 after loading, the top-up the test name refers to.
        Assert.Equal("200", carol.Expect("WELCOME")[1]);
    }
}
