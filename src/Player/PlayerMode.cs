namespace BombermanRift.Player
{
    /// <summary>
    /// How a peer takes part in a networked match: with a player of its own, or only watching.
    /// </summary>
    public enum PlayerMode
    {
        Player,
        Spectator
    }
}
