/*
 * Inside the Unity editor, turns off every AudioSource on this object at start; builds leave them
 * untouched.
 */
using UnityEngine;

namespace BombermanRift.Sound
{
    public class SoundController : MonoBehaviour
    {
        // Use this for initialization
        void Start()
        {
            if (Application.isEditor)
            {
                AudioSource[] list = GetComponents<AudioSource>();
                foreach (AudioSource elem in list)
                    elem.enabled = false;
            }
        }
    }
}
