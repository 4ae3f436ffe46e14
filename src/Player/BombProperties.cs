using BombermanRift.Util;

namespace BombermanRift.Player
{
    /// <summary>
    /// What an explosion hands to whatever it hits: the player who dropped the bomb, so that a
    /// death names its killer.
    /// </summary>
    public class BombProperties
    {
        public BombProperties(PlayerInfo owner)
        {
            this.Owner = owner;
        }

        public PlayerInfo Owner { get; private set; }
    }
}
