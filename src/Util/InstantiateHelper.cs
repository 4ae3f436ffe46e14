/*
 * Spawns a copy locally in single player, or through Network.Instantiate in group 0 in networked
 * matches so peers receive it.
 */
using UnityEngine;

namespace BombermanRift.Util
{
    public class InstantiateHelper
    {
        public static Object Instantiate(UnityEngine.Object obj, Vector3 pos, Quaternion rot)
        {
            if (Options.Match.SinglePlayer)
            {
                return UnityEngine.Object.Instantiate(obj, pos, rot);
            }
            else
            {
                return Network.Instantiate(obj, pos, rot, 0);
            }
        }
    }
}
