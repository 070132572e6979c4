using System;
using System.Linq;

namespace Sah.Core
{
    // The computer's move: a search of level + 1 half moves, counting the pieces at its end.
    public static class Computer
    {
        private static readonly int[] Values = { 0, 100, 300, 300, 500, 900, 0 };
        private const int Mate = 100000;

        public static Move Choose(Board board, int level)
        {
            Move best = default;
            int alpha = -Mate * 2;
            foreach (var move in Ordered(board))
            {
                var score = -Search(After(board, move), level, -Mate * 2, -alpha);
                if (score > alpha) { alpha = score; best = move; }
            }
            return best;
        }

        private static int Search(Board board, int depth, int alpha, int beta)
        {
            if (depth == 0) return Evaluate(board);
            var moves = Ordered(board);
            // Being mated sooner scores worse; a stalemate scores even.
            if (moves.Length == 0) return board.InCheck(board.WhiteToMove) ? -Mate - depth : 0;
            foreach (var move in moves)
            {
                alpha = Math.Max(alpha, -Search(After(board, move), depth - 1, -beta, -alpha));
                if (alpha >= beta) break;
            }
            return alpha;
        }

        private static Board After(Board board, Move move)
        {
            var next = board.Clone();
            next.Play(move);
            return next;
        }

        // Captures of the most valuable pieces are tried first, so the search can stop sooner.
        private static Move[] Ordered(Board board) =>
            board.Moves().OrderByDescending(m => board.CapturedSquare(m) is var s && s >= 0 ? Values[Math.Abs(board.Squares[s])] : 0).ToArray();

        // The pieces, from the side to move, with a little more for those nearer the centre.
        private static int Evaluate(Board board)
        {
            int score = 0;
            for (int s = 0; s < 64; s++)
            {
                int piece = Math.Abs(board.Squares[s]);
                if (piece == 0 || piece == 6) continue;
                int centre = 7 - Math.Abs(2 * (s & 7) - 7) / 2 - Math.Abs(2 * (s >> 3) - 7) / 2;
                score += Math.Sign(board.Squares[s]) * (Values[piece] + 4 * centre);
            }
            return board.WhiteToMove ? score : -score;
        }
    }
}
