namespace BombermanRift.Util
{
    /// <summary>
    /// Whether a player is controlled by a person or by the AI.
    /// </summary>
    public enum PlayerType
    {
        Player,
        AI
    }
}
