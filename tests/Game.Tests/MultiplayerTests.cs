/*
 * Runs the master server and several games as separate processes through Peer, scripting each game
 * and reading the screens it prints. xUnit builds a new instance per test, so each test gets its
 * own master; the constructor waits until that master prints that it is listening. Host returns
 * only once its start prompt shows, and Joiner returns after clicking a join button that has
 * appeared in the refreshed list. The checks compare fields, spawn points, timers and scores as
 * two peers print them.
 */
using System;
using System.Linq;
using Xunit;

namespace Game.Tests
{
    /// <summary>The master server and two or three games over loopback, each test stopping what it started.</summary>
    public class MultiplayerTests : IDisposable
    {
        readonly Peer master = Peer.MasterServer();

        public MultiplayerTests() => master.Printed("listening");

        public void Dispose() => master.Dispose();

        static Peer Host(string name, string match, int lives = 3, int slots = 4)
        {
            var host = Peer.Game(name);
            // The time slider is always set to 2, which the joiner later sees as a clock of 02:00.
            host.Send("click CreateMatch", "set SlotSlider " + slots, "set TimeMPSlider 2", "set LivesMPSlider " + lives, "set InputMatchName " + match, "click Host");
            host.Until("Press Submit to start the match");
            return host;
        }

        static Peer Joiner(string name, string button = "Join1")
        {
            var joiner = Peer.Game(name);
            joiner.Send("click Refresh");
            // Join1 is the first listed match; waiting for it ensures the button is on screen
            // before the click.
            joiner.Until("button " + button);
            joiner.Send("click " + button);
            return joiner;
        }

        [Fact]
        public void HostListensAndRegistersItsMatch()
        {
            using var host = Host("Ann", "Arena");
            master.Printed("registered 'Arena' (BombermanRift) at 127.0.0.1:25000");
            using var client = new System.Net.Sockets.TcpClient("127.0.0.1", 25000);
        }

        [Fact]
        public void RefreshListsEveryHostOnAButtonOfItsOwn()
        {
            using var first = Host("Ann", "Arena");
            using var second = Host("Cid", "");
            using var finder = Peer.Game("Bob");
            finder.Send("click Refresh");
            var screen = finder.Until("text Join2");
            Assert.Contains("text Join1: Arena", screen);
            // A match hosted with an empty name is listed as BombermanRift, and two hosts give
            // exactly two join buttons.
            Assert.Contains("text Join2: BombermanRift", screen);
            Assert.DoesNotContain("Join3", screen);
        }

        [Fact]
        public void JoinerGetsTheHostsFieldASpawnPointAndItsOptions()
        {
            using var host = Host("Ann", "Arena");
            using var joiner = Joiner("Bob");
            var joined = joiner.Until("Bob (Player");
            Assert.Contains("Waiting for the host to start the match", joined);
            Assert.Contains("text TimeText: <color=white>02:00</color>", joined);
            var hosting = host.Until("Bob (Player");
            // Digits 1 to 9 on the field lines become p. The two fields must then agree on where
            // such marks stand, but not on which digit each one is.
            string Places(string s) => System.Text.RegularExpressions.Regex.Replace(Peer.Field(s), "[1-9]", "p");
            Assert.Equal(Places(hosting), Places(joined));
            // Takes the text between " at " and " points" on the joiner's line for Bob. The host
            // must have printed that same text as Bob's spawn point.
            Assert.Contains("Spawn point: " + joined.Split('\n').First(l => l.Contains("Bob (Player")).Split(" at ")[1].Split(" points")[0], host.Output);
        }

        [Fact]
        public void LateJoinerWatches()
        {
            using var host = Host("Ann", "Arena");
            host.Send("press Submit");
            host.Until(") Alive");
            using var joiner = Joiner("Bob");
            // Bob joins after the host pressed Submit. He only watches, is not listed as a player,
            // and his clock runs without the waiting notice.
            var screen = joiner.Until("watching");
            Assert.DoesNotContain("Bob (Player", screen);
            Assert.Contains("Ann (Player", screen);
            Assert.DoesNotContain("Waiting for the host", joiner.Until("TimeText: <color=white>01:5"));
        }

        [Fact]
        public void HostStartsTheMatchForEveryoneWithinItsSlots()
        {
            using var host = Host("Ann", "Arena", slots: 2);
            using var joiner = Joiner("Bob");
            joiner.Until("Waiting for the host");
            host.Until("Bob (Player");
            // With both slots taken by Ann and Bob, Cid only watches, and after the start exactly
            // two players are alive.
            using var beyondSlots = Joiner("Cid");
            beyondSlots.Until("watching");
            host.Send("press Submit");
            var screen = joiner.Until(") Alive");
            Assert.DoesNotContain("Waiting for the host", screen);
            Assert.Equal(2, screen.Split('\n').Count(l => l.Contains(") Alive at")));
        }

        [Fact]
        public void MovesBombsDeathsAndTheScoreboardReachEveryPeer()
        {
            using var host = Host("Ann", "Arena", lives: 1);
            using var joiner = Joiner("Bob");
            host.Until("Bob (Player");
            host.Send("press Submit");
            var before = joiner.Until(") Alive");
            string Position(string screen) => screen.Split('\n').First(l => l.Contains("Bob (Player")).Split(" at ")[1];
            // Bob moves for 0.5 s, stops, then fires. Until with "o" accepts nearly any screen, so
            // it returns one printed after these commands.
            joiner.Send("hold Vertical 1", "wait 0.5", "hold Vertical 0", "wait 0.3", "press Fire1", "wait 0.5");
            var moved = joiner.Until("o");
            Assert.NotEqual(Position(before), Position(moved));
            Assert.Contains(Position(moved), host.Until(Position(moved)));
            // The host must report Bob's suicide. Both peers must then reach a screen naming Ann
            // in TextName, where their score lines and crate layouts must agree.
            host.Until("Bob</color> committed suicide");
            var hostEnd = host.Until("TextName: Ann");
            var joinerEnd = joiner.Until("TextName: Ann");
            Assert.Contains("Bob</color> committed suicide", joinerEnd);
            string Scores(string s) => string.Join("\n", s.Split('\n').Where(l => l.StartsWith("text Text")));
            Assert.Equal(Scores(hostEnd), Scores(joinerEnd));
            // Keeps only #, % and line breaks, so the comparison covers those cells and ignores
            // every other mark.
            string Crates(string s) => System.Text.RegularExpressions.Regex.Replace(Peer.Field(s), "[^#%\n]", ".");
            Assert.Equal(Crates(hostEnd), Crates(joinerEnd));
        }

        [Fact]
        public void LeavingTakesThePlayerAwayAndTheHostsLeavingEndsTheMatch()
        {
            using var host = Host("Ann", "Arena");
            using var leaves = Joiner("Bob");
            host.Until("Bob (Player");
            using var stays = Joiner("Cid");
            string Spawn(string screen, string name) => screen.Split('\n').First(l => l.Contains(name + " (Player")).Split(" at ")[1];
            // Records Bob's spawn as Cid sees it; the same spot is later expected for Dan, who
            // joins after Bob leaves.
            var slot = Spawn(stays.Until("Bob (Player"), "Bob");
            // Exit then Submit leaves the match for menu_oculus. Bob must later rejoin with no
            // exception in his output, and the host leaving the same way sends Cid back to
            // menu_oculus.
            leaves.Send("press Exit", "wait 0.1", "press Submit");
            leaves.Until("scene menu_oculus");
            Assert.DoesNotContain("Bob (Player", host.Until("Cid (Player"));
            Assert.DoesNotContain("Bob (Player", stays.Until("Ann (Player"));
            using var next = Joiner("Dan");
            Assert.Equal(slot, Spawn(host.Until("Dan (Player"), "Dan"));
            leaves.Send("click Multiplayer", "click Refresh");
            leaves.Until("button Join1");
            leaves.Send("click Join1");
            leaves.Until("Bob (Player");
            Assert.DoesNotContain("Exception", leaves.Output);
            host.Send("press Exit", "wait 0.1", "press Submit");
            stays.Until("scene menu_oculus");
        }
    }
}
