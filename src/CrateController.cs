/*
 * When hit by an explosion, on the authoritative side only, a crate may spawn a power-up and then
 * removes itself; networked matches also clear its buffered RPCs.
 */
using BombermanRift.Player;
using BombermanRift.Util;
using UnityEngine;

namespace BombermanRift
{
    public class CrateController : MonoBehaviour
    {
        public float PowerUpSpawnChance = 0.1f;
        public GameObject PowerUp;

        void HitByExplosion(BombProperties properties)
        {
            if(Options.Match.SinglePlayer || Network.isServer)
            {
                // Random.value lies in 0..1, so the default 0.1 gives about a one-in-ten chance.
                if (Random.value < PowerUpSpawnChance)
                {
                    InstantiateHelper.Instantiate(PowerUp, transform.position, Quaternion.identity);
                }

                if (Options.Match.SinglePlayer)
                {
                    Destroy(gameObject);
                }
                else
                {
                    // Buffered RPCs are removed before destroying, so they are not replayed for
                    // this object.
                    Network.RemoveRPCs(gameObject.networkView.viewID);
                    Network.Destroy(gameObject);
                }
            }
        }
    }
}
