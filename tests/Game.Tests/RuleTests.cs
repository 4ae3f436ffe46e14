/*
 * Checks rules and helpers apart from the menus: XML round trips of match options, points and
 * player info, and refusal of a name twice in points. It also covers value semantics of Field,
 * ordering in the priority queue, refusal of a field too small for its wall seeds, and the AI's
 * path round a wall. The last two tests register scenes of their own with Engine.AddScene before
 * Fresh, and the AI test reaches private members through Play's reflection helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BombermanRift;
using BombermanRift.AI;
using BombermanRift.Util;
using UnityEngine;
using Xunit;
using static Game.Tests.Play;

namespace Game.Tests
{
    public class RuleTests
    {
        [Fact]
        public void MatchOptionsPointsAndPlayerInfoSurviveTheirXml()
        {
            Fresh();
            var match = Options.Match;
            match.PlayerSlots = 3;
            match.GameDuration = 120;
            match.Lives = 5;
            match.MatchName = "Friday <night>";
            match.MatchWinner = "Ann";
            // The angle brackets in MatchName must survive the XML round trip.
            var copy = Options.MatchOptions.Deserialize(match.Serialize());
            Assert.Equal((3, 120, 5, "Friday <night>", "Ann", true), (copy.PlayerSlots, copy.GameDuration, copy.Lives, copy.MatchName, copy.MatchWinner, copy.SinglePlayer));
            Assert.Empty(copy.Points);

            var ann = new PlayerInfo("Ann", 2, PlayerType.AI);
            match.Points[ann] = 4;
            match.Points[new PlayerInfo("Bob", 5, PlayerType.Player)] = 1;
            var points = Options.MatchOptions.DeserializePoints(match.SerializePoints());
            // Both sides are sorted by name because the two dictionaries need not list their
            // entries in the same order.
            Assert.Equal(match.Points.OrderBy(p => p.Key.Name), points.OrderBy(p => p.Key.Name));
            Assert.Equal(2, points.Keys.Single(k => k.Name == "Ann").ColorIndex);

            var info = PlayerInfo.Deserialize(ann.Serialize());
            Assert.Equal((ann.Name, ann.ColorIndex, ann.PlayerType), (info.Name, info.ColorIndex, info.PlayerType));
        }

        [Fact]
        public void PointsWithANameTwiceAreRefused()
        {
            const string item = "<Item><Info><Name>Ann</Name><ColorIndex>{0}</ColorIndex><PlayerType>Player</PlayerType></Info><Points>1</Points></Item>";
            // The same name with color indexes 1 and 2 must be refused. Two entries with one name
            // therefore count as a duplicate whatever their color.
            var xml = "<items>" + string.Format(item, 1) + string.Format(item, 2) + "</items>";
            Assert.Throws<ArgumentException>(() => Options.MatchOptions.DeserializePoints(xml));
        }

        [Fact]
        public void FieldsCompareByValueAndTruncateVectors()
        {
            Assert.Equal(new Field(2, 3), new Field(1, 3) + Field.UnitX);
            // Worked conversion: (2.9, 7, 3.1) gives (2, 3), taking x and z and ignoring y. (-0.5,
            // 0, -1.5) gives (0, -1), so values truncate toward zero rather than round down.
            Assert.True(new Field(2, 3) == (Field)new Vector3(2.9f, 7, 3.1f));
            Assert.True(new Field(0, -1) == (Field)new Vector3(-0.5f, 0, -1.5f));
            Assert.False(new Field(2, 3) == null);
            // (2, 4) minus UnitZ is (2, 3), so equal fields must hash alike.
            Assert.Equal(new Field(2, 3).GetHashCode(), (new Field(2, 4) - Field.UnitZ).GetHashCode());
            Assert.Equal(new Vector3(2, 0.5f, 3), (Vector3)new Field(2, 3));
        }

        [Fact]
        public void PriorityQueueGivesTheLowestFirstAndRefusesWhenEmpty()
        {
            var queue = new PriorityQueue<string>();
            // Priority 1 appears twice, but both items are named p1, so their relative order does
            // not affect the check.
            var priorities = new[] { 5, 1, 9, 3, 7, 1, 0, 8 };
            foreach (var p in priorities)
                queue.Add("p" + p, p);
            var order = new List<string>();
            while (queue.Count > 0)
                order.Add(queue.RemoveMin());
            Assert.Equal(priorities.OrderBy(p => p).Select(p => "p" + p), order);
            Assert.Throws<EmptyQueueException>(() => queue.RemoveMin());
        }

        [Fact]
        public void FieldTooSmallForItsWallSeedsIsRefused()
        {
            Engine.AddScene("small", () =>
            {
                var setup = new GameObject("GameMaster").AddComponent<GameSetup>();
                setup.Min = new Vector3(0, 0, 0);
                setup.Max = new Vector3(15, 0, 30);
            });
            Fresh();
            Start("small");
            // The message reaches Output because Play redirects the console, which Debug.Log
            // writes to.
            Assert.Contains("Field dimensions are too small for the number of wall seeds.", Output.ToString());
            Assert.DoesNotContain(Engine.Objects, o => o.name == "SpawnPoint(Clone)");
        }

        [Fact]
        public void AiFindsAPathRoundAWall()
        {
            GameObject target = null;
            AIController ai = null;
            Engine.AddScene("maze", () =>
            {
                void Wall(float x, float z, float sx, float sz)
                {
                    var w = new GameObject("Wall") { tag = "Wall" };
                    w.transform.position = new Vector3(x, 0.5f, z);
                    w.transform.localScale = new Vector3(sx, 1, sz);
                    w.AddComponent<BoxCollider>();
                }
                // Walls at x ±4 and z ±4 form a box. The inner wall at x 0 spans z -3.5 to 1.5 and
                // splits (-2, -2) from (2, -2). Only the cells above it at x 0 stay free, so the
                // path must pass (0, 2) and never touch x 0 below z 2.
                Wall(-4, 0, 1, 9);
                Wall(4, 0, 1, 9);
                Wall(0, -4, 7, 1);
                Wall(0, 4, 7, 1);
                Wall(0, -1, 1, 5);
                target = new GameObject("Target") { tag = "Player" };
                target.transform.position = new Vector3(2, 0.5f, -2);
                ai = new GameObject("AI") { tag = "Player" }.AddComponent<AIController>();
                ai.transform.position = new Vector3(-2, 0.5f, -2);
            });
            Fresh();
            Engine.LoadLevel("maze");
            Call(ai, "InspectField");
            typeof(AIController).GetField("target", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ai, target);
            var path = ((LinkedList<Field>)Call(ai, "FindPath")).ToList();
            Assert.Equal(new Field(-2, -2), path.First());
            Assert.Equal(new Field(2, -2), path.Last());
            Assert.Contains(new Field(0, 2), path);
            Assert.DoesNotContain(path, f => f.X == 0 && f.Z < 2);
            // Each consecutive pair of path fields differs by exactly one step in x or z, so the
            // path moves between neighbouring fields only.
            Assert.All(path.Zip(path.Skip(1)), s => Assert.Equal(1, Math.Abs(s.First.X - s.Second.X) + Math.Abs(s.First.Z - s.Second.Z)));
        }
    }
}
