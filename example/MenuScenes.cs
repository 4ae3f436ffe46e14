// The menu scenes as the editor would have built them: the panels of UIMenuController with their
// buttons, sliders (with their ranges) and fields, and in menu_oculus a portal into the game.
using BombermanRift.Menu;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static partial class Scenes
    {
        /// <summary>
        /// Ranges are inclusive, and wholeNumbers limits the slider to integer values in that
        /// range.
        /// </summary>
        static Slider Slider(string name, Transform parent, float min, float max, bool wholeNumbers, System.Action<float> onValueChanged)
        {
            var slider = Make(name, parent).AddComponent<Slider>();
            slider.wholeNumbers = wholeNumbers;
            slider.maxValue = max;
            slider.minValue = min;
            // The lambda adapts the Action to the UnityEvent's own delegate type, which it cannot
            // take directly.
            slider.onValueChanged.AddListener(v => onValueChanged(v));
            return slider;
        }

        static InputField Field(string name, Transform parent) => Make(name, parent).AddComponent<InputField>();

        /// <summary>
        /// Only MainPanel starts active; every other panel is built inactive, so Host's "show" and
        /// "click" see just the main menu until a handler activates another panel.
        /// </summary>
        static void Menu()
        {
            // The EventSystem is needed here for firstSelectedGameObject below and for the
            // "selected" line in Host.Show.
            var events = EventSystemObject();
            var cameras = Make("MenuController").AddComponent<MenuController>();
            // Plain empty objects are assigned to both camera fields, enough for MenuController to
            // have something to switch between.
            cameras.NormalCamera = Make("NormalCamera");
            cameras.RiftCamera = Make("RiftCamera");

            var canvas = Make("Menu");
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<Canvas>();
            var menu = canvas.AddComponent<UIMenuController>();
            // The canvas serves as UIMenuController's host and as its Menu field.
            menu.Menu = canvas;
            var c = canvas.transform;

            menu.MainPanel = Panel("MainPanel", c, true);
            var main = menu.MainPanel.transform;
            // Singleplayer is both the controller's focus for the main panel and the EventSystem's
            // first selection.
            menu.FocusMain = events.firstSelectedGameObject = Button("Singleplayer", main, menu.ShowSingleplayer).gameObject;
            Button("Multiplayer", main, menu.ShowMultiplayer);
            Button("Options", main, menu.ShowOptions);
            Button("About", main, menu.ShowAbout);
            Button("Exit", main, menu.Exit);

            menu.SingleplayerPanel = Panel("SingleplayerPanel", c);
            var single = menu.SingleplayerPanel.transform;
            // Enemies 1 to 3, time 0 to 10 and lives 1 to 9, each paired with a label for its
            // value.
            menu.EnemySlider = Slider("EnemySlider", single, 1, 3, true, menu.SetSlots);
            menu.EnemyIndicator = Label("EnemyIndicator", single);
            menu.TimeSlider = Slider("TimeSlider", single, 0, 10, true, menu.SetTime);
            menu.TimeIndicator = Label("TimeIndicator", single);
            menu.LivesSlider = Slider("LivesSlider", single, 1, 9, true, menu.SetLives);
            menu.LivesSPIndicator = Label("LivesSPIndicator", single);
            menu.FocusSingleplayer = Button("Start", single, menu.StartSinglePlayer).gameObject;
            Button("Back", single, menu.ShowMain);

            menu.MultiplayerPanel = Panel("MultiplayerPanel", c);
            var multi = menu.MultiplayerPanel.transform;
            menu.FocusMultiplayer = Button("Refresh", multi, menu.RefreshServers).gameObject;
            Button("CreateMatch", multi, menu.CreateMatch);
            Button("Back", multi, menu.ShowMain);
            // MatchPanel is active itself but sits under the inactive MultiplayerPanel, so its
            // contents show only once that panel is active.
            menu.MatchPanel = Panel("MatchPanel", multi, true);
            for (int i = 1; i <= 4; i++)
            {
                // The four join buttons start inactive with a listener that does nothing, so
                // "click Join1" finds nothing until a handler activates them.
                var join = Button("Join" + i, menu.MatchPanel.transform, () => { });
                join.gameObject.SetActive(false);
                join.gameObject.AddComponent<JoinButtonController>().Self = join;
            }

            menu.MultiplayerCreateMatchPanel = Panel("MultiplayerCreateMatchPanel", c);
            var create = menu.MultiplayerCreateMatchPanel.transform;
            // Multiplayer slots run from 2 to 4.
            menu.SlotSlider = Slider("SlotSlider", create, 2, 4, true, menu.SetMPSlots);
            menu.SlotIndicator = Label("SlotIndicator", create);
            menu.TimeMPSlider = Slider("TimeMPSlider", create, 0, 10, true, menu.SetTimeMP);
            menu.TimeMPIndicator = Label("TimeMPIndicator", create);
            menu.LivesMPSlider = Slider("LivesMPSlider", create, 1, 9, true, menu.SetLivesMP);
            menu.LivesMPIndicator = Label("LivesMPIndicator", create);
            menu.InputMatchName = Field("InputMatchName", create);
            menu.FocusMultiplayerCreate = Button("Host", create, menu.StartMultiPlayer).gameObject;
            Button("Back", create, menu.ShowMultiplayer);

            menu.OptionPanel = Panel("OptionPanel", c);
            var options = menu.OptionPanel.transform;
            menu.InputName = Field("InputName", options);
            menu.InputIP = Field("InputIP", options);
            // Whole numbers 0 to 7 give eight colour choices; ColorIndicator's colour appears in
            // "show" as an image line.
            menu.ColorSlider = Slider("ColorSlider", options, 0, 7, true, menu.SetColor);
            menu.ColorIndicator = Make("ColorIndicator", options).AddComponent<RawImage>();
            // Volume and sensitivity are continuous, so "set VolumeSlider 0.35" keeps the
            // fraction.
            menu.VolumeSlider = Slider("VolumeSlider", options, 0, 1, false, menu.SetVolume);
            menu.VolumeIndicator = Label("VolumeIndicator", options);
            menu.SensitivitySlider = Slider("SensitivitySlider", options, 0.1f, 3, false, menu.SetSensitivity);
            menu.SensitivityIndicator = Label("SensitivityIndicator", options);
            // The options panel focuses a field rather than a button.
            menu.FocusOption = menu.InputName.gameObject;
            Button("Save", options, menu.ShowMainAndSaveOptions);
            // Several panels have a button named Back; "click Back" reaches the first active one,
            // so it needs exactly one of these panels to be active.
            Button("Back", options, menu.ShowMain);

            menu.AboutPanel = Panel("AboutPanel", c);
            Label("AboutText", menu.AboutPanel.transform, "A bomb arena for a screen or a headset, against the AI or other people.");
            menu.FocusAbout = Button("Back", menu.AboutPanel.transform, menu.ShowMain).gameObject;
        }

        /// <summary>The menu, and a portal that takes the body tagged Player into a match.</summary>
        static void MenuOculus()
        {
            Menu();
            // A trigger box 2 by 2 by 1, centred 5 units ahead of the body.
            Box("Portal", "Untagged", new Vector3(0, 1, 5), new Vector3(2, 2, 1), true).AddComponent<SpecialMenuController>();
            // The body has a rigidbody, so "move PlayerBody 0 1 5" goes through MovePosition and
            // places it inside the portal's box.
            Box("PlayerBody", "Player", new Vector3(0, 1, 0), new Vector3(0.5f, 1.8f, 0.5f)).AddComponent<Rigidbody>();
        }
    }
}
