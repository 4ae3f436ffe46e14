/*
 * Destroys the explosion object TimeToWait seconds after it starts.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using BombermanRift.Util;
using BombermanRift.Player;

namespace BombermanRift
{
    public class ExplosionController : MonoBehaviour
    {
        public float TimeToWait = 0.50f;

        IEnumerator Start()
        {
            yield return StartCoroutine(RemoveItself());
        }

        IEnumerator RemoveItself()
        {
            yield return new WaitForSeconds(TimeToWait);

            Destroy(gameObject);
        }
    }
}
