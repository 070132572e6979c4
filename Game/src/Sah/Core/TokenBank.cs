using System.Collections.Generic;

namespace Sah.Core
{
    // The test tokens of every player. A game's stakes are taken when it starts and paid out
    // when it ends.
    public sealed class TokenBank
    {
        // The stakes offered, smallest first.
        public static readonly int[] Stakes = { 50, 100, 250, 500 };
        // What an account the bank has never seen starts with.
        private const int Welcome = 1000;
        private readonly Dictionary<string, int> balances = new Dictionary<string, int>();

        public int Balance(string id) => balances.TryGetValue(id, out var balance) ? balance : Welcome;

        public void Load(string id, int balance) => balances[id] = balance;

        // Takes the stake from both players, or returns null when either cannot cover it.
        public Stake Lock(string white, string black, int stake)
        {
            if (Balance(white) < stake || Balance(black) < stake) return null;
            balances[white] = Balance(white) - stake;
            balances[black] = Balance(black) - stake;
            return new Stake { White = white, Black = black, Each = stake };
        }

        // The winner takes the pot; a draw gives each player the stake back.
        public void Settle(Stake stake, Result result)
        {
            if (result == Result.Draw)
            {
                balances[stake.White] += stake.Each;
                balances[stake.Black] += stake.Each;
            }
            else balances[result == Result.WhiteWins ? stake.White : stake.Black] += stake.Pot;
        }

        public sealed class Stake
        {
            public string White, Black;
            public int Each;
            public int Pot => 2 * Each;
        }
    }
}
