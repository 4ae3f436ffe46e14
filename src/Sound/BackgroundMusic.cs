/*
 * Plays one AudioSource, chosen at random from those attached to this object, when the scene
 * starts.
 */
using UnityEngine;

namespace BombermanRift.Sound
{
    public class BackgroundMusic : MonoBehaviour
    {
        // Use this for initialization
        void Start()
        {
            AudioSource[] audioSources = GetComponents<AudioSource>();
            AudioSource source = audioSources[Random.Range(0, audioSources.Length)];
            source.Play();
        }
    }
}
