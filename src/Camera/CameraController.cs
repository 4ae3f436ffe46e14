/*
 * Follow camera whose yaw matches the player's rotation and whose pitch comes from mouse and
 * gamepad input. It is placed behind the player, smoothed by slerp, and jittered while a shake
 * decays. Start keeps only the camera matching local ownership and the Oculus setting.
 */
using UnityEngine;
using BombermanRift.Util;

namespace BombermanRift.Camera
{
    public class CameraController : MonoBehaviour
    {
        public GameObject Player;
        public bool IsOVR;
        private float shake = 0f;
        private float horizontalAngle = 0.0f;
        private float verticalAngle = 40.0f; //between 10.0f and 80.0f
        float shakeTime = 1.4f;
        float shakeAmount = 0.2f;
        float decreaseFactor = 1.0f;
        private const float viewAngle = 40;
        /// <summary>
        /// Four units behind and 0.2 up, rotated by the camera's rotation each frame.
        /// </summary>
        private Vector3 offset = new Vector3(0f, 0.2f, -4);

        private NetworkView GetPlayerObjectNetworkView()
        {
            return Player.networkView;
        }

        private bool IsMine
        {
            get
            {
                return Options.Match.SinglePlayer || Player.networkView.isMine;
            }
        }

        void Start()
        {
            // Stays active only for the locally owned player and only if IsOVR matches the
            // UseOculus option.
            gameObject.SetActive(IsMine && IsOVR == Options.Local.UseOculus);
        }

        void Update()
        {
            if (Options.Match.GameRunning && !Options.Local.UseOculus)
            {
                if (Options.Match.SinglePlayer || Player.networkView.isMine)
                {
                    float lerpFactor = 2.0f * Time.deltaTime;
                    horizontalAngle = Player.transform.rotation.eulerAngles.y;
                    // Pitch moves 15 degrees per second per unit of axis input, with the gamepad
                    // tripled, and is kept within 10..80.
                    verticalAngle = Mathf.Clamp(verticalAngle + 15.0f * Time.deltaTime * (Input.GetAxis("Mouse Y") +
                        (Input.GetAxis("Look Vertical Gamepad") * 3f)), 10.0f, 80.0f);

                    var wantedRotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.Euler(verticalAngle, horizontalAngle, 0.0f),
                        lerpFactor);

                    var wantedPosition = Player.transform.position + wantedRotation * offset;

                    if (shake > 0)
                    {
                        // Jitter shrinks linearly: 0.2 units at the start, 0.1 halfway, and none
                        // once shake reaches zero.
                        var shakeLocal = shake / shakeTime * shakeAmount;
                        wantedPosition = new Vector3(Random.Range(wantedPosition.x - shakeLocal, wantedPosition.x + shakeLocal),
                            Random.Range(wantedPosition.y - shakeLocal, wantedPosition.y + shakeLocal),
                            Random.Range(wantedPosition.z - shakeLocal, wantedPosition.z + shakeLocal));
                        shake -= Time.deltaTime * decreaseFactor;
                    }

                    transform.position = wantedPosition;
                    transform.rotation = wantedRotation;
                }
            }
        }

        public void MoveToOverview()
        {
            // Top-down view from 10 units above the origin.
            transform.position = new Vector3(0.0f, 10, 0f);
            transform.LookAt(new Vector3(0, 0, 0));
        }

        public void Shake()
        {
            // Restarts the shake at full strength.
            shake = shakeTime;
        }
    }
}
