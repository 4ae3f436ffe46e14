// The host's part: builds the scene named on the command line (default "menu") and runs the
// commands read from standard input, one a line, until "quit", the end of input or
// Application.Quit. Frames run at real-time pace while networked, else only when asked for.
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Scenes.Register();
            Engine.LoadLevel(args.Length > 0 ? args[0] : "menu");
            // The first frame runs before any input, as on screen.
            Host.Frame();

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!Engine.QuitRequested)
            {
                if (lines.TryTake(out var line, Host.Networked ? 0 : Timeout.Infinite))
                    Host.Run(line);
                else if (lines.IsCompleted)
                    break;
                else
                    Host.Frame();
            }
        }
    }
}
