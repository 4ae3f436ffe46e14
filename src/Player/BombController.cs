using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BombermanRift.Util;

namespace BombermanRift.Player
{
    /// <summary>
    /// After its fuse the bomb explodes over its own tile and up to Range tiles in the four
    /// directions, stopping at a wall and after the first crate. Only the side in control explodes
    /// it; the explosions and the bomb's removal reach the other peers over the network.
    /// </summary>
    public class BombController : MonoBehaviour
    {
        public float FuseTime = 3.0f;
        public int Range = 2;
        public GameObject ExplosionPrefab;
        public BombProperties Properties;

        private const float bombRadius = 0.4f;
        private bool exploded;
        private readonly Vector3[] directions = new Vector3[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };

        private IEnumerator Start()
        {
            yield return new WaitForSeconds(FuseTime);
            Explode();
        }

        [RPC]
        private void SetOwner(string owner)
        {
            Properties = new BombProperties(PlayerInfo.Deserialize(owner));
        }

        /// <summary>
        /// Another bomb's explosion sets this one off at once.
        /// </summary>
        private void HitByExplosion(BombProperties properties)
        {
            Explode();
        }

        private void Explode()
        {
            if (exploded || !(Options.Match.SinglePlayer || Network.isServer))
                return;
            exploded = true;

            // Each object is hit once, even when it stands on two of the tiles.
            var hit = new HashSet<GameObject>();
            Cover(transform.position, Physics.OverlapSphere(transform.position, bombRadius), hit);
            foreach (var direction in directions)
            {
                for (int i = 1; i <= Range; i++)
                {
                    var tile = transform.position + direction * i;
                    var found = Physics.OverlapSphere(tile, bombRadius);
                    if (found.Any(c => c.tag == "Wall"))
                        break;

                    Cover(tile, found, hit);
                    if (found.Any(c => c.tag == "Crate"))
                        break;
                }
            }

            if (Options.Match.SinglePlayer)
            {
                Destroy(gameObject);
            }
            else
            {
                Network.RemoveRPCs(networkView.viewID);
                Network.Destroy(gameObject);
            }

            // Crates and players are hit before the bombs are set off, so that a chained bomb
            // does not find a player that this explosion has already sent back to a spawn point.
            foreach (var target in hit.OrderBy(t => t.tag == "Bomb"))
            {
                target.SendMessage("HitByExplosion", Properties);
            }
        }

        private void Cover(Vector3 tile, Collider[] found, HashSet<GameObject> hit)
        {
            InstantiateHelper.Instantiate(ExplosionPrefab, tile, Quaternion.identity);
            hit.UnionWith(found.Where(c => c.gameObject != gameObject && (c.tag == "Crate" || c.tag == "Player" || c.tag == "Bomb"))
                               .Select(c => c.gameObject));
        }
    }
}
