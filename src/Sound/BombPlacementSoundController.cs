using UnityEngine;

namespace BombermanRift.Sound
{
    /// <summary>
    /// Plays a one-shot placement sound where the object appears, on a separate emitter.
    /// </summary>
    public class BombPlacementSoundController : MonoBehaviour
    {
        public AudioClip PlacementAudioClip;

        // Use this for initialization
        void Start()
        {
            // Set up game object for sound
            GameObject soundEmit = new GameObject();
            // A separate emitter keeps the sound playing at the placement spot even if this object
            // moves or is destroyed first.
            soundEmit.transform.position = transform.position;
            
            AudioSource audioSource = soundEmit.AddComponent<AudioSource>();
            audioSource.clip = PlacementAudioClip;
            // Limits how far away the sound can be heard to 5 units.
            audioSource.maxDistance = 5.0f;
            audioSource.volume = 0.75f;
            
            // Start Audio
            audioSource.Play();
            
            // Destroy Emitter after sound has played out
            Destroy(soundEmit, PlacementAudioClip.length);
        }
    }
}
