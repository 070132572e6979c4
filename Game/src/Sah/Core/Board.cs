using System;
using System.Collections.Generic;

namespace Sah.Core
{
    // A position. Squares holds 64 signed codes, white positive: 1 pawn, 2 knight, 3 bishop,
    // 4 rook, 5 queen, 6 king. Square 0 is a1, file = s & 7, rank = s >> 3.
    public sealed class Board
    {
        private static readonly (int, int)[] Knight = { (1, 2), (2, 1), (2, -1), (1, -2), (-1, -2), (-2, -1), (-2, 1), (-1, 2) };
        private static readonly (int, int)[] Straight = { (1, 0), (-1, 0), (0, 1), (0, -1) };
        private static readonly (int, int)[] Diagonal = { (1, 1), (1, -1), (-1, 1), (-1, -1) };
        private static readonly (int, int)[] Around = { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };

        public readonly int[] Squares = new int[64];
        public bool WhiteToMove;
        // Castling rights: 1 white king side, 2 white queen side, 4 black king side, 8 black queen side.
        public int Castling;
        // The square a pawn has just passed over with a double step, or -1.
        public int EnPassant = -1;
        // Half moves since the last capture or pawn move.
        public int Quiet;

        // Reads the position from FEN; the full move number is not needed.
        public Board(string fen)
        {
            var parts = fen.Split(' ');
            int s = 56;
            foreach (var c in parts[0])
            {
                if (c == '/') s -= 16;
                else if (char.IsDigit(c)) s += c - '0';
                else Squares[s++] = " pnbrqk".IndexOf(char.ToLowerInvariant(c)) * (char.IsUpper(c) ? 1 : -1);
            }
            WhiteToMove = parts[1] == "w";
            for (int i = 0; i < 4; i++)
                if (parts[2].Contains("KQkq"[i])) Castling |= 1 << i;
            EnPassant = parts[3] == "-" ? -1 : parts[3][0] - 'a' + (parts[3][1] - '1') * 8;
            Quiet = parts.Length > 4 ? int.Parse(parts[4]) : 0;
        }

        private Board() { }

        public Board Clone()
        {
            var board = new Board { WhiteToMove = WhiteToMove, Castling = Castling, EnPassant = EnPassant, Quiet = Quiet };
            Array.Copy(Squares, board.Squares, 64);
            return board;
        }

        // What makes two positions the same for repetition.
        public string Key => string.Join(",", Squares) + WhiteToMove + Castling + EnPassant;

        public int KingSquare(bool white) => Array.IndexOf(Squares, white ? 6 : -6);

        public bool InCheck(bool white) => Attacked(KingSquare(white), !white);

        // The square whose piece the move takes, or -1; en passant takes the pawn beside the target.
        public int CapturedSquare(Move m)
        {
            if (Squares[m.To] != 0) return m.To;
            if (Math.Abs(Squares[m.From]) == 1 && m.To == EnPassant) return (m.From & ~7) | (m.To & 7);
            return -1;
        }

        public bool IsCastling(Move m) => Math.Abs(Squares[m.From]) == 6 && Math.Abs(m.To - m.From) == 2;

        private static int Step(int s, int dx, int dy)
        {
            int x = (s & 7) + dx, y = (s >> 3) + dy;
            return x >= 0 && x < 8 && y >= 0 && y < 8 ? y * 8 + x : -1;
        }

        private bool Is(int s, int piece) => s >= 0 && Squares[s] == piece;

        // The first piece met from s in one direction, or 0 at the edge.
        private int Ray(int s, int dx, int dy)
        {
            for (s = Step(s, dx, dy); s >= 0 && Squares[s] == 0; s = Step(s, dx, dy)) { }
            return s < 0 ? 0 : Squares[s];
        }

        public bool Attacked(int s, bool byWhite)
        {
            int sign = byWhite ? 1 : -1;
            // A pawn attacks forward diagonally, so it stands one rank behind the square.
            if (Is(Step(s, -1, -sign), sign) || Is(Step(s, 1, -sign), sign)) return true;
            foreach (var (dx, dy) in Knight)
                if (Is(Step(s, dx, dy), 2 * sign)) return true;
            foreach (var (dx, dy) in Around)
                if (Is(Step(s, dx, dy), 6 * sign)) return true;
            foreach (var (dx, dy) in Straight)
                if (Ray(s, dx, dy) is var p && (p == 4 * sign || p == 5 * sign)) return true;
            foreach (var (dx, dy) in Diagonal)
                if (Ray(s, dx, dy) is var p && (p == 3 * sign || p == 5 * sign)) return true;
            return false;
        }

        // The legal moves of the side to move.
        public List<Move> Moves()
        {
            var moves = new List<Move>();
            int sign = WhiteToMove ? 1 : -1;
            for (int s = 0; s < 64; s++)
                switch (Squares[s] * sign)
                {
                    case 1: Pawn(s, sign, moves); break;
                    case 2: Jumps(s, Knight, sign, moves); break;
                    case 3: Slides(s, Diagonal, sign, moves); break;
                    case 4: Slides(s, Straight, sign, moves); break;
                    case 5: Slides(s, Around, sign, moves); break;
                    case 6: Jumps(s, Around, sign, moves); Castles(s, sign, moves); break;
                }
            // A move that leaves the own king attacked is not legal.
            moves.RemoveAll(m =>
            {
                var next = Clone();
                next.Play(m);
                return next.InCheck(WhiteToMove);
            });
            return moves;
        }

        private void Jumps(int s, (int, int)[] steps, int sign, List<Move> moves)
        {
            foreach (var (dx, dy) in steps)
            {
                int t = Step(s, dx, dy);
                if (t >= 0 && Squares[t] * sign <= 0) moves.Add(new Move(s, t));
            }
        }

        private void Slides(int s, (int, int)[] directions, int sign, List<Move> moves)
        {
            foreach (var (dx, dy) in directions)
                for (int t = Step(s, dx, dy); t >= 0 && Squares[t] * sign <= 0; t = Step(t, dx, dy))
                {
                    moves.Add(new Move(s, t));
                    if (Squares[t] != 0) break;
                }
        }

        private void Pawn(int s, int sign, List<Move> moves)
        {
            int one = Step(s, 0, sign);
            if (one >= 0 && Squares[one] == 0)
            {
                PawnTo(s, one, moves);
                // From its starting rank a pawn may also move two squares.
                if (s >> 3 == (sign > 0 ? 1 : 6) && Squares[one + 8 * sign] == 0) moves.Add(new Move(s, one + 8 * sign));
            }
            foreach (var dx in new[] { -1, 1 })
            {
                int t = Step(s, dx, sign);
                if (t >= 0 && (Squares[t] * sign < 0 || t == EnPassant)) PawnTo(s, t, moves);
            }
        }

        // On the last rank a pawn move becomes one move for each promotion piece.
        private static void PawnTo(int s, int t, List<Move> moves)
        {
            if (t >> 3 == 0 || t >> 3 == 7)
                for (int piece = 5; piece >= 2; piece--) moves.Add(new Move(s, t, piece));
            else moves.Add(new Move(s, t));
        }

        // The king may not castle out of, through or into check.
        private void Castles(int s, int sign, List<Move> moves)
        {
            int rights = sign > 0 ? Castling & 3 : Castling >> 2;
            if (s != (sign > 0 ? 4 : 60) || InCheck(sign > 0)) return;
            if ((rights & 1) != 0 && Squares[s + 3] == 4 * sign && Squares[s + 1] == 0 && Squares[s + 2] == 0
                && !Attacked(s + 1, sign < 0) && !Attacked(s + 2, sign < 0))
                moves.Add(new Move(s, s + 2));
            if ((rights & 2) != 0 && Squares[s - 4] == 4 * sign && Squares[s - 1] == 0 && Squares[s - 2] == 0 && Squares[s - 3] == 0
                && !Attacked(s - 1, sign < 0) && !Attacked(s - 2, sign < 0))
                moves.Add(new Move(s, s - 2));
        }

        // Plays a move without asking whether it is legal.
        public void Play(Move m)
        {
            int piece = Squares[m.From], captured = CapturedSquare(m);
            Quiet = captured >= 0 || Math.Abs(piece) == 1 ? 0 : Quiet + 1;
            if (captured >= 0) Squares[captured] = 0;
            if (IsCastling(m))
            {
                // The rook goes to the square the king passed over.
                int rook = m.To > m.From ? m.From + 3 : m.From - 4;
                Squares[(m.From + m.To) / 2] = Squares[rook];
                Squares[rook] = 0;
            }
            Squares[m.To] = m.Promotion != 0 ? m.Promotion * Math.Sign(piece) : piece;
            Squares[m.From] = 0;
            EnPassant = Math.Abs(piece) == 1 && Math.Abs(m.To - m.From) == 16 ? (m.From + m.To) / 2 : -1;
            // A king or rook leaving its square, or a rook taken on it, ends those castling rights.
            foreach (var s in new[] { m.From, m.To })
                Castling &= ~(s switch { 4 => 3, 7 => 1, 0 => 2, 60 => 12, 63 => 4, 56 => 8, _ => 0 });
            WhiteToMove = !WhiteToMove;
        }
    }
}
