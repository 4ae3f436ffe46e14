using UnityEngine;
using BombermanRift.Player;

namespace BombermanRift.IntegrationTests
{
    public class TestInvincibility : MonoBehaviour
    {
        public GameObject player;

        private void Start()
        {
            // Gives the player whatever the PickedUp message triggers when the test starts.
            player.SendMessage("PickedUp");
        }

        private void Update() // Do not remove this method, the update function is necessary for the test invincibility control!
        { }
    }
}
