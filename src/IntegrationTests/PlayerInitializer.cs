/*
 * Test helper that, at scene start, marks the match as running in single player and calls
 * StartGame on every Player-tagged object that has a controller. This skips the menu and the
 * network start.
 */
using UnityEngine;
using BombermanRift;
using BombermanRift.Player;
using BombermanRift.Util;

namespace BombermanRift.IntegrationTests
{
    /// <summary>
    /// THis MonoBehaviour can be used to artificially enable Start for all players.
    /// </summary>
    public class PlayerInitializer : MonoBehaviour
    {
        public void Start () 
        {
            Options.Match.GameRunning = true;
            Options.Match.SinglePlayer = true;

            foreach(GameObject g in GameObject.FindGameObjectsWithTag("Player"))
            {
                AbstractPlayerController pc = g.GetComponent<AbstractPlayerController>();
      
                if(pc != null)
                {
                    pc.StartGame();
                }
            }
        }

    }
}
