namespace Sah.Core
{
    // A move from one square to another. Promotion is the new piece type, or 0 for none.
    public readonly struct Move
    {
        public readonly int From, To, Promotion;

        public Move(int from, int to, int promotion = 0)
        {
            From = from;
            To = to;
            Promotion = promotion;
        }
    }
}
