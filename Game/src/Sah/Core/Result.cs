namespace Sah.Core
{
    // How a match ended; None while it runs.
    public enum Result { None, WhiteWins, BlackWins, Draw }
}
