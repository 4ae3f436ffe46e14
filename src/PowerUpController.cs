/*
 * Makes a power-up spin in place and pick a random type from its list at start. When an object
 * tagged Player enters its trigger, it gives that type to the player's controller, plays a pickup
 * sound at its position and removes itself. Pickups are handled only in single player or on the
 * network server. The server also relays the sound to other peers through a buffered RPC, then
 * clears its buffered RPCs and network-destroys the object.
 */
using UnityEngine;
using BombermanRift.Player;
using BombermanRift.Util;

namespace BombermanRift
{
    public class PowerUpController : MonoBehaviour
    {
        public AudioClip PickUpAudioClip;
        private readonly string[] PowerUpTypes = new string[] {
			"invincibility"
		};

		public string PowerupType = "invincibility";
		
		// Use this for initialization
        private void Start()
        {
            // The integer overload of Random.Range excludes the upper bound, so with one entry
            // this always picks index 0.
            PowerupType = PowerUpTypes[Random.Range(0, PowerUpTypes.Length)];
        }
		
		// Update is called once per frame
        private void Update()
        {
            this.transform.Rotate (new Vector3 (0, 30, 0) * Time.deltaTime);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Clients in a networked match ignore the trigger, so a pickup is applied once by the
            // authority.
            if ((Options.Match.SinglePlayer || Network.isServer) && other.gameObject.tag == "Player")
            {
                other.gameObject.GetComponent<AbstractPlayerController>().PickedUp(PowerupType);
                PlayPickupSound(this.transform.position);
                if (Options.Match.SinglePlayer)
                {
                    Destroy(this.gameObject);
                }
                else
                {
                    // Clears this view's buffered RPCs, including the buffered PlayPickupSound,
                    // before the object goes away.
                    Network.RemoveRPCs(this.gameObject.networkView.viewID);
                    Network.Destroy(this.gameObject);
                }
            }
        }

        [RPC]
        public void PlayPickupSound (Vector3 position) {
			// Receiving clients run this with isServer false, so they play the sound without
			// forwarding it again.
			if (Network.isServer) {
				networkView.RPC ("PlayPickupSound", RPCMode.OthersBuffered, position);
			}
			
			// A template object is cloned at the position and then destroyed; the clone plays and
			// is removed after the clip's length.
			GameObject myGameObject = new GameObject();
            AudioSource myAudio = myGameObject.AddComponent<AudioSource>();
            myAudio.clip = PickUpAudioClip;
			myAudio.volume = Options.Match.SinglePlayer || networkView.isMine ? 1.0f : 0.7f;
			GameObject clone = (GameObject)Instantiate (myGameObject, position, Quaternion.identity);
			Destroy (myGameObject);
			clone.GetComponent<AudioSource> ().Play ();
			Destroy (clone, PickUpAudioClip.length);
		}
    }
}
