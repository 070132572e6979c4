/*
 * Checks the chess rules and the game's economy with no network or UI: castling, en passant,
 * promotion and every ending are played on Board and Match, and League, TokenBank, Wallet and the
 * computer player are called directly with small inputs whose results are known. Squares are
 * numbered from a1 as 0 to h8 as 63, eight to a rank, and piece codes run 1 for a pawn to 6 for a
 * king, negative for black.
 */
using System.Linq;
using Sah.Core;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// A move is legal when it is among those Moves generates for the position; a promotion of 0
    /// means none.
    /// </summary>
    static bool Legal(string fen, int from, int to, int promotion = 0) =>
        new Board(fen).Moves().Contains(new Move(from, to, promotion));

    [Fact]
    public void CastlingMovesTheRookButNotThroughCheckOrAfterTheRookMoved()
    {
        var board = new Board("r3k2r/8/8/8/8/8/8/R3K2R w KQkq - 0 1");
        Assert.True(board.IsCastling(new Move(4, 6)));
        board.Play(new Move(4, 6));
        // After castling e1 is empty, the rook (4) is on f1, the king (6) on g1 and h1 is empty.
        Assert.Equal(new[] { 0, 4, 6, 0 }, board.Squares[4..8]);
        Assert.True(Legal("r3k2r/8/8/8/8/8/8/R3K2R b KQkq - 0 1", 60, 58));
        // Without the q right in the FEN, black cannot castle to c8.
        Assert.False(Legal("r3k2r/8/8/8/8/8/8/R3K2R b Qk - 0 1", 60, 58));
        // The black rook on f2 attacks f1, which the king would cross to reach g1; castling the
        // other way stays legal.
        Assert.False(Legal("4k3/8/8/8/8/8/5r2/R3K2R w KQ - 0 1", 4, 6));
        Assert.True(Legal("4k3/8/8/8/8/8/5r2/R3K2R w KQ - 0 1", 4, 2));
        var moved = new Board("4k3/8/8/8/8/8/8/R3K2R w KQ - 0 1");
        moved.Play(new Move(7, 15));
        moved.Play(new Move(60, 59));
        moved.Play(new Move(15, 7));
        moved.Play(new Move(59, 60));
        // The rook has gone away and back, so the position matches the start but the right to
        // castle on that side is lost.
        Assert.DoesNotContain(new Move(4, 6), moved.Moves());
    }

    [Fact]
    public void EnPassantTakesThePawnBesideOnlyRightAfterItsDoubleStep()
    {
        var board = new Board("4k3/3p4/8/4P3/8/8/8/4K3 b - - 0 1");
        // Black's d7 to d5 double step lands beside the white pawn on e5.
        board.Play(new Move(51, 35));
        var take = new Move(36, 43);
        // The pawn taking on d6 removes the one on d5, not anything on the square it lands on.
        Assert.Equal(35, board.CapturedSquare(take));
        Assert.Contains(take, board.Moves());
        board.Play(take);
        Assert.Equal(0, board.Squares[35]);
        // The same pieces with no double step just played, as the FEN says, allow no en passant.
        Assert.False(Legal("4k3/8/8/3pP3/8/8/8/4K3 w - - 0 1", 36, 43));
    }

    [Fact]
    public void APawnOnTheLastRankMustBecomeAnotherPiece()
    {
        const string fen = "8/4P3/8/8/8/8/8/k3K3 w - - 0 1";
        // From e7 to e8 with no piece named is illegal; naming 2 turns the pawn into a knight.
        Assert.False(Legal(fen, 52, 60));
        var board = new Board(fen);
        board.Play(new Move(52, 60, 2));
        Assert.Equal(2, board.Squares[60]);
    }

    [Fact]
    public void EachEndingIsJudged()
    {
        (Result, Reason) After(string fen, params int[] squares)
        {
            var match = new Match(60, fen);
            for (int i = 0; i < squares.Length; i += 2) Assert.True(match.TryPlay(new Move(squares[i], squares[i + 1])));
            return (match.Result, match.Reason);
        }
        // Ra1 to a8 mates behind the unmoved pawns.
        Assert.Equal((Result.WhiteWins, Reason.Checkmate), After("6k1/5ppp/8/8/8/8/8/R5K1 w - - 0 1", 0, 56));
        // Qb6 to c7 leaves the black king on a8 no move while not in check.
        Assert.Equal((Result.Draw, Reason.Stalemate), After("k7/8/1Q6/8/8/8/8/6K1 w - - 0 1", 41, 50));
        // The clock at 99 half-moves reaches 100 with one quiet king move.
        Assert.Equal((Result.Draw, Reason.FiftyMoves), After("k7/8/8/8/8/8/7R/6K1 w - - 99 1", 6, 7));
        // The king takes the rook on b2, leaving king and knight against king, which cannot mate.
        Assert.Equal((Result.Draw, Reason.Material), After("k7/8/8/8/8/8/1r6/KN6 w - - 0 1", 0, 9));
        // Both kings step out and back twice, so the start position occurs a third time.
        Assert.Equal((Result.Draw, Reason.Repetition), After("k7/8/8/8/8/8/7R/6K1 w - - 0 1", 6, 7, 56, 57, 7, 6, 57, 56, 6, 7, 56, 57, 7, 6, 57, 56));
        var match = new Match(1, "k7/8/8/8/8/8/7R/6K1 w - - 0 1");
        match.Tick(0.5);
        Assert.False(match.IsOver);
        match.Tick(0.6);
        // One second is on the clock: 0.5 seconds leave the game running and 0.6 more run it out,
        // so white's time is 0 and black wins.
        Assert.Equal((Result.BlackWins, Reason.Time, 0.0), (match.Result, match.Reason, match.WhiteSeconds));
        // No move is accepted once the game is over.
        Assert.False(match.TryPlay(new Move(6, 7)));
    }

    [Fact]
    public void LeaguePromotesAfterASeriesAndDemotesAfterLossesAtTheFloor()
    {
        int points = 490, series = 0;
        Assert.Equal(9, League.Play(ref points, ref series, 1));
        // A win from 490 brings only 9 points, stopping at 499, and starts a series.
        Assert.Equal((499, 1), (points, series));
        League.Play(ref points, ref series, 0);
        Assert.Equal((499, 2), (points, series));
        Assert.Equal(1, League.Play(ref points, ref series, 1));
        // The next win crosses to 500, Argint V, and resets the series.
        Assert.Equal(("Argint", "V", 0), (League.Names[League.Index(points)], League.Division(points), series));
        for (int i = 1; i < League.DropLosses(points); i++) League.Play(ref points, ref series, 0);
        Assert.Equal((500, -2), (points, series));
        League.Play(ref points, ref series, 0);
        // At the floor of Argint V, losses run the series down to -2 without losing points, and
        // the next one drops to 485, Bronz I.
        Assert.Equal((485, 0), (points, series));
        Assert.Equal(("Bronz", "I"), (League.Names[League.Index(points)], League.Division(points)));
        // At 3002150 points the league is at the top: no division and 150 points in the level.
        Assert.Equal((true, "", 150), (League.IsTop(3002150), League.Division(3002150), League.InLevel(3002150)));
        Assert.Equal(new[] { 3, 2, 1 }, League.Places(new[] { 2300, 2300, 2000 }));
    }

    [Fact]
    public void StakesAreLockedFromBothAndPaidToTheWinnerOrBack()
    {
        var bank = new TokenBank();
        bank.Load("poor", 40);
        // Each side must cover the stake; poor has only 40, so no lock is made.
        Assert.Null(bank.Lock("rich", "poor", 50));
        var stake = bank.Lock("rich", "other", 100);
        // Both stakes go into a pot of 200, leaving rich with 900.
        Assert.Equal((200, 900), (stake.Pot, bank.Balance("rich")));
        bank.Settle(stake, Result.BlackWins);
        // With black winning, the whole pot goes to other, the second name, making 1100.
        Assert.Equal((900, 1100), (bank.Balance("rich"), bank.Balance("other")));
        bank.Settle(bank.Lock("rich", "other", 100), Result.Draw);
        // A draw gives each side its stake back, so balances are unchanged.
        Assert.Equal((900, 1100), (bank.Balance("rich"), bank.Balance("other")));
    }

    [Fact]
    public void WalletBuysEachBoardOnceWithEnoughCoins()
    {
        var wallet = new Wallet();
        Assert.True(wallet.Buy(3));
        Assert.False(wallet.Buy(3));
        Assert.False(wallet.Buy(1));
        Assert.False(wallet.Buy(0));
        // A new wallet buys board 3 and has 700 coins left; board 3 cannot be bought twice, and
        // boards 1 and 0 are refused.
        Assert.Equal((700, true, false), (wallet.Coins, wallet.Owns(3), wallet.Owns(1)));
    }

    [Fact]
    public void ComputerPlaysLegalMovesTakesAHangingQueenAndMatesInOne()
    {
        var match = new Match(60, "r1bqkbnr/pppp1ppp/2n5/4p3/4P3/5N2/PPPP1PPP/RNBQKB1R w KQkq - 2 3");
        for (int ply = 0; ply < 16 && !match.IsOver; ply++)
            Assert.True(match.TryPlay(Computer.Choose(match.Board.Clone(), ply % 2)));
        // The rook on d1 takes the queen left unguarded on d5.
        Assert.Equal(new Move(3, 35), Computer.Choose(new Board("4k3/8/8/3q4/8/8/8/3RK3 w - - 0 1"), 0));
        // The rook on a1 mates on a8.
        Assert.Equal(new Move(0, 56), Computer.Choose(new Board("6k1/5ppp/8/8/8/8/8/R5Kn w - - 0 1"), 1));
    }
}
