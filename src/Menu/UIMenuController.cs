/*
 * Drives the main menu. SetActive hides all six panels and shows one, and FocusOn selects a
 * control for keyboard or controller navigation. Each Show method first copies the current Options
 * values into its sliders and indicators. The slider callbacks write straight back into
 * Options.Local or Options.Match. The Cancel button steps back one level using two flags, and
 * leaving the options panel saves them. Creating a match starts a server and registers it with the
 * master server. Received host lists fill the ready-made join buttons under MatchPanel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BombermanRift.Util;

namespace BombermanRift.Menu
{
    public class UIMenuController : MonoBehaviour 
    {
        /// <summary>
        /// Shown in the IP field when no master server address is set; SetIP maps it back to null.
        /// </summary>
        private const string defaultMasterIP = "Default";

        public GameObject Menu;

        public GameObject MainPanel, SingleplayerPanel, MultiplayerPanel,MultiplayerCreateMatchPanel, OptionPanel, AboutPanel;
        public GameObject FocusMain, FocusSingleplayer, FocusMultiplayer, FocusMultiplayerCreate, FocusOption, FocusAbout;

        public InputField InputName, InputIP;
        public Slider SensitivitySlider, ColorSlider, VolumeSlider, EnemySlider, TimeSlider, LivesSlider;
        public Text SensitivityIndicator, VolumeIndicator, EnemyIndicator, TimeIndicator, LivesSPIndicator;
        
        public RawImage ColorIndicator;
        
        public Slider SlotSlider, TimeMPSlider, LivesMPSlider;
        public Text SlotIndicator, TimeMPIndicator, LivesMPIndicator;
        public InputField InputMatchName;

        private bool showingOptions;
        private bool showingMPCreation;

        private HostData[] hostList;
        public GameObject MatchPanel;
        public Button JoinButtonPrefab;

        void Start()
        {
            // The cursor is shown only when the Oculus mode is off.
            Screen.lockCursor = false;
            Screen.showCursor = !Options.Local.UseOculus;
            showingOptions = false;
            showingMPCreation = false;

            if (Options.Local.UseOculus)
            {
                //move all GUI thing in front of camera for Occulus
                Menu.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                Menu.GetComponent<RectTransform>().position = new Vector2(0.0f, 0.0f);
            }
        }

        void Update()
        {
            // From options, Cancel saves and returns to main; from match creation, it returns to
            // the server list; otherwise it returns to main.
            if (Input.GetButtonDown("Cancel"))
            {
                if (showingOptions)
                {
                    ShowMainAndSaveOptions();
                }
                else if(showingMPCreation)
                {
                    ShowMultiplayer();
                }
                else
                {
                    ShowMain();
                }
            }
        }

        public void ShowMain()
        {
            showingOptions = false;
            showingMPCreation = false;
            SetActive(MainPanel);
            FocusOn(FocusMain);
        }
        public void ShowMainAndSaveOptions()
        {
            // Volume, colour and sensitivity were already written when their sliders moved; name
            // and IP are only taken from the fields here, and Save then persists all local
            // options.
            SetName(InputName.value);
            SetIP(InputIP.value);
            Options.Local.Save();

            ShowMain();
        }

        public void ShowSingleplayer()
        {
            // This slider counts opponents, so it shows PlayerSlots - 1, and SetSlots adds the one
            // back. Example: PlayerSlots 4 shows 3.
            EnemySlider.value = Options.Match.PlayerSlots - 1;
            SetEnemyIndicator(Options.Match.PlayerSlots - 1);

            // GameDuration is stored in seconds and the slider uses minutes. HandleTimeStuff also
            // writes the duration back, so an unlimited value of -60 becomes -1 and shows ∞.
            TimeSlider.value = Options.Match.GameDuration / 60;
            HandleTimeStuff(Options.Match.GameDuration / 60, TimeIndicator);

            LivesSlider.value = Options.Match.Lives;
            SetLivesIndicator(Options.Match.Lives, LivesSPIndicator);

            SetActive(SingleplayerPanel);
            FocusOn(FocusSingleplayer);
        }

        public void ShowMultiplayer()
        {
            // The master server address is overridden only when one is configured.
            if (!string.IsNullOrEmpty(Options.Local.MasterServerIp))
            {
                MasterServer.ipAddress = Options.Local.MasterServerIp;
            }

            // Shows the last received list; RefreshServers requests a new one.
            SetHostList();
            showingMPCreation = false;
            SetActive(MultiplayerPanel);
            FocusOn(FocusMultiplayer);
        }

        public void CreateMatch()
        {
            // Unlike the single-player enemy slider, this slider counts all players, with no
            // offset.
            SlotSlider.value = Options.Match.PlayerSlots;
            SetSlotIndicator(Options.Match.PlayerSlots);

            TimeMPSlider.value = Options.Match.GameDuration / 60;
            HandleTimeStuff(Options.Match.GameDuration / 60, TimeMPIndicator);

            LivesMPSlider.value = Options.Match.Lives;
            SetLivesIndicator(Options.Match.Lives, LivesMPIndicator);

            showingMPCreation = true;
            SetActive(MultiplayerCreateMatchPanel);
            FocusOn(FocusMultiplayerCreate);
        }

        public void ShowOptions()
        {
            InputName.value = Options.Local.Name;
            InputIP.value = string.IsNullOrEmpty(Options.Local.MasterServerIp) ? defaultMasterIP : Options.Local.MasterServerIp;

            VolumeSlider.value = Options.Local.Volume;
            SetVolumeIndicator(Options.Local.Volume);

            // Limits the slider to valid palette indexes.
            ColorSlider.maxValue = (Options.Local.FancyColors.Length - 1);
            ColorSlider.value = Options.Local.Color;
            SetColorImage(Options.Local.Color);
            
            SensitivitySlider.value = Options.Local.ControllerSensitivity;
            SetSensitivity(Options.Local.ControllerSensitivity);

            showingOptions = true;
            SetActive(OptionPanel);
            FocusOn(FocusOption);
        }

        public void ShowAbout()
        {
            SetActive(AboutPanel);
            FocusOn(FocusAbout);
        }

        public void Exit()
        {
            Application.Quit();
        }

        public void SetName(string name)
        {
            Options.Local.Name = name;
        }

        public void SetVolume(float volume)
        {
            Options.Local.Volume = volume;
            AudioListener.volume = volume;
            SetVolumeIndicator(volume);
        }


        public void SetIP(string IP)
        {
            // An empty entry or the placeholder text is stored as null, meaning no custom master
            // server.
            if(string.IsNullOrEmpty(IP) || IP == defaultMasterIP)
            {
                Options.Local.MasterServerIp = null;
            }
            else
            {
                Options.Local.MasterServerIp = IP;
            }
        }

        public void SetColor(float color)
        {
            Options.Local.Color = (int)color;
            SetColorImage((int)color);
        }

        public void SetSensitivity(float sensitivity)
        {
            Options.Local.ControllerSensitivity = sensitivity;
            // Two decimals, so 1.5 shows as 1.50.
            SensitivityIndicator.text = string.Format("{0:0.00}", sensitivity);
        }

        public void SetSlots(float slots)
        {
            SetEnemyIndicator((int)slots);
            // Adds the local player. Example: slider value 3 stores PlayerSlots 4.
            Options.Match.PlayerSlots = (int)slots + 1;
        }

        public void SetTime(float time)
        {
            HandleTimeStuff(time, TimeIndicator);
        }

        public void SetLives(float lives)
        {
            SetLivesIndicator((int)lives, LivesSPIndicator);
            Options.Match.Lives = (int)lives;
        }

        public void StartSinglePlayer()
        {
            Options.Match.SinglePlayer = true;
            Application.LoadLevel("game");
        }

        public void SetMPSlots(float slots)
        {
            SetSlotIndicator((int)slots);
            Options.Match.PlayerSlots = (int)slots;
        }

        public void SetTimeMP(float time)
        {
            HandleTimeStuff(time, TimeMPIndicator);
        }

        public void SetLivesMP(float lives)
        {
            SetLivesIndicator((int)lives, LivesMPIndicator);
            Options.Match.Lives = (int)lives;
        }

        public void SetMatchName(string name)
        {
            Options.Match.MatchName = name;
        }

        public void StartMultiPlayer()
        {
            // An empty field keeps the previous match name.
            if (!string.IsNullOrEmpty(InputMatchName.value))
            {
                SetMatchName(InputMatchName.value);
            }
                   
            // Up to 5 connections on port 25000; NAT punchthrough is used only when no custom
            // master server is set and the machine has no public address.
            Network.InitializeServer (5, 25000, (string.IsNullOrEmpty(Options.Local.MasterServerIp) && !Network.HavePublicAddress()));
            // Registers under the game type BombermanRift, the same type that RefreshServers
            // queries.
            MasterServer.RegisterHost("BombermanRift", Options.Match.MatchName);

			Options.Match.SinglePlayer = false;
            Application.LoadLevel ("game");
        }

        public void RefreshServers()
        {
            // The answer arrives later through OnMasterServerEvent.
            MasterServer.RequestHostList("BombermanRift");
        }

        private void SetHostList()
        {
            if(hostList != null)
            {
                int i = 0;

                // Reuses a fixed set of child buttons: child i shows host i, extra children are
                // hidden, and hosts beyond the number of children are not listed.
                foreach (Transform t in MatchPanel.transform)
                {
                    t.gameObject.SetActive(i < hostList.Length);

                    if(i < hostList.Length)
                    {
                        t.GetComponent<JoinButtonController>().SetHostData(hostList[i]);
                    }

                    i++;
                }
            }
        }

        private void SetActive(GameObject Panel)
        {
            MainPanel.SetActive(false);
            SingleplayerPanel.SetActive(false);
            MultiplayerPanel.SetActive(false);
            OptionPanel.SetActive(false);
            AboutPanel.SetActive(false);
            MultiplayerCreateMatchPanel.SetActive(false);

            Panel.SetActive(true);
        }

        private void FocusOn(GameObject UIObject)
        {
            EventSystem.current.SetSelectedGameObject(UIObject, null);
        }

        private void SetVolumeIndicator(float volume)
        {
            // Truncates to whole percent, so 0.756 shows as 75%.
            VolumeIndicator.text = ((int)(volume * 100)).ToString() + "%";
        }

        private void SetEnemyIndicator(int slots)
        {
            EnemyIndicator.text = slots.ToString();
        }

        private void SetSlotIndicator(int slots)
        {
            SlotIndicator.text = slots.ToString();
        }

        private void HandleTimeStuff(float time, Text indicator)
        {
            // Example: 0 or less stores -60 seconds and shows ∞; 0.4 is raised to 1 minute and
            // stores 60; 2.7 shows 2min and stores 120.
            if (time <= 0)
            {
                indicator.text = "∞";
                time = -1f;
            }
            else
            {
                if (time < 1)
                    time = 1;

                indicator.text = ((int)time).ToString() + "min";
            }

            Options.Match.GameDuration = (int)time * 60;
        }

        private void SetLivesIndicator(int lives, Text indicator)
        {
            indicator.text = lives.ToString();
        }

        private void SetColorImage(int color)
        {
            // The colour index selects an entry of FancyColors; ShowOptions sets the slider's
            // maximum to the last index.
            ColorIndicator.color = Options.Local.FancyColors[color];
        }
        
        private void OnMasterServerEvent(MasterServerEvent e)
        {
            // Only the host-list event is handled; other master server events are ignored.
            if (e == MasterServerEvent.HostListReceived)
            {
                hostList = MasterServer.PollHostList();
                SetHostList();
            }
        }
    }
}
