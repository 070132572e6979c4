/*
 * Holds one game's board and both clocks, and records a result and reason once it ends. TryPlay
 * accepts only moves in the board's legal list, plays them, counts the new position for
 * repetition, then checks in turn for mate or stalemate, the fifty-move rule, threefold repetition
 * and too little material. Tick runs the mover's clock, while Resign and AgreeDraw end the game
 * directly. Once a result is set, Tick and TryPlay do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sah.Core
{
    // One game: the position, both clocks, and how and why it ended.
    public sealed class Match
    {
        // The thinking times offered, in minutes for each player.
        public static readonly int[] Minutes = { 1, 3, 5, 10 };

        public readonly Board Board;
        public double WhiteSeconds, BlackSeconds;
        public Result Result { get; private set; }
        public Reason Reason { get; private set; }
        public bool IsOver => Result != Result.None;
        /// <summary>
        /// Counts how often each Board.Key position has occurred.
        /// </summary>
        private readonly Dictionary<string, int> seen = new Dictionary<string, int>();

        public Match(double seconds, string fen)
        {
            Board = new Board(fen);
            WhiteSeconds = BlackSeconds = seconds;
            // The starting position counts once, so reaching it twice more ends the game by
            // repetition.
            seen[Board.Key] = 1;
        }

        // Only the clock of the side to move runs; when it reaches zero that side loses.
        public void Tick(double seconds)
        {
            if (IsOver) return;
            if (Board.WhiteToMove) WhiteSeconds = Math.Max(0, WhiteSeconds - seconds);
            else BlackSeconds = Math.Max(0, BlackSeconds - seconds);
            if ((Board.WhiteToMove ? WhiteSeconds : BlackSeconds) <= 0) End(Winner(!Board.WhiteToMove), Reason.Time);
        }

        public bool TryPlay(Move move)
        {
            if (IsOver || !Board.Moves().Contains(move)) return false;
            Board.Play(move);
            var key = Board.Key;
            seen[key] = seen.TryGetValue(key, out var count) ? count + 1 : 1;
            // Play has already switched WhiteToMove, so this tests the opponent: with no legal
            // moves, being in check means the mover mated them, otherwise it is stalemate.
            if (Board.Moves().Count == 0)
            {
                if (Board.InCheck(Board.WhiteToMove)) End(Winner(!Board.WhiteToMove), Reason.Checkmate);
                else End(Result.Draw, Reason.Stalemate);
            }
            else if (Board.Quiet >= 100) End(Result.Draw, Reason.FiftyMoves);
            else if (seen[key] >= 3) End(Result.Draw, Reason.Repetition);
            else if (TooFewPieces()) End(Result.Draw, Reason.Material);
            return true;
        }

        public void Resign(bool white) => End(Winner(!white), Reason.Resignation);

        public void AgreeDraw() => End(Result.Draw, Reason.Agreement);

        private static Result Winner(bool white) => white ? Result.WhiteWins : Result.BlackWins;

        private void End(Result result, Reason reason)
        {
            Result = result;
            Reason = reason;
        }

        // Bare kings, or a single knight or bishop beside them, cannot mate.
        private bool TooFewPieces()
        {
            var rest = Board.Squares.Where(p => p != 0 && Math.Abs(p) != 6).ToList();
            // For example, king and bishop against king leaves rest = [3] and is a draw, but two
            // knights give a count of 2 and the game goes on.
            return rest.Count == 0 || rest.Count == 1 && Math.Abs(rest[0]) is 2 or 3;
        }
    }
}
