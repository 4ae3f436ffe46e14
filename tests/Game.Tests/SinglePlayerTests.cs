/*
 * Drives single-player matches end to end through the statically imported Play harness and checks
 * scene state, player state and the logged text. Fresh or Match sets up each test, and Start loads
 * a scene by name. Do then advances simulated time and input with commands: "wait" takes seconds,
 * "hold" sets an axis value until it is reset, "press" triggers a button and "click" triggers a
 * named control. Output collects log text, including "[sound] <clip>" lines for each played sound.
 * Private reads non-public fields, such as AI targets, paths, camera shake and spawn locations.
 */
using System;
using System.IO;
using System.Linq;
using BombermanRift;
using BombermanRift.AI;
using BombermanRift.Camera;
using BombermanRift.Player;
using BombermanRift.Util;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Play;

namespace Game.Tests
{
    public class SinglePlayerTests
    {
        /// <summary>
        /// Uses strict inequalities and only x and z, so anything lying exactly on a border
        /// coordinate counts as outside, whatever its height.
        /// </summary>
        static bool Inside(Vector3 p, GameSetup s) => p.x > s.Min.x && p.x < s.Max.x && p.z > s.Min.z && p.z < s.Max.z;

        [Fact]
        public void ArenaIsBuiltInsideTheBorderWithPlayersOnTheSpawnPoints()
        {
            Fresh(7);
            Start("game");
            var setup = Setup;
            // Spawn points and walls are found by their instantiated clone names rather than by
            // tag.
            var spawns = Engine.Objects.Where(o => o.name == "SpawnPoint(Clone)").Select(o => o.transform.position).ToList();
            var crates = GameObject.FindGameObjectsWithTag("Crate").Select(o => o.transform.position).ToList();
            Assert.Equal(4, spawns.Count);
            Assert.NotEmpty(crates);
            Assert.All(crates.Concat(Engine.Objects.Where(o => o.name == "Wall(Clone)").Select(o => o.transform.position)),
                p => Assert.True(Inside(p, setup), p + " is on or past the border"));
            // Rejects a crate within one tile of a spawn on both axes, which keeps the 3x3 block
            // around each spawn free; a crate at (s.x+1, s.z-1) fails the test, while one at
            // (s.x+2, s.z) is allowed.
            Assert.DoesNotContain(crates, c => spawns.Any(s => Mathf.Abs(c.x - s.x) <= 1 && Mathf.Abs(c.z - s.z) <= 1));
            // The order matters here: the human takes the first spawn, and the AIs take the rest
            // in the order All returns them.
            Assert.Equal(spawns[0], Human.transform.position);
            Assert.Equal(spawns.Skip(1), All<AIController>().Select(a => a.transform.position));
        }

        [Fact]
        public void CountdownStartsTheMatchAndTheClockRunsDown()
        {
            Fresh();
            Options.Match.GameDuration = 75;
            Start("game");
            var seconds = Named("SPTextSeconds").GetComponent<Text>();
            Assert.Equal("3", seconds.text);
            // The countdown starts at "3" and shows "2" by 1.5 seconds in, and every player stays
            // Idle until it finishes.
            Do("wait 1.5");
            Assert.Equal("2", seconds.text);
            Assert.All(All<AbstractPlayerController>(), p => Assert.Equal(PlayerState.Idle, p.State));
            // Polls in 0.02 s steps until the countdown text object is gone, so the test does not
            // depend on the exact countdown length.
            while (Named("SPTextSeconds") != null)
                Do("wait 0.02");
            Assert.All(All<AbstractPlayerController>(), p => Assert.Equal(PlayerState.Alive, p.State));
            // A duration of 75 seconds is shown as minutes and seconds, 01:15. After 63.5 more
            // seconds the clock shows 00:11 in white, and one second later 00:10 in red.
            Assert.Equal("<color=white>01:15</color>", Named("TimeText").GetComponent<Text>().text);
            Do("wait 63.5");
            Assert.Equal("<color=white>00:11</color>", Named("TimeText").GetComponent<Text>().text);
            Do("wait 1");
            Assert.Equal("<color=red>00:10</color>", Named("TimeText").GetComponent<Text>().text);
        }

        [Fact]
        public void AiPlayersHaveNamesAndColoursOfTheirOwnAndBombTheirWay()
        {
            Match(4, seed: 3);
            // The AI names must come from the Names.txt copied next to the test binaries.
            var names = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Resources", "Names.txt"));
            var ais = All<AIController>();
            Assert.Equal(3, ais.Length);
            Assert.All(ais, a => Assert.Contains(a.Info.Name, names));
            // Four players means four distinct colour indices, with no colour shared.
            Assert.Equal(4, All<AbstractPlayerController>().Select(p => p.Info.ColorIndex).Distinct().Count());
            var crates = GameObject.FindGameObjectsWithTag("Crate").Length;
            Do("wait 20");
            Assert.Contains("[sound] bomb_placed", Output.ToString());
            Assert.True(GameObject.FindGameObjectsWithTag("Crate").Length < crates);
            // Only AIs still alive are checked, and each of them must have built a path.
            Assert.All(ais.Where(a => a.State == PlayerState.Alive), a => Assert.NotNull(Private<System.Collections.Generic.LinkedList<Field>>(a, "currentPath")));
        }

        [Fact]
        public void AiTurnsToALiveEnemyOnceItsNearerTargetIsOut()
        {
            var human = Match(3, lives: 1, seed: 2);
            Do("wait 0.3");
            // After 0.3 s, at least one AI has picked the human as its target.
            var hunter = All<AIController>().First(a => Private<GameObject>(a, "target") == human.gameObject);
            var other = All<AIController>().Single(a => a != hunter);
            // The kill is credited to the other AI. Because the human has one life, it becomes
            // Dead, which leaves the other AI as the only live enemy for the hunter to switch to.
            human.SendMessage("HitByExplosion", new BombProperties(other.Info));
            Do("wait 0.3");
            Assert.Equal(PlayerState.Dead, human.State);
            Assert.Equal(other.gameObject, Private<GameObject>(hunter, "target"));
        }

        [Fact]
        public void HumanWalksTurnsIsStoppedByWallsAndDropsBombs()
        {
            var human = Match(1);
            ClearField();
            human.transform.position = new Vector3(0, 0.5f, 0);
            human.transform.rotation = Quaternion.identity;
            Do("hold Vertical 1", "wait 1", "hold Vertical 0");
            // One second of full Vertical input moves about three units, and one second of Mouse X
            // turns the player 90 degrees.
            Assert.Equal(3, human.transform.position.z, 1);
            Do("hold Mouse X 1", "wait 1", "hold Mouse X 0");
            Assert.Equal(90, human.transform.rotation.eulerAngles.y, 0);
            // The wall at (2, 3) blocks the path along +x, so the player stops at x about 1.2.
            Put(Setup.WallPrefab, 2, 0.5f, 3);
            Do("hold Vertical 1", "wait 1", "hold Vertical 0");
            Assert.Equal(1.2f, human.transform.position.x, 2);
            Do("press Fire1", "wait 0.02");
            var bomb = GameObject.FindGameObjectsWithTag("Bomb").Single();
            // The bomb snaps to the tile under the player: x 1.2 becomes 1, and the height is 0.4.
            Assert.Equal(new Vector3(1, 0.4f, 3), bomb.transform.position);
            Assert.Equal(human.Info, bomb.GetComponent<BombController>().Properties.Owner);
        }

        [Fact]
        public void BombsExplodeOverTheirRangeStoppedByWallsAndCrates()
        {
            var human = Match(1);
            ClearField();
            // Moves the human well away from the blasts below.
            human.transform.position = new Vector3(-8, 0.5f, -8);
            Put(Setup.WallPrefab, 5, 0.5f, 3);
            var near = Put(Setup.CratePrefab, 3, 0.5f, 4);
            near.GetComponent<CrateController>().PowerUpSpawnChance = 1;
            var far = Put(Setup.CratePrefab, 3, 0.5f, 5);
            // The first bomb is dropped at time 0 and the second at 2 s. Both are gone by 3.02 s,
            // so the second bomb was set off by the first blast reaching (1, 3), not by its own
            // fuse.
            human.DropBomb(new Vector3(3, 0.4f, 3));
            Do("wait 2");
            human.DropBomb(new Vector3(1, 0.4f, 3));
            Do("wait 1.02");
            Assert.Empty(GameObject.FindGameObjectsWithTag("Bomb"));
            Assert.True(near == null);
            Assert.False(far == null);
            var tiles = All<ExplosionController>().Select(e => ((int)e.transform.position.x, (int)e.transform.position.z)).ToList();
            // The blast range is two tiles in each direction. From (3, 3), the blast stops at the
            // crate on (3, 4), which is destroyed, so the crate on (3, 5) survives. It also stops
            // before the wall at (5, 3). Tiles shared by both blasts are removed with Distinct.
            Assert.Equal(new[] { (-1, 3), (0, 3), (1, 1), (1, 2), (1, 3), (1, 4), (1, 5), (2, 3), (3, 1), (3, 2), (3, 3), (3, 4), (4, 3) },
                tiles.Distinct().OrderBy(t => t));
            // With a spawn chance of 1, the destroyed crate leaves a power-up on its own tile.
            Assert.Equal(new Vector3(3, 0.5f, 4), All<PowerUpController>().Single().transform.position);
            Do("wait 0.6");
            Assert.Empty(All<ExplosionController>());
            // Split returns one more piece than the number of matches, so two bomb_placed sounds
            // give three pieces.
            Assert.Equal(2, Output.ToString().Split("[sound] bomb_placed").Length - 1);
        }

        [Fact]
        public void PowerUpMakesThePlayerInvincible()
        {
            var human = Match(1);
            ClearField();
            human.transform.position = new Vector3(0, 0.5f, 0);
            human.transform.rotation = Quaternion.identity;
            var crate = Put(Setup.CratePrefab, 0, 0.5f, 2);
            crate.GetComponent<CrateController>().PowerUpSpawnChance = 1;
            crate.SendMessage("HitByExplosion", new BombProperties(human.Info));
            // The first wait lets the crate give way to its power-up. About 0.7 s of walking at
            // roughly three units per second then carries the player onto z = 2.
            Do("wait 0.02", "hold Vertical 1", "wait 0.7", "hold Vertical 0");
            Assert.Empty(All<PowerUpController>());
            Assert.Contains("[sound] powerup_pickup", Output.ToString());
            Assert.Equal(new Vector3(0, 0.5f, 2), All<AudioSource>().Single(a => a.clip.name == "powerup_pickup").transform.position);
            // After the bomb's fuse runs out, the invincible player stays alive and no death
            // message appears.
            human.DropBomb(new Vector3(0, 0.4f, 2));
            Do("wait 3.1");
            Assert.Equal(PlayerState.Alive, human.State);
            Assert.Equal("", Named("DeathMessage").GetComponent<Text>().text);
        }

        [Fact]
        public void DeathsCostLivesScoreTheKillerRespawnAndEndTheMatch()
        {
            var human = Match(2, lives: 2);
            var ai = All<AIController>().Single();
            // Setting Speed to 0 keeps the AI from walking into its own blasts.
            ai.Speed = 0;
            ClearField();
            human.transform.position = new Vector3(human.transform.position.x, 0.5f, human.transform.position.z);
            // Both bombs are within the two-tile range of the human, one and two tiles to its
            // left.
            ai.DropBomb(human.transform.position + Vector3.left);
            ai.DropBomb(human.transform.position + 2 * Vector3.left);
            Do("wait 3.1");
            Assert.Equal($"<color=#{Hex(human.Info)}>Player</color> was killed by <color=#{Hex(ai.Info)}>{ai.Info.Name}</color>",
                Named("DeathMessage").GetComponent<Text>().text);
            Assert.Equal(1, Options.Match.Points[ai.Info]);
            Assert.Equal(PlayerState.Alive, human.State);
            // After losing one of its two lives, the human respawns on one of the recorded spawn
            // points, and its camera is shaking.
            Assert.Contains(human.transform.position, Private<System.Collections.Generic.List<Vector3>>(Setup, "spawnPointLocations"));
            Assert.Equal(1.4f, Private<float>(human.GetComponentInChildren<CameraController>(), "shake"), 1);

            // Losing the last life to its own bomb ends the match, and the camera is moved to (0,
            // 10, 0). Unity's Vector3 == compares with a small tolerance.
            human.DropBomb(human.transform.position);
            Do("wait 3.1");
            Assert.EndsWith("committed suicide", Named("DeathMessage").GetComponent<Text>().text);
            Assert.Equal(PlayerState.Dead, human.State);
            Assert.True(new Vector3(0, 10, 0) == human.GetComponentInChildren<CameraController>().transform.position);
            Assert.Equal(ai.Info.Name, Options.Match.MatchWinner);
            // The scoreboard lists the winner first, coloured in its FancyColors entry.
            Assert.Equal(new[] { ai.Info.Name, "Player" }, All<Text>().Where(t => t.name == "TextName").Select(t => t.text));
            Assert.Equal(Options.Local.FancyColors[ai.Info.ColorIndex], All<Text>().First(t => t.name == "TextName").color);
        }

        /// <summary>
        /// Builds the lowercase rrggbb hex plus an "ff" alpha that the death message uses. Each
        /// channel is truncated after scaling by 255, so 0.5 gives 127, which is "7f".
        /// </summary>
        static string Hex(PlayerInfo info)
        {
            var c = Options.Local.FancyColors[info.ColorIndex];
            return string.Format("{0:x2}{1:x2}{2:x2}ff", (int)(255 * c.r), (int)(255 * c.g), (int)(255 * c.b));
        }

        [Fact]
        public void TimeLimitEndsTheMatchAndSubmitOrTheExitDialogLeaves()
        {
            Fresh();
            Options.Match.GameDuration = 5;
            Start("game");
            // 8.3 seconds covers the countdown plus the five-second limit. When time runs out,
            // gameStartedAt is reset to -1 and the scoreboard lists all four players.
            Do("wait 8.3");
            Assert.Equal("Time's up!", Named("TimeText").GetComponent<Text>().text);
            Assert.Equal(-1, Private<float>(Setup, "gameStartedAt"));
            Assert.NotNull(Named("ScoreBoard"));
            Assert.Equal(4, All<Text>().Count(t => t.name == "TextName"));
            // The first Exit opens the dialog and the second closes it. Submit with no dialog open
            // still returns to the menu level.
            Do("press Exit", "wait 0.02");
            Assert.NotNull(Named("ExitDialog"));
            Do("press Exit", "wait 0.02");
            Assert.Null(Named("ExitDialog"));
            Do("press Submit", "wait 0.04");
            Assert.Equal("menu_oculus", Engine.LoadedLevel);

            Start("game");
            // Submit while the exit dialog is open also leaves to the menu.
            Do("press Exit", "wait 0.02", "press Submit", "wait 0.04");
            Assert.Equal("menu_oculus", Engine.LoadedLevel);
        }

        [Fact]
        public void MusicPlaysOneTrackAndTheTestButtonLogs()
        {
            Fresh();
            Start("game");
            Do("click Test");
            // Exactly one music clip is logged, and the Test button writes "TEST YO".
            Assert.Single(Output.ToString().Split('\n'), l => l.StartsWith("[sound] music_"));
            Assert.Contains("TEST YO", Output.ToString());
        }

        [Fact]
        public void IntegrationTestSceneKeepsTheInvinciblePlayerAlive()
        {
            Fresh();
            Start("test_invincibility");
            // In this scene, after 3.5 s no bombs remain and the single player is still alive.
            Do("wait 3.5");
            Assert.Empty(GameObject.FindGameObjectsWithTag("Bomb"));
            Assert.Equal(PlayerState.Alive, All<AbstractPlayerController>().Single().State);
        }
    }
}
