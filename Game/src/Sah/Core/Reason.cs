namespace Sah.Core
{
    // Why a match ended, in the order of the endings the game names.
    public enum Reason { None, Checkmate, Stalemate, FiftyMoves, Repetition, Material, Time, Resignation, Agreement }
}
