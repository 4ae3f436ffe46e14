/*
 * Drives the menu scene through Play's commands and checks where focus lands as panels open and
 * close. It also checks that option changes reach their indicators, the audio volume and the saved
 * preferences, and that single-player and create-match settings carry into the match. Each test
 * starts with Fresh, so a new temporary home folder and new Options keep one test's saved
 * preferences from reaching another. Reload inside a test keeps the folder, imitating a restart.
 */
using System.Linq;
using BombermanRift.Player;
using BombermanRift.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Play;

namespace Game.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Throws a NullReferenceException when nothing is selected.
        /// </summary>
        static string Selected => EventSystem.current.currentSelectedGameObject.name;

        static string TextOf(string name) => Named(name).GetComponent<Text>().text;

        [Fact]
        public void PanelsLeadOnAndBackAsTheirFocusFollows()
        {
            Fresh();
            Start("menu");
            Assert.Equal("Singleplayer", Selected);
            // NormalCamera is looked up with Inactive, which searches every object by name whether
            // or not it is active.
            Assert.True(Named("RiftCamera").activeSelf && !Inactive("NormalCamera").activeSelf);
            Assert.Equal(RenderMode.WorldSpace, Named("Menu").GetComponent<Canvas>().renderMode);
            Do("click Singleplayer");
            Assert.Equal("Start", Selected);
            Do("click Back");
            Assert.Equal("Singleplayer", Selected);
            Do("click Multiplayer", "click CreateMatch");
            Assert.Equal("Host", Selected);
            // Each Cancel steps back one panel: first from the create-match panel to the list with
            // Refresh, then to the main panel. A short wait comes before each check.
            Do("press Cancel", "wait 0.02");
            Assert.NotNull(Named("Refresh"));
            Assert.Null(Named("Host"));
            Do("press Cancel", "wait 0.02");
            Assert.NotNull(Named("MainPanel"));
            // Cancelling the options panel still keeps the typed name in Options.Local.Name.
            Do("click Options", "set InputName Cancelled", "press Cancel", "wait 0.02");
            Assert.Equal("Singleplayer", Selected);
            Assert.Equal("Cancelled", Options.Local.Name);
            Do("click About");
            Assert.Equal("Back", Selected);
            Assert.NotNull(Named("AboutText"));
        }

        [Fact]
        public void OptionsAreSavedAndShownAgainAfterARestart()
        {
            Fresh();
            Start("menu");
            Do("click Options");
            Assert.Equal("Default", Named("InputIP").GetComponent<InputField>().value);
            // Worked values: color slider 5 tints the indicator with FancyColors[5], volume 0.25
            // reads 25% and sets AudioListener.volume, and sensitivity 1.5 reads 1.50 with two
            // decimals.
            Do("set InputName Zoe", "set InputIP 127.0.0.1", "set ColorSlider 5", "set VolumeSlider 0.25", "set SensitivitySlider 1.5");
            Assert.Equal(Options.Local.FancyColors[5], Named("ColorIndicator").GetComponent<RawImage>().color);
            Assert.Equal("25%", TextOf("VolumeIndicator"));
            Assert.Equal(0.25f, AudioListener.volume);
            Assert.Equal("1.50", TextOf("SensitivityIndicator"));
            Do("click Save");

            // Reload keeps the HOME that Fresh set, so the preferences saved above are read back
            // as after a restart.
            Reload();
            Start("menu");
            Do("click Options");
            Assert.Equal("Zoe", Named("InputName").GetComponent<InputField>().value);
            Assert.Equal("127.0.0.1", Named("InputIP").GetComponent<InputField>().value);
            Assert.Equal((5f, "25%", "1.50"), (Named("ColorSlider").GetComponent<Slider>().value, TextOf("VolumeIndicator"), TextOf("SensitivityIndicator")));
            // Typing Default and saving leaves MasterServerIp null.
            Do("set InputIP Default", "click Save");
            Assert.Null(Options.Local.MasterServerIp);

            Do("click Singleplayer", "click Start", "wait 0.04");
            var human = All<PlayerController>().Single();
            Do("wait 0.02");
            Assert.Equal(("Zoe", 5), (human.Info.Name, human.Info.ColorIndex));
        }

        [Fact]
        public void SinglePlayerSettingsShapeTheMatch()
        {
            Fresh();
            Start("menu");
            Do("click Singleplayer");
            Assert.Equal("∞", TextOf("TimeIndicator"));
            // Two enemies plus the human give the three players checked after the start. Time
            // slider 2 reads 2min, and after the 3.3 s wait the clock shows 01:59.
            Do("set EnemySlider 2", "set TimeSlider 2", "set LivesSlider 5");
            Assert.Equal(("2", "2min", "5"), (TextOf("EnemyIndicator"), TextOf("TimeIndicator"), TextOf("LivesSPIndicator")));
            Do("click Start", "wait 3.3");
            Assert.Equal("game", Engine.LoadedLevel);
            var players = All<AbstractPlayerController>();
            Assert.Equal(3, players.Length);
            Assert.All(players, p => Assert.Equal(5, Private<int>(p, "lives")));
            Assert.Equal("<color=white>01:59</color>", TextOf("TimeText"));
        }

        [Fact]
        public void ExitEndsTheProgram()
        {
            Fresh();
            Start("menu");
            Do("click Exit");
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void PortalInTheHeadsetMenuStartsAMatch()
        {
            Fresh();
            Start("menu_oculus");
            Do("move PlayerBody 0 1 2", "wait 0.04");
            Assert.Equal("menu_oculus", Engine.LoadedLevel);
            Do("move PlayerBody 0 1 5", "wait 0.04");
            Assert.Equal("game", Engine.LoadedLevel);
        }

        [Fact]
        public void CreateMatchPanelSetsTheMatchOptions()
        {
            Fresh();
            Start("menu");
            Do("click Multiplayer", "click CreateMatch", "set SlotSlider 3", "set TimeMPSlider 4", "set LivesMPSlider 2");
            // Time slider 4 reads 4min and gives GameDuration 240, so the duration is kept in
            // seconds.
            Assert.Equal(("3", "4min", "2"), (TextOf("SlotIndicator"), TextOf("TimeMPIndicator"), TextOf("LivesMPIndicator")));
            Assert.Equal((3, 240, 2), (Options.Match.PlayerSlots, Options.Match.GameDuration, Options.Match.Lives));
        }
    }
}
