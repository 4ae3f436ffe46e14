using UnityEngine;
using BombermanRift.Util;

namespace BombermanRift.Player
{
    /// <summary>
    /// The human player: turns with the mouse or gamepad, walks relative to where it faces and
    /// drops bombs on the tile it stands on. Only the owner's copy reads the input.
    /// </summary>
    public class PlayerController : AbstractPlayerController
    {
        /// <summary>
        /// Degrees per second at a full turn input and a sensitivity of 1.
        /// </summary>
        public float TurnSpeed = 90.0f;

        private const float bombY = 0.4f;

        private void Start()
        {
            if (IsMine)
            {
                SetInfo(new PlayerInfo(Options.Local.Name, Options.Local.Color, PlayerType.Player), true);
            }
        }

        private void FixedUpdate()
        {
            if (State != PlayerState.Alive || !IsMine)
                return;

            // The gamepad axis is weighted three times as much as the mouse, as in CameraController.
            var turn = (Input.GetAxis("Mouse X") + (Input.GetAxis("Look Horizontal Gamepad") * 3f)) * Options.Local.ControllerSensitivity;
            transform.rotation = Quaternion.Euler(0, transform.rotation.eulerAngles.y + turn * TurnSpeed * Time.deltaTime, 0);

            var walk = transform.rotation * new Vector3(Input.GetAxis("Horizontal"), 0, Input.GetAxis("Vertical"));
            rigidbody.MovePosition(transform.position + (walk * Speed * Time.deltaTime));
        }

        private void Update()
        {
            if (State == PlayerState.Alive && IsMine && Input.GetButtonDown("Fire1"))
            {
                DropBomb(new Vector3(Mathf.Round(transform.position.x), bombY, Mathf.Round(transform.position.z)));
            }
        }
    }
}
