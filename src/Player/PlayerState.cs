namespace BombermanRift.Player
{
    /// <summary>
    /// Idle before the match starts and after it ends; Dead once a player has no lives left.
    /// </summary>
    public enum PlayerState
    {
        Idle,
        Alive,
        Dead
    }
}
