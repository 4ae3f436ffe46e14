/*
 * Starts a built program of the repository with dotnet as a child process, writes commands to its
 * standard input, and gathers its standard output and error into one buffer. Game also saves the
 * player's name and opens the multiplayer panel. Until repeatedly sends wait 0.1 and show, then
 * searches the newest printed screen, while Printed polls the whole buffer. Both throw a
 * TimeoutException carrying all output. Dispose kills the process tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Game.Tests
{
    /// <summary>A program of this repository run as its own process, fed commands and read back.</summary>
    public sealed class Peer : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        static string Built(string project, string name)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The configuration comes from the test's own output path. From bin/Debug/net10.0, the
            // parent folder's name is Debug, so the program is taken from the same configuration.
            var configuration = dir.Parent.Name;
            // If no folder up to the root holds Game.slnx, dir becomes null and a
            // NullReferenceException follows.
            while (!File.Exists(Path.Combine(dir.FullName, "Game.slnx")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, project, "bin", configuration, "net10.0", name + ".dll");
        }

        Peer(string project, string name, string home)
        {
            var start = new ProcessStartInfo("dotnet", Built(project, name)) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            if (home != null)
                start.Environment["HOME"] = home;
            process = Process.Start(start);
            // Both handlers run on other threads, so every access to the buffer locks it.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public static Peer MasterServer() => new Peer("stubs/MasterServer", "MasterServer", null);

        /// <summary>A game in the menu, with its own home folder and the name given.</summary>
        public static Peer Game(string name)
        {
            var game = new Peer("example", "Example", Directory.CreateTempSubdirectory("peer").FullName);
            game.Send("click Options", "set InputName " + name, "click Save", "click Multiplayer");
            return game;
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(params string[] lines)
        {
            // Once the process has ended, Send throws with its exit code and output instead of
            // writing to its closed input.
            if (process.HasExited && process.WaitForExit(1000))
                throw new InvalidOperationException("ended with " + process.ExitCode + ":\n" + Output);
            foreach (var line in lines)
                process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Runs frames and shows the screen until it holds the text; returns that screen.</summary>
        public string Until(string text, double seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                // Only output after the mark is searched, and only from its last "scene " on. The
                // text must therefore be in the newest screen, not in earlier output.
                var mark = Output.Length;
                Send("wait 0.1", "show");
                Thread.Sleep(200);
                var screen = Output.Substring(mark);
                var start = screen.LastIndexOf("scene ", StringComparison.Ordinal);
                if (start >= 0 && screen.Substring(start).Contains(text))
                    return screen.Substring(start);
            }
            throw new TimeoutException("no \"" + text + "\" in:\n" + Output);
        }

        /// <summary>Waits for the text in what the program printed.</summary>
        public void Printed(string text, double seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("no \"" + text + "\" in:\n" + Output);
                Thread.Sleep(100);
            }
        }

        public static string Field(string screen) => string.Join("\n", screen.Split('\n').Where(l => l.StartsWith("#")));

        public void Dispose()
        {
            // Kill(true) also ends the process's children.
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
        }
    }
}
