// The scenes as the editor would have built them: the game's own components with the fields
// that the editor sets, prefabs, UI and placeholder sounds.
using BombermanRift;
using BombermanRift.AI;
using BombermanRift.Camera;
using BombermanRift.IntegrationTests;
using BombermanRift.Player;
using BombermanRift.Sound;
using BombermanRift.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    public static partial class Scenes
    {
        /// <summary>
        /// Program loads a scene by one of these names, "menu" when none is given on the command
        /// line.
        /// </summary>
        public static void Register()
        {
            Engine.AddScene("game", Game);
            Engine.AddScene("menu", Menu);
            Engine.AddScene("menu_oculus", MenuOculus);
            Engine.AddScene("test_invincibility", TestInvincibilityScene);
        }

        /// <summary>
        /// With no parent the object is a root, which Host's field picture requires for anything
        /// other than players.
        /// </summary>
        static GameObject Make(string name, Transform parent = null, bool active = true)
        {
            var o = new GameObject(name);
            o.transform.parent = parent;
            o.SetActive(active);
            return o;
        }

        /// <summary>
        /// Position and scale are the world placement that Host's tile test and BombController's
        /// overlap spheres measure against.
        /// </summary>
        static GameObject Box(string name, string tag, Vector3 position, Vector3 scale, bool trigger = false)
        {
            var o = Make(name);
            o.tag = tag;
            o.transform.position = position;
            o.transform.localScale = scale;
            o.AddComponent<BoxCollider>().isTrigger = trigger;
            return o;
        }

        /// <summary>
        /// A silent mono clip at 44100 Hz, so length is seconds times 44100 samples: 0.5 s gives
        /// 22050 samples.
        /// </summary>
        static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

        /// <summary>
        /// The RectTransform is added before the Text, as a UI element needs.
        /// </summary>
        static Text Label(string name, Transform parent, string text = "", bool active = true)
        {
            var o = Make(name, parent, active);
            o.AddComponent<RectTransform>();
            var label = o.AddComponent<Text>();
            label.text = text;
            return label;
        }

        static Button Button(string name, Transform parent, System.Action onClick)
        {
            // The button's label is its own name, so Host prints it both as a text line and as a
            // button line.
            var button = Label(name, parent, name).gameObject.AddComponent<Button>();
            button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>
        /// Panels default to inactive, so a caller has to opt in to a visible one.
        /// </summary>
        static GameObject Panel(string name, Transform parent, bool active = false)
        {
            var o = Make(name, parent, active);
            o.AddComponent<RectTransform>();
            return o;
        }

        static EventSystem EventSystemObject() => Make("EventSystem").AddComponent<EventSystem>();

        /// <summary>
        /// The explosion prefab is registered before the bomb, which points to it through
        /// ExplosionPrefab.
        /// </summary>
        static GameObject BombPrefab()
        {
            var explosion = Make("Explosion");
            explosion.AddComponent<ExplosionController>();
            explosion.AddComponent<NetworkView>();
            Engine.Prefab(explosion);

            // A 0.8 cube at a tile's centre is reached by BombController's 0.4 overlap sphere at
            // that centre; Host's tile test truncates its half scale to 0, so it covers one tile.
            var bomb = Box("Bomb", "Bomb", Vector3.zero, new Vector3(0.8f, 0.8f, 0.8f));
            bomb.layer = 8;
            var controller = bomb.AddComponent<BombController>();
            controller.ExplosionPrefab = explosion;
            bomb.AddComponent<BombPlacementSoundController>().PlacementAudioClip = Clip("bomb_placed", 0.5f);
            bomb.AddComponent<NetworkView>();
            return Engine.Prefab(bomb);
        }

        /// <summary>
        /// Returned unregistered, so a caller can add children before passing it to Engine.Prefab.
        /// </summary>
        static GameObject PlayerPrefab<T>(string name, GameObject bomb) where T : AbstractPlayerController
        {
            var player = Box(name, "Player", new Vector3(0, 0.5f, 0), new Vector3(0.6f, 1, 0.6f));
            player.AddComponent<Rigidbody>();
            player.AddComponent<NetworkView>();
            player.AddComponent<T>().BombPrefab = bomb;
            return player;
        }

        /// <summary>
        /// The HUD objects are wired into GameUIController's fields; the texts meant for later
        /// phases start inactive.
        /// </summary>
        static void Game()
        {
            EventSystemObject();

            var canvas = Make("Canvas");
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<Canvas>();
            var ui = Panel("UI", canvas.transform, true);
            var hud = ui.AddComponent<GameUIController>();
            hud.TimeText = Label("TimeText", ui.transform);
            hud.DeathMessageText = Label("DeathMessage", ui.transform);
            // TextStartGame, ReturnToMenuText and DisconnectedFromServerMessage are built
            // inactive, as are all panels under the HUD.
            hud.TextStartGame = Label("TextStartGame", ui.transform, "Press Submit to start the match", false).gameObject;
            hud.PanelSPCountdown = Panel("PanelSPCountdown", ui.transform);
            Label("GetReady", hud.PanelSPCountdown.transform, "Get ready!");
            hud.SPTextSeconds = Label("SPTextSeconds", hud.PanelSPCountdown.transform);
            hud.PanelWaitForServer = Panel("PanelWaitForServer", ui.transform);
            Label("WaitText", hud.PanelWaitForServer.transform, "Waiting for the host to start the match");
            hud.ScoreBoard = Panel("ScoreBoard", ui.transform);
            Label("Row_Title", hud.ScoreBoard.transform, "Name  Points");
            hud.ReturnToMenuText = Label("ReturnToMenuText", ui.transform, "Press Submit to return to the menu", false).gameObject;
            hud.DisconnectedFromServerMessage = Label("DisconnectedFromServerMessage", ui.transform, "Disconnected from the host", false).gameObject;
            hud.ExitDialog = Panel("ExitDialog", ui.transform);
            Label("ExitQuestion", hud.ExitDialog.transform, "Leave the match? Submit: yes, Exit: no");
            Button("ExitYes", hud.ExitDialog.transform, hud.LeaveGame);
            Button("ExitNo", hud.ExitDialog.transform, hud.CloseExitDialog);
            var manager = ui.AddComponent<UIIngameManager>();
            Button("Test", ui.transform, manager.Test);

            // The score row is built as a root object and registered as a prefab for the
            // scoreboard.
            var row = Panel("ScoreRow", null, true);
            var rowController = row.AddComponent<ScoreRowController>();
            rowController.TextName = Label("TextName", row.transform);
            rowController.TextScore = Label("TextScore", row.transform);
            hud.PrefabScoreRow = Engine.Prefab(row);

            var music = Make("Music");
            music.AddComponent<SoundController>();
            // Three AudioSources, one per silent two-minute track.
            foreach (var track in new[] { "music_1", "music_2", "music_3" })
                music.AddComponent<AudioSource>().clip = Clip(track, 120);
            music.AddComponent<BackgroundMusic>();

            // Arena bounds, also handed to GameSetup, from which Host draws its 21 by 21 picture.
            var min = new Vector3(-10, 0.5f, -10);
            var max = new Vector3(10, 0.5f, 10);
            // West and east borders are 21 deep and cover z -10 to 10, corners included.
            Box("BorderWest", "Wall", new Vector3(min.x, 0.5f, 0), new Vector3(1, 1, max.z - min.z + 1));
            Box("BorderEast", "Wall", new Vector3(max.x, 0.5f, 0), new Vector3(1, 1, max.z - min.z + 1));
            // North and south are 19 wide, covering x -9 to 9 between the side walls, so no corner
            // tile is covered twice.
            Box("BorderSouth", "Wall", new Vector3(0, 0.5f, min.z), new Vector3(max.x - min.x - 1, 1, 1));
            Box("BorderNorth", "Wall", new Vector3(0, 0.5f, max.z), new Vector3(max.x - min.x - 1, 1, 1));

            // The power-up is a trigger so that players pass into it.
            var powerUp = Box("PowerUp", "PowerUp", Vector3.zero, new Vector3(0.6f, 0.6f, 0.6f), true);
            powerUp.AddComponent<PowerUpController>().PickUpAudioClip = Clip("powerup_pickup", 1);
            powerUp.AddComponent<NetworkView>();
            var crate = Box("Crate", "Crate", Vector3.zero, Vector3.one);
            // Each crate carries the power-up prefab, and its "Crate" tag is where BombController
            // stops a blast.
            crate.AddComponent<CrateController>().PowerUp = Engine.Prefab(powerUp);
            crate.AddComponent<NetworkView>();

            var bomb = BombPrefab();
            var player = PlayerPrefab<PlayerController>("Player", bomb);
            // The player gets two camera children at head height, one plain and one with IsOVR
            // set.
            foreach (var ovr in new[] { false, true })
            {
                var camera = Make(ovr ? "OVRCameraRig" : "Camera", player.transform);
                camera.transform.localPosition = new Vector3(0, 1, 0);
                var cameraController = camera.AddComponent<CameraController>();
                cameraController.Player = player;
                cameraController.IsOVR = ovr;
            }
            // The AI shares the player's body and bomb prefab and differs only in its controller
            // and these two settings.
            var ai = PlayerPrefab<AIController>("AI", bomb);
            var aiController = ai.GetComponent<AIController>();
            aiController.BombDropDistance = 1.5f;
            aiController.BombRunDuration = 3;

            var master = Make("GameMaster");
            master.AddComponent<NetworkView>();
            var setup = master.AddComponent<GameSetup>();
            setup.Min = min;
            setup.Max = max;
            // The Wall prefab is a unit cube with the "Wall" tag that stops blasts and draws as
            // "#".
            setup.WallPrefab = Engine.Prefab(Box("Wall", "Wall", Vector3.zero, Vector3.one));
            setup.CratePrefab = Engine.Prefab(crate);
            // An empty object named "SpawnPoint", which Host's picture marks as "s".
            setup.SpawnPointIndicator = Engine.Prefab(Make("SpawnPoint"));
            setup.PlayerPrefab = Engine.Prefab(player);
            setup.AIPrefab = Engine.Prefab(ai);
            // Host.Show looks for its instance as "SpectatorCam(Clone)" to print "watching".
            setup.SpectatorCam = Engine.Prefab(Make("SpectatorCam"));
        }

        /// <summary>The game's own integration test: an invincible test player beside a bomb.</summary>
        static void TestInvincibilityScene()
        {
            // The test player is the built object itself, standing as a root at (0, 0.5, 0).
            var player = PlayerPrefab<TestPlayerController>("TestPlayer", BombPrefab());
            Make("PlayerInitializer").AddComponent<PlayerInitializer>();
            Make("TestInvincibility").AddComponent<TestInvincibility>().player = player;
            // A bomb one tile east of the player; its westward blast reaches the player's tile
            // within BombController's default range of 2.
            Object.Instantiate(player.GetComponent<TestPlayerController>().BombPrefab, new Vector3(1, 0.4f, 0), Quaternion.identity);
        }
    }
}
