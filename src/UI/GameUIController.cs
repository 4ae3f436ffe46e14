/*
 * Drives the match HUD through a phase state machine. Single player starts in a countdown that
 * starts the game on the GameMaster when it runs out. Networked peers wait instead: the server
 * starts the match with Start or Submit, and clients are released by ServerSaysGOGOGO. Each frame
 * advances the countdown or match clock, formats the time and handles the exit dialog. GameEnded
 * builds a sorted scoreboard once, after which Start or Submit returns to the menu, and InitUI
 * reruns whenever GameSetup raises OptionsUpdated.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine.UI;
using BombermanRift.Util;

namespace BombermanRift.UI
{
    public class GameUIController : MonoBehaviour
    {
        /// <summary>
        /// Seconds left in the match, reset from GameDuration by InitUI, ticking only in
        /// InGamePhases and clamped at zero.
        /// </summary>
        private float RemainingTime = -1.0f;
        /// <summary>
        /// Stays negative until the game starts; while negative, the server's Start or Submit
        /// starts the match.
        /// </summary>
        private float gameStartedAt = -1.0f;
        private float gameEnteredAt = -1.0f;
        /// <summary>
        /// Countdown seconds for single player; InitUI does not reset it.
        /// </summary>
        private float CountdownTime = 3.0f;
        public Text TimeText;
        public Text DeathMessageText;
        public GameObject TextStartGame;
		public GameObject PanelSPCountdown;
		public GameObject PanelWaitForServer;
		public Text SPTextSeconds;
		public GameObject ScoreBoard;
		public GameObject PrefabScoreRow;
        public GameObject ReturnToMenuText;
        public GameObject DisconnectedFromServerMessage;
        public GameObject ExitDialog;
        /// <summary>
        /// shownScoreBoard makes GameEnded run its body once and switches Start/Submit from
        /// starting the game to leaving.
        /// </summary>
        private bool shownScoreBoard, showingExitDialog;

        private enum Phases { Waiting, Countdown, Paused, Playing, Respawning, Timeout, Gameover };
        private Phases GamePhase;
        /// <summary>
        /// RemainingTime decreases only in these phases; Waiting, Countdown, Timeout and Gameover
        /// freeze it.
        /// </summary>
        private readonly Phases[] InGamePhases = new Phases[] { Phases.Paused, Phases.Playing, Phases.Respawning };

        // Use this for initialization
        void Start()
        {
            InitUI();
            GameSetup.OptionsUpdated += InitUI;
        }

        void OnDestroy()
        {
            // Unsubscribes from the static event so it stops calling InitUI on a destroyed
            // component.
            GameSetup.OptionsUpdated -= InitUI;
        }

        private void InitUI()
        {
            if (Options.Match.SinglePlayer)
            {
                GamePhase = Phases.Countdown;
                gameEnteredAt = Time.time;
            }
            else
            {
                GamePhase = Phases.Waiting;
            }

            RemainingTime = Options.Match.GameDuration;

            // The server check comes first, so a server shows the start prompt even if
            // SinglePlayer is also set.
            if (Network.isServer)
            {
                TextStartGame.SetActive(true);
            }
            else if (Options.Match.SinglePlayer)
            {
                PanelSPCountdown.SetActive(true);
            }
            else
            {
                PanelWaitForServer.SetActive(true);
            }

            DeathMessageText.fontSize = Options.Local.UseOculus ? 40 : 20;
        }

        // Update is called once per frame
        void Update()
        {
            HandleTimer();
            DisplayTime();

            if (Input.GetButtonDown("Exit"))
            {
                // Flips the flag and applies the new value to the dialog in one step.
                ExitDialog.SetActive(showingExitDialog = !showingExitDialog);
            }
            if (showingExitDialog && Input.GetButtonDown("Submit"))
            {
                LeaveGame();
            }
            if (shownScoreBoard)
            {
				if (Input.GetButtonDown("Start") || Input.GetButtonDown("Submit")) {
					LeaveGame();
				}
            }
			else if (!Options.Match.SinglePlayer && Network.isServer && gameStartedAt < 0.0f) {
				// Starting hides the prompt; gameStartedAt stays negative here and is set later by
				// ServerSaysGOGOGO or CountdownEnded.
				if (Input.GetButtonDown ("Start") || Input.GetButtonDown("Submit")) {
					StartGameOnGameMaster ();
					TextStartGame.SetActive (false);
				}
			}
        }

        // This method expects a dictionary of players and their points
		public void GameEnded (IDictionary<PlayerInfo, int> points) {
            GamePhase = Phases.Gameover;
            if (shownScoreBoard) {
                return;
            }
            shownScoreBoard = true;
			ScoreBoard.SetActive (true);
			// Sorts ascending and reverses so the highest score is first; tied players end up in
			// the reverse of their enumeration order.
			IEnumerable<KeyValuePair<PlayerInfo, int>> sortedPoints = points.AsEnumerable().OrderBy(v => v.Value).Reverse();

            RectTransform title = GameObject.Find("Row_Title").GetComponent<RectTransform>();
            RectTransform canvas = GameObject.Find("Canvas").GetComponent<RectTransform>();

            Vector3 canvasPosition = canvas.localPosition;
            canvasPosition.z = 0.2f;
            canvas.localPosition = canvasPosition;

			int index = 0;
			foreach (KeyValuePair<PlayerInfo, int> entry in sortedPoints) {
				GameObject newEntry = Instantiate(PrefabScoreRow) as GameObject;
                newEntry.transform.parent = ScoreBoard.transform;
				newEntry.GetComponent<ScoreRowController>().SetDetails(entry.Key, entry.Value);

                RectTransform newEntryRect = newEntry.GetComponent<RectTransform>();
                // Rows are stacked 42 units apart from y 80: index 0 at 80, 1 at 38, 2 at -4, 3 at
                // -46.
                newEntryRect.anchoredPosition = new Vector2(0, 80 - (index++ * 42));
                // In Oculus mode each row copies the title row's scale and rotation and is
                // flattened to local z 0.
                if (Options.Local.UseOculus) {
                    newEntryRect.localScale = title.localScale;
                    newEntryRect.rotation = title.rotation;
                    Vector3 position = newEntryRect.localPosition;
                    position.z = 0.0f;
                    newEntryRect.localPosition = position;
                }
			}
            
            ReturnToMenuText.SetActive(true);
		}

		private void StartGameOnGameMaster () {
			GameObject.Find("GameMaster").GetComponent<GameSetup> ().StartGame ();
		}

        public void DisconnectedFromServer()
        {
            DisconnectedFromServerMessage.SetActive(true);
        }

        private void SetTime(int timeInSeconds)
        {
            // Negative times show as 00:00.
            if (timeInSeconds < 0)
            {
                timeInSeconds = 0;
            }

            int Minutes = timeInSeconds / 60;
            // Red only for the last ten seconds, e.g. 75 shows white "01:15" and 9 shows red
            // "00:09".
            string color = Minutes == 0 && timeInSeconds <= 10 ? "red" : "white";
            TimeText.text = string.Format("<color={2}>{0,2:D2}:{1,2:D2}</color>", Minutes, timeInSeconds % 60, color);
        }

        public void ServerSaysGOGOGO()
        {
            GamePhase = Phases.Playing;
            PanelWaitForServer.SetActive(false);
            gameStartedAt = Time.time;
        }

        public void SetTimeOut()
        {
            GamePhase = Phases.Timeout;
        }

        public void DisplayDeathMessage(PlayerInfo deadPlayer, PlayerInfo killedBy)
        {
            if (deadPlayer != killedBy)
            {
                DeathMessageText.text = string.Format("<color={0}>{1}</color> was killed by <color={2}>{3}</color>",
                    colorToHex(deadPlayer.ColorIndex), deadPlayer.Name, colorToHex(killedBy.ColorIndex), killedBy.Name);
            }
            else
            {
                DeathMessageText.text = string.Format("<color={0}>{1}</color> committed suicide", colorToHex(deadPlayer.ColorIndex), deadPlayer.Name);
            }
        }

        private string colorToHex(int colorIndex)
        {
            Color color = Options.Local.FancyColors[colorIndex];
            // Builds #rrggbbaa by scaling each 0..1 channel to 0..255 and truncating.
            return string.Format("#{0:x2}{1:x2}{2:x2}{3:x2}", (int)(255 * color.r), (int)(255 * color.g), (int)(255 * color.b), (int)(255 * color.a));
        }

        private void HandleTimer()
        {
            if (GamePhase == Phases.Countdown)
            {
                if (CountdownTime < 0.0f)
                {
                    CountdownEnded();
                }
                else
                {
                    CountdownTime -= Time.deltaTime;
                }
                // Truncation toward zero makes the label read 3 at 2.4 s, 1 at 0.5 s and still 1
                // at -0.01 s.
                SPTextSeconds.text = ((int)CountdownTime + 1).ToString();
                return;
            }

            // With a non-positive duration such as the default -1, the clock never runs and
            // DisplayTime shows no time.
            if (RemainingTime <= 0.0f)
            {
                RemainingTime = 0.0f;
                return;
            }

            if (InGamePhases.Contains(GamePhase))
            {
                RemainingTime -= Time.deltaTime;
            }
        }

        private void CountdownEnded()
        {
            GamePhase = Phases.Playing;
            StartGameOnGameMaster();

            PanelSPCountdown.SetActive(false);
            gameStartedAt = Time.time;
        }

        void DisplayTime()
        {
            if (GamePhase == Phases.Timeout)
            {
                TimeText.text = "Time's up!";
            }
            else if (Options.Match.GameDuration > 0)
            {
                // Truncates, so 9.7 seconds displays as 9.
                SetTime((int)RemainingTime);
            }
            else
            {
                TimeText.text = string.Empty;
            }
        }

        public void CloseExitDialog()
        {
            ExitDialog.SetActive(showingExitDialog = false);
        }

        public void LeaveGame()
        {
            // Disconnects only when connected, so single player just loads the menu.
            if (Network.peerType != NetworkPeerType.Disconnected)
            {
                Network.Disconnect();
            }

            if (Options.Local.UseOculus)
            {
                Application.LoadLevel("menu_oculus");
            }
            else
            {
                Application.LoadLevel("menu");
            }
        }
    }
}
