namespace Sah.Core
{
    // The shop's coins of one player and the boards bought with them. Owned has one bit for each
    // board; board 0 is everyone's and never sold.
    public sealed class Wallet
    {
        // Indexed by board.
        public static readonly int[] Prices = { 0, 1000, 600, 300, 800 };
        public int Coins = 1000;
        public int Owned;

        public bool Owns(int board) => board == 0 || board > 0 && board < Prices.Length && (Owned >> board & 1) == 1;

        public bool Buy(int board)
        {
            if (board <= 0 || board >= Prices.Length || Owns(board) || Coins < Prices[board]) return false;
            Coins -= Prices[board];
            Owned |= 1 << board;
            return true;
        }
    }
}
