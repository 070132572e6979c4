using System;
using System.Collections.Generic;
using System.Linq;

namespace Sah.Core
{
    // The leagues, each below the top split into divisions of PerLevel points. The calls that take
    // one number take the shown value: the place above the million, the points below it.
    public static class League
    {
        public static readonly string[] Names = { "Bronz", "Argint", "Aur", "Platină", "Diamant" };
        public const int PerLevel = 100, Top = 2000;
        private const int Divisions = 5, Win = 20, Loss = 15, SeriesGames = 3;
        private static readonly string[] Roman = { "V", "IV", "III", "II", "I" };

        private static int PointsOf(int shown) => shown % 1000000;
        public static bool IsTop(int shown) => PointsOf(shown) >= Top;
        public static int Index(int shown) => Math.Min(PointsOf(shown) / (PerLevel * Divisions), Names.Length - 1);
        // The top league has no divisions: it ranks by place.
        public static string Division(int shown) => IsTop(shown) ? "" : Roman[PointsOf(shown) / PerLevel % Divisions];
        public static int InLevel(int shown) => IsTop(shown) ? PointsOf(shown) - Top : PointsOf(shown) % PerLevel;
        public static int DropLosses(int shown) => IsTop(shown) ? 2 : 3;

        // Scores one game (1 a win, 0.5 a draw, 0 a loss) and returns the change in points. A win
        // that reaches the next league starts a promotion series: one win in the next three games
        // goes up. At the floor of a league the losses are counted (series below zero) and
        // DropLosses of them go down.
        public static int Play(ref int points, ref int series, double score)
        {
            int before = points, league = Index(points);
            int floor = league * PerLevel * Divisions, next = floor + PerLevel * Divisions;
            if (series > 0)
            {
                if (score == 1) { points = next; series = 0; }
                else if (++series > SeriesGames) { series = 0; if (score == 0) points -= Loss; }
            }
            else if (score == 1)
            {
                series = 0;
                points += Win;
                if (league < Names.Length - 1 && points >= next) { points = next - 1; series = 1; }
            }
            else if (score == 0)
            {
                if (league == 0 || points - Loss >= floor) points = Math.Max(0, points - Loss);
                else if (--series <= -DropLosses(points)) { points = floor - Loss; series = 0; }
                else points = floor;
            }
            return points - before;
        }

        // The places of the top league's players, given best first. The best of n gets place n, so
        // that a better place shows higher.
        public static int[] Places(IEnumerable<int> points)
        {
            var ranked = points.ToList();
            return ranked.Select((_, i) => ranked.Count - i).ToArray();
        }
    }
}
