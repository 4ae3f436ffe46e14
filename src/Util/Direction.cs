/*
 * Pairs a movement vector, fixed after construction, with a Blocked flag that starts false and can
 * be set.
 */
using UnityEngine;

namespace BombermanRift.Util
{
    public class Direction
    {
        public Direction(Vector3 vector)
        {
            this.Vector = vector;
            this.Blocked = false;
        }

        public bool Blocked { get; set; }

        public Vector3 Vector { get; private set; }
    }
}
