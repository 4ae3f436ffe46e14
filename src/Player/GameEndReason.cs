namespace BombermanRift.Player
{
    /// <summary>
    /// A match ends at its time limit, or when at most one player has lives left (the winner is
    /// then in Options.Match.MatchWinner).
    /// </summary>
    public enum GameEndReason
    {
        Timeout,
        LastPlayerStanding
    }
}
