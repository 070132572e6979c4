/*
 * Drives whole game clients in one scene against a real test server, the way a player would:
 * signing up, finding an opponent, clicking moves on the 3D board and pressing HUD buttons by
 * their Romanian captions, then waiting with Scene.Until for screens or board states to appear.
 * SignedUp and Playing build the usual start, two fresh accounts matched at one stake, and most
 * tests go on from there. Destroying and recreating a client, or restarting the server, checks
 * that sessions, moves and finished matches outlast the loss.
 */
using System.Linq;
using Sah.Core;
using UnityEngine;
using Xunit;

[Collection("Unity")]
public class GameTests
{
    // A new account made on the login screen, at the menu. Each game here plays on a machine of its
    // own, with no stored session.
    static Game SignedUp(Scene scene, TestServer server, string name)
    {
        // PlayerPrefs are shared by every game object in the process, so the previous account's
        // key is removed first; with it, the new game would sign that account back in, as
        // StoredSessionSignsInAgainAfterARestart relies on.
        PlayerPrefs.DeleteKey("session");
        var game = scene.Game(server.Server.Port);
        // Nothing is submitted until the login button is enabled, that is, until the client can
        // sign in.
        Scene.Until(() => Scene.Button(Scene.Ui(game), "INTRĂ").enabledSelf);
        game.Hud.Submit("Cont nou");
        game.Hud.FillLogin(name, "password1");
        game.Hud.Submit("CREEAZĂ CONTUL");
        // A new account reaches the menu showing a balance of 1000 tokens.
        Scene.Until(() => Scene.Shows(Scene.Ui(game), "1000 tokenuri"));
        return game;
    }

    static (Game, Game) Playing(Scene scene, TestServer server, int stake = 100)
    {
        var one = SignedUp(scene, server, "ana");
        var two = SignedUp(scene, server, "dan");
        // Both players set the same stake before searching.
        one.Hud.Stake = two.Hud.Stake = stake;
        Find(one, two);
        return (one, two);
    }

    static void Find(Game one, Game two)
    {
        one.Hud.Submit("CAUTĂ ADVERSAR");
        // The first player is known to be searching before the second starts, so the second search
        // is the one that completes the pair.
        Scene.Until(() => one.Hud.Searching);
        two.Hud.Submit("CAUTĂ ADVERSAR");
        Scene.Until(() => one.Hud.Versus && two.Hud.Versus);
        // The versus screen appears for both and must close again before either board is played.
        Scene.Until(() => !one.Hud.Versus && !two.Hud.Versus);
    }

    [Fact]
    public void NewAccountReachesTheMenuAndSignsOut()
    {
        using var server = new TestServer();
        using var scene = new Scene();
        var game = SignedUp(scene, server, "ana");
        Assert.False(game.Hud.SigningIn);
        Assert.True(Scene.Shows(Scene.Ui(game), "ana"));
        game.Hud.Submit("Setări");
        game.Hud.Submit("Ieși din cont");
        Scene.Until(() => game.Hud.SigningIn);
    }

    [Fact]
    public void WrongPasswordIsShown()
    {
        using var server = new TestServer();
        // Registers ana with password1 through a raw connection, so the client below only has to
        // sign in.
        Peer.Join(server.Server, "ana").Dispose();
        using var scene = new Scene();
        var game = scene.Game(server.Server.Port);
        Scene.Until(() => Scene.Button(Scene.Ui(game), "INTRĂ").enabledSelf);
        game.Hud.FillLogin("ana", "password2");
        game.Hud.Submit("INTRĂ");
        Scene.Until(() => Scene.Shows(Scene.Ui(game), "Numele sau parola nu este corectă."));
    }

    [Fact]
    public void StoredSessionSignsInAgainAfterARestart()
    {
        using var server = new TestServer();
        using var scene = new Scene();
        // Destroying the game object stands for quitting; the new game finds the stored session
        // and signs ana in with no login screen.
        Object.Destroy(SignedUp(scene, server, "ana").gameObject);
        var again = scene.Game(server.Server.Port);
        Scene.Until(() => again.Hud.PlayerName == "ana");
        Assert.False(again.Hud.SigningIn);
    }

    [Fact]
    public void AMoveClickedInOneGameIsSeenInTheOtherAndAfterItsRestart()
    {
        using var server = new TestServer();
        using var scene = new Scene();
        var (one, two) = Playing(scene, server);
        // e2 to e4: square 12 is e2 and 28 is e4, with a1 as 0 and 8 squares to a rank.
        foreach (var square in new[] { 12, 28 })
        {
            Input.Click(one.View.ScreenPoint(square));
            Scene.Frames(1);
        }
        // A white pawn has the code 1, so both boards must show it on e4.
        Scene.Until(() => one.Match.Board.Squares[28] == 1 && two.Match.Board.Squares[28] == 1);
        Assert.True(Scene.Shows(Scene.Ui(one), "1.  e4") && Scene.Shows(Scene.Ui(two), "1.  e4"));
        Object.Destroy(two.gameObject);
        var back = scene.Game(server.Server.Port);
        // The recreated second client resumes the running match, board and move list included.
        Scene.Until(() => back.Match != null && back.Match.Board.Squares[28] == 1 && Scene.Shows(Scene.Ui(back), "1.  e4"));
    }

    [Fact]
    public void ResignEndsTheGameWithTheResultShown()
    {
        using var server = new TestServer();
        using var scene = new Scene();
        var (one, two) = Playing(scene, server);
        one.Hud.Submit("Abandonează");
        one.Hud.Submit("Abandonează");
        Scene.Until(() => Scene.Shows(Scene.Ui(two), "dan câștigă!"));
        // The stake of 100 from each side makes the pot of 200 paid to dan; dan gains 20 points
        // and ana none.
        Assert.True(Scene.Shows(Scene.Ui(one), "Prin abandon\nPrimește 200 tokenuri.\n0 puncte"));
        Assert.True(Scene.Shows(Scene.Ui(two), "Prin abandon\nPrimește 200 tokenuri.\n+20 puncte"));
    }

    [Fact]
    public void ComputerAnswersClickedMovesAndAQuickAnswerWaitsForTheGlides()
    {
        using var server = new TestServer();
        using var scene = new Scene();
        var game = SignedUp(scene, server, "ana");
        game.Hud.Submit("Calculator");
        game.Hud.Submit("JOACĂ");
        // 1. e4 Cc6 2. b4 Cxb4, each move clicked as soon as the computer at Mediu has answered:
        // the knight still glides to c6 when it takes on b4.
        foreach (var (from, to) in new[] { (12, 28), (9, 25) })
        {
            foreach (var square in new[] { from, to })
            {
                Input.Click(game.View.ScreenPoint(square));
                Scene.Frames(1);
            }
            // Real time passes so the computer can answer before the next move is clicked.
            System.Threading.Thread.Sleep(500);
            Scene.Frames(1);
        }
        // Forty frames let every glide finish, so the pieces in the view can be compared with the
        // board.
        Scene.Frames(40);
        // -2 is a black knight, standing on b4 after taking there.
        Assert.Equal(-2, game.Match.Board.Squares[25]);
        var occupied = Enumerable.Range(0, 64).Where(s => game.Match.Board.Squares[s] != 0);
        Assert.Equal(occupied, BoardViewTests.Occupied(game.View));
        // The move list starts with white's e4 and then black's answer on the same line.
        Assert.Contains(Scene.Ui(game).Query<UnityEngine.UIElements.Label>().ToList(), l => l.text.StartsWith("1.  e4    "));
    }

    [Fact]
    public void DrawIsOfferedAndAcceptedThenARematchStartsAndMenuLeavesTheRoomAndAnUnstakedRematchSaysWhy()
    {
        using var server = new TestServer();
        using var scene = new Scene();
        var (one, two) = Playing(scene, server, 500);
        one.Hud.Submit("Remiză");
        Scene.Until(() => Scene.Shows(Scene.Ui(two), "Adversarul propune remiză. Fiecare își primește miza înapoi."));
        two.Hud.Submit("Accept");
        Scene.Until(() => Scene.Shows(Scene.Ui(one), "De comun acord\nFiecare își primește înapoi 500 tokenuri.\n0 puncte"));
        one.Hud.Submit("Revanșă");
        Scene.Until(() => Scene.Shows(Scene.Ui(two), "Adversarul vrea revanșa!"));
        two.Hud.Submit("Revanșă");
        Scene.Until(() => one.Hud.Versus && two.Hud.Versus);
        Scene.Until(() => !one.Hud.Versus);
        one.Hud.Submit("Abandonează");
        one.Hud.Submit("Abandonează");
        Scene.Until(() => Scene.Shows(Scene.Ui(two), "Meniu"));
        two.Hud.Submit("Meniu");
        // Leaving to the menu after a finished game tells the opponent that the room is gone.
        Scene.Until(() => Scene.Shows(Scene.Ui(one), "Adversarul a plecat."));
        // ana loses her last 500 tokens, and the rematch cannot lock the stakes.
        Find(one, two);
        one.Hud.Submit("Abandonează");
        one.Hud.Submit("Abandonează");
        // ana began with 1000, got her 500 back from the draw, lost 500 in the first rematch and
        // now the last 500.
        Scene.Until(() => Scene.Shows(Scene.Ui(one), "Revanșă") && Scene.Shows(Scene.Ui(two), "Revanșă"));
        one.Hud.Submit("Revanșă");
        two.Hud.Submit("Revanșă");
        const string notice = "Nu sunt destule tokenuri pentru miza aceasta.";
        Scene.Until(() => Scene.Shows(Scene.Ui(one), notice) && Scene.Shows(Scene.Ui(two), notice));
        // After real time and one more frame the notice is still on both screens, so nothing later
        // has replaced it.
        System.Threading.Thread.Sleep(200);
        Scene.Frames(1);
        Assert.True(Scene.Shows(Scene.Ui(one), notice) && Scene.Shows(Scene.Ui(two), notice));
    }

    [Fact]
    public void ShopAndRankingAnswerFromTheServer()
    {
        using var server = new TestServer();
        using var scene = new Scene();
        var game = SignedUp(scene, server, "ana");
        game.Hud.Submit("Clasament");
        Scene.Until(() => Scene.Shows(Scene.Ui(game), "Încă nu a jucat nimeni."));
        game.Hud.Submit("Închide");
        game.Hud.Submit("Magazin");
        // The board sold for 300 coins; a new wallet is left with the 700 that is then shown.
        game.Hud.Submit("300 Coins");
        game.Hud.Submit("Cumpără");
        Scene.Until(() => Scene.Shows(Scene.Ui(game), "Ai 700 Coins"));
        game.Hud.Submit("Folosește");
        // Using the bought board makes it board 3.
        Assert.Equal(3, game.Hud.Board);
    }

    [Fact]
    public void LostConnectionComesBackAndTellsThatTheGameEnded()
    {
        using var server = new TestServer();
        using var scene = new Scene();
        var (one, two) = Playing(scene, server);
        // Only the first client goes away, and the server tells the second one.
        Object.Destroy(one.gameObject);
        Scene.Until(() => Scene.Shows(Scene.Ui(two), "Adversarul s-a deconectat."));
        // The restarted server keeps the same save file but listens on a new free port, so the
        // second client loses its connection.
        server.Restart();
        Scene.Until(() => Scene.Shows(Scene.Ui(two), "Conexiune pierdută. Reconectez..."));
        // Pointing the client at the new port lets its reconnect reach the server, which reports
        // the match as over.
        two.Port = server.Server.Port;
        Scene.Until(() => Scene.Shows(Scene.Ui(two), "Meciul s-a încheiat cât ai fost deconectat."));
        // The balance is back at the 1000 a new account starts with.
        Assert.True(Scene.Shows(Scene.Ui(two), "1000 tokenuri"));
    }
}
