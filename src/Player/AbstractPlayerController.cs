using UnityEngine;
using System.Linq;
using BombermanRift.Camera;
using BombermanRift.UI;
using BombermanRift.Util;

namespace BombermanRift.Player
{
    /// <summary>
    /// What every player shares, human or AI: its info and points entry, lives, bombs and
    /// power-ups, how it dies and how the match ends for it. Hits are decided only on the side in
    /// control (single player or server), which then tells every peer.
    /// </summary>
    public abstract class AbstractPlayerController : MonoBehaviour
    {
        public float Speed = 3.0f;
        public GameObject BombPrefab;
        public float InvincibilityDuration = 10.0f;

        private int lives;
        private float invincibleUntil = -1.0f;

        public PlayerInfo Info { get; private set; }

        public PlayerState State { get; private set; }

        protected bool IsMine
        {
            get { return Options.Match.SinglePlayer || networkView.isMine; }
        }

        /// <summary>
        /// With tellOthers in a networked match, the other peers' copies of this player get the
        /// info too, buffered for later joiners.
        /// </summary>
        public void SetInfo(PlayerInfo info, bool tellOthers)
        {
            Info = info;
            if (!Options.Match.Points.ContainsKey(info))
            {
                Options.Match.Points[info] = 0;
            }

            if (tellOthers && !Options.Match.SinglePlayer)
            {
                networkView.RPC("ReceiveInfo", RPCMode.OthersBuffered, info.Serialize());
            }
        }

        [RPC]
        private void ReceiveInfo(string info)
        {
            SetInfo(PlayerInfo.Deserialize(info), false);
        }

        public void StartGame()
        {
            lives = Options.Match.Lives;
            State = PlayerState.Alive;
            Options.Match.Points[Info] = 0;
        }

        /// <summary>
        /// Called for every player on every peer, so it only stops the player and hands the
        /// result to this peer's UI, which shows it once.
        /// </summary>
        public void EndGame(GameEndReason reason)
        {
            if (State == PlayerState.Alive)
            {
                State = PlayerState.Idle;
            }

            // GameEnded sets the game-over phase, so the timeout comes after it to show on the clock.
            var ui = GameObject.Find("UI").GetComponent<GameUIController>();
            ui.GameEnded(Options.Match.Points);
            if (reason == GameEndReason.Timeout)
            {
                ui.SetTimeOut();
            }
        }

        /// <summary>
        /// TestInvincibility sends the message with no value, which grants invincibility too.
        /// </summary>
        public void PickedUp(string powerUp = "invincibility")
        {
            if (powerUp == "invincibility")
            {
                invincibleUntil = Time.time + InvincibilityDuration;
            }
        }

        public void DropBomb(Vector3 position)
        {
            var bomb = (GameObject)InstantiateHelper.Instantiate(BombPrefab, position, Quaternion.identity);
            if (Options.Match.SinglePlayer)
            {
                bomb.GetComponent<BombController>().Properties = new BombProperties(Info);
            }
            else
            {
                bomb.networkView.RPC("SetOwner", RPCMode.AllBuffered, Info.Serialize());
            }
        }

        private void HitByExplosion(BombProperties properties)
        {
            if (!(Options.Match.SinglePlayer || Network.isServer) || State != PlayerState.Alive || Time.time < invincibleUntil)
            {
                return;
            }

            lives--;
            if (properties.Owner != Info)
            {
                Options.Match.Points[properties.Owner]++;
            }

            // Only the side in control knows the spawn points, so it picks where the player comes
            // back.
            var respawnAt = lives > 0 ? GameObject.Find("GameMaster").GetComponent<GameSetup>().GetRespawnPoint() : transform.position;
            if (Options.Match.SinglePlayer)
            {
                Died(properties.Owner.Serialize(), Options.Match.SerializePoints(), lives, respawnAt);
            }
            else
            {
                networkView.RPC("Died", RPCMode.All, properties.Owner.Serialize(), Options.Match.SerializePoints(), lives, respawnAt);
            }

            var alive = GameObject.FindGameObjectsWithTag("Player")
                .Select(p => p.GetComponent<AbstractPlayerController>())
                .Where(p => p.State == PlayerState.Alive).ToList();
            if (alive.Count <= 1)
            {
                var winner = alive.Count == 1 ? alive[0].Info.Name : string.Empty;
                if (Options.Match.SinglePlayer)
                {
                    EndMatch(winner);
                }
                else
                {
                    networkView.RPC("EndMatch", RPCMode.All, winner);
                }
            }
        }

        [RPC]
        private void Died(string killer, string points, int livesLeft, Vector3 respawnAt)
        {
            lives = livesLeft;
            if (!(Options.Match.SinglePlayer || Network.isServer))
            {
                Options.Match.Points.Clear();
                foreach (var entry in Options.MatchOptions.DeserializePoints(points))
                {
                    Options.Match.Points.Add(entry.Key, entry.Value);
                }
            }
            GameObject.Find("UI").GetComponent<GameUIController>().DisplayDeathMessage(Info, PlayerInfo.Deserialize(killer));

            // Only the owner's camera is active, so other peers find none.
            var camera = GetComponentInChildren<CameraController>();
            if (camera != null)
            {
                camera.Shake();
            }

            if (livesLeft > 0)
            {
                if (IsMine)
                {
                    transform.position = respawnAt;
                }
            }
            else
            {
                State = PlayerState.Dead;
                if (camera != null)
                {
                    camera.MoveToOverview();
                }
            }
        }

        [RPC]
        private void EndMatch(string winner)
        {
            Options.Match.MatchWinner = winner;
            foreach (var player in GameObject.FindGameObjectsWithTag("Player"))
            {
                player.GetComponent<AbstractPlayerController>().EndGame(GameEndReason.LastPlayerStanding);
            }
        }
    }
}
