/*
 * Loads the game scene when a Player-tagged object enters this object's trigger collider.
 */
using UnityEngine;
using BombermanRift.Util;

namespace BombermanRift.Menu
{
    public class SpecialMenuController : MonoBehaviour
    {
        void OnTriggerEnter(Collider other)
        {
            if (other.gameObject.tag == "Player")
            {
                Application.LoadLevel("game");
            }
        }
    }
}
