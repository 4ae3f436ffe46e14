// The host's commands (click, set, press, hold, move, wait, show, quit) and the text picture of
// the screen that "show" prints.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using BombermanRift;
using BombermanRift.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Program's main loop calls Run for each input line and Frame when idle, and Run's "wait"
    /// command also steps through Frame, so pacing applies to both paths.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Started once when the class is first used; Frame compares its elapsed seconds against
        /// nextFrameAt.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Earliest time, in clock seconds, at which the next networked frame may start; only Frame
        /// reads or writes it.
        /// </summary>
        static double nextFrameAt;

        /// <summary>
        /// Program uses this to choose between polling and blocking on input, and Frame uses it to
        /// decide whether to pace.
        /// </summary>
        public static bool Networked => Network.peerType != NetworkPeerType.Disconnected;

        /// <summary>One frame; while networked, not before its time has come.</summary>
        public static void Frame()
        {
            if (Networked)
            {
                // Negative when the host is already late, and then the frame runs at once without
                // sleeping.
                var wait = nextFrameAt - clock.Elapsed.TotalSeconds;
                if (wait > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                // Slots advance by one FrameTime each, but never from further back than 0.1 s
                // before now. If FrameTime were 0.02 and the host stalled for half a second, about
                // five frames run back-to-back to catch up, not twenty-five.
                nextFrameAt = Math.Max(nextFrameAt, clock.Elapsed.TotalSeconds - 0.1) + Engine.FrameTime;
            }
            // Offline, frames run back-to-back with no sleep, so a "wait" ends as fast as the
            // engine can step.
            Engine.Frame();
        }

        public static void Run(string line)
        {
            // Runs of spaces count as one, and object names are rebuilt from the words with single
            // spaces.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            // Everything after the command word: an object name for click and press, a number of
            // seconds for wait.
            var rest = string.Join(" ", words.Skip(1));
            switch (words[0])
            {
                case "click":
                    // The listeners are invoked directly, not through the EventSystem, so the
                    // button only has to be active, not selected.
                    var button = Active<Button>(rest);
                    if (button == null)
                        Console.WriteLine("no button " + rest);
                    else
                        button.onClick.Invoke();
                    break;
                case "set":
                    // When both lookups succeed for one name, the slider takes precedence over the
                    // field.
                    var slider = Active<Slider>(words[1]);
                    var field = Active<InputField>(words[1]);
                    // The value may hold spaces: "set InputName Player One" stores "Player One";
                    // for a slider it must parse as a number.
                    var value = string.Join(" ", words.Skip(2));
                    if (slider != null)
                        slider.value = Number(value);
                    else if (field != null)
                        field.value = value;
                    else
                        Console.WriteLine("no slider or field " + words[1]);
                    break;
                case "press":
                    Input.Press(rest);
                    break;
                case "hold":
                    // The last word is the number and the words between are the name: "hold Fire 1
                    // 0.5" passes "Fire 1" and 0.5.
                    Input.Hold(string.Join(" ", words.Skip(1).Take(words.Length - 2)), Number(words.Last()));
                    break;
                case "move":
                    // The last three words are x, y and z and the words before them form the name:
                    // "move Player Body 1 0 2" moves "Player Body" to (1, 0, 2).
                    var body = GameObject.Find(string.Join(" ", words.Skip(1).Take(words.Length - 4)));
                    var to = new Vector3(Number(words[^3]), Number(words[^2]), Number(words[^1]));
                    if (body == null)
                        Console.WriteLine("no body " + rest);
                    else if (body.rigidbody != null)
                        body.rigidbody.MovePosition(to);
                    else
                        body.transform.position = to;
                    break;
                case "wait":
                    // The seconds become a frame count: "wait 1" with a FrameTime of 0.02 runs 50
                    // frames. The quit check each frame lets Application.Quit end the wait early.
                    for (int i = 0; i < Math.Round(Number(rest) / Engine.FrameTime) && !Engine.QuitRequested; i++)
                        Frame();
                    break;
                case "show":
                    Console.Write(Show());
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Console.WriteLine("unknown command " + words[0]);
                    break;
            }
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same whatever the machine's locale.
        /// </summary>
        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// First component of type T on an active object with exactly this name; objects of that
        /// name without a T are skipped, and null comes back if none matches.
        /// </summary>
        static T Active<T>(string name) where T : Component =>
            Engine.Objects.Where(o => o.name == name && o.activeInHierarchy).Select(o => o.GetComponent<T>()).FirstOrDefault(c => c != null);

        /// <summary>The active texts, sliders, fields and buttons, the selected control, and in a match the field.</summary>
        public static string Show()
        {
            var s = new StringBuilder();
            // Time is formatted with the invariant culture and two decimals, so the output is the
            // same in any locale.
            s.AppendLine(string.Format(CultureInfo.InvariantCulture, "scene {0}, time {1:F2}", Engine.LoadedLevel, Time.time));
            foreach (var o in Engine.Objects.Where(o => o.activeInHierarchy))
            {
                // An object can yield several lines; a button built by Scenes.Button also carries
                // a Text showing its own name.
                if (o.GetComponent<Text>() is Text text && text.text != "")
                    s.AppendLine("text " + o.name + ": " + text.text);
                if (o.GetComponent<Slider>() is Slider slider)
                    s.AppendLine(string.Format(CultureInfo.InvariantCulture, "slider {0}: {1} ({2} to {3})", o.name, slider.value, slider.minValue, slider.maxValue));
                // Brackets make an empty field visible as "[]".
                if (o.GetComponent<InputField>() is InputField field)
                    s.AppendLine("field " + o.name + ": [" + field.value + "]");
                if (o.GetComponent<Button>() != null)
                    s.AppendLine("button " + o.name);
                if (o.GetComponent<RawImage>() is RawImage image)
                    s.AppendLine("image " + o.name + ": " + image.color);
            }
            // With no current EventSystem, no selection is reported.
            var selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            if (selected != null)
                s.AppendLine("selected " + selected.name);
            // The spectator camera is found by the name its instance gets when cloned, so this
            // line appears only once one has been spawned.
            if (GameObject.Find("SpectatorCam(Clone)") != null)
                s.AppendLine("watching");
            var setup = GameObject.Find("GameMaster")?.GetComponent<GameSetup>();
            // Players are numbered here in the order found; the same numbers appear as digits in
            // the field picture.
            var players = GameObject.FindGameObjectsWithTag("Player").Select(p => p.GetComponent<AbstractPlayerController>()).Where(p => p != null).ToList();
            if (setup != null)
                ShowField(s, setup, players);
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                // Players with no info, or with no entry in the points table, are shown with 0
                // points.
                var points = p.Info != null && BombermanRift.Util.Options.Match.Points.TryGetValue(p.Info, out var n) ? n : 0;
                s.AppendLine(string.Format("player {0} {1} ({2}, colour {3}) {4} at {5} points {6}",
                    i + 1, p.Info?.Name, p.Info?.PlayerType, p.Info?.ColorIndex, p.State, p.transform.position, points));
            }
            return s.ToString();
        }

        static void ShowField(StringBuilder s, GameSetup setup, System.Collections.Generic.List<AbstractPlayerController> players)
        {
            // Rows run from Max.z down to Min.z so north is at the top, and x grows to the right;
            // the game scene's bounds of -10 to 10 give 21 lines of 21 characters.
            for (int z = (int)setup.Max.z; z >= (int)setup.Min.z; z--)
            {
                for (int x = (int)setup.Min.x; x <= (int)setup.Max.x; x++)
                    s.Append(Tile(x, z, players));
                s.AppendLine();
            }
        }

        static char Tile(int x, int z, System.Collections.Generic.List<AbstractPlayerController> players)
        {
            // An object covers a tile when its rounded centre lies within half its world scale,
            // truncated, on both axes. The west border at x -10 with depth 21 has halves 0 and 10,
            // so it covers x -10 and z -10 to 10; a 0.6-wide player covers only its own tile.
            bool On(GameObject o)
            {
                Vector3 p = o.transform.position, half = o.transform.lossyScale / 2;
                return Math.Abs(x - Math.Round(p.x)) <= (int)half.x && Math.Abs(z - Math.Round(p.z)) <= (int)half.z;
            }
            // Players take precedence over everything else, and the first player in the list wins
            // a shared tile.
            var player = players.FindIndex(p => On(p.gameObject));
            if (player >= 0)
                return (char)('1' + player);
            // Only root objects count, so child objects such as a player's cameras don't affect
            // the tile.
            var here = Engine.Objects.Where(o => o.activeInHierarchy && o.transform.parent == null && On(o)).ToList();
            if (here.Any(o => o.GetComponent<ExplosionController>() != null))
                return '*';
            // Precedence after explosions: bomb, then crate, then wall.
            foreach (var (tag, symbol) in new[] { ("Bomb", 'o'), ("Crate", '%'), ("Wall", '#') })
                if (here.Any(o => o.tag == tag))
                    return symbol;
            if (here.Any(o => o.GetComponent<PowerUpController>() != null))
                return '+';
            // StartsWith also matches spawn point instances whose names carry a suffix.
            return here.Any(o => o.name.StartsWith("SpawnPoint")) ? 's' : '.';
        }
    }
}
