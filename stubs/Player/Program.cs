// Stand-in for the engine's player (the host program), not the engine: boots the game assemblies and runs frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

namespace Player
{
    /// <summary>
    /// Does what the engine does for a build whose first scene is empty: runs the game assemblies'
    /// [RuntimeInitializeOnLoadMethod] methods, then frames at about 60 a second. Standard input
    /// stands in for the screen and the input devices, one command a line, run between frames.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Frames here are paced at a fixed 60 a second, whereas Unity's player follows
        /// Application.targetFrameRate and QualitySettings.vSyncCount.
        /// </summary>
        const double FrameSeconds = 1.0 / 60.0;

        static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        static volatile bool inputEnded;

        public static int Main(string[] args)
        {
            var assemblies = new[]
            {
                Assembly.Load("RanUnityClientBoot"),
                Assembly.Load("RanVoice"),
                Assembly.Load("Assembly-CSharp"),
            };
            var reader = new Thread(ReadInput) { IsBackground = true, Name = "stdin" };
            reader.Start();

            Engine.Boot(assemblies);

            var clock = Stopwatch.StartNew();
            double nextFrame = 0, waitUntil = 0;
            while (!Engine.QuitRequested)
            {
                Engine.Frame();
                nextFrame += FrameSeconds;
                double now = clock.Elapsed.TotalSeconds;
                if (now >= waitUntil)
                {
                    string line;
                    if (commands.TryDequeue(out line))
                    {
                        if (!Run(line.Trim(), now, ref waitUntil))
                            break;
                    }
                    else if (inputEnded)
                        break;
                }
                var sleep = nextFrame - clock.Elapsed.TotalSeconds;
                if (sleep > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(sleep));
                else
                    nextFrame = clock.Elapsed.TotalSeconds;   // behind: don't try to catch up
            }
            Engine.Quit();   // OnApplicationQuit, Application.quitting
            return 0;
        }

        static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                commands.Enqueue(line);
            inputEnded = true;
        }

        /// <summary>Runs one command line; false ends the player.</summary>
        static bool Run(string line, double now, ref double waitUntil)
        {
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                return true;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (verb)
                {
                    case "quit":
                        return false;
                    case "tree":
                        string tree = Engine.Tree(rest.Length == 0 ? null : rest);
                        Console.Write(tree.EndsWith("\n", StringComparison.Ordinal) ? tree : tree + "\n");
                        break;
                    case "click":
                        if (!Engine.Click(rest))
                            Console.WriteLine("no such object: " + rest);
                        break;
                    case "drag":
                        int to = rest.IndexOf(' ');
                        if (to < 0 || !Engine.Drag(rest.Substring(0, to), rest.Substring(to + 1)))
                            Console.WriteLine("nothing to drag: " + rest);
                        break;
                    case "type":
                        int cut = rest.IndexOf(' ');
                        string path = cut < 0 ? rest : rest.Substring(0, cut);
                        if (!Engine.Type(path, cut < 0 ? "" : rest.Substring(cut + 1)))
                            Console.WriteLine("no such input field: " + path);
                        break;
                    case "key":
                        Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest, true));
                        break;
                    case "wait":
                        waitUntil = now + double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    default:
                        Console.WriteLine("unknown command: " + line);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(verb + ": " + e.Message);
            }
            return true;
        }
    }
}
