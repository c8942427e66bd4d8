// The start of the game: does what the Unity player does for it and no more. It registers the scenes, runs the
// [RuntimeInitializeOnLoadMethod] starts, loads Boot, runs the player loop, and takes typed commands on standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Badlands.Stubs;
using UnityEngine;

namespace Badlands.Start
{
    public static class Program
    {
        const string Usage = "usage: Badlands.Start [--data FOLDER]   (FOLDER is Application.persistentDataPath, where settings.json lives)";

        const string Commands =
            "commands, one a line:\n" +
            "  look                 print the visible screen, one element a line: type #name .classes \"text\"\n" +
            "  click NAME           click the visible element named NAME (or, failing that, wearing class NAME);\n" +
            "                       OUTER/NAME names the one inside OUTER where two share a name (privacy/read)\n" +
            "  type NAME TEXT       type TEXT into the field named NAME\n" +
            "  key KEY [NAME]       press a key (Return, Escape, Tab, Space, A…) at NAME or the focused element\n" +
            "  wait SECONDS         let the game run that long before the next command\n" +
            "  help                 this list\n" +
            "  quit";

        const float Frame = 1f / 60f;

        public static int Main(string[] args)
        {
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            for (var at = 0; at < args.Length; at++)
            {
                if (args[at] == "--data" && at + 1 < args.Length) data = Path.GetFullPath(args[++at]);
                else { Console.Error.WriteLine(Usage); return 2; }
            }
            Directory.CreateDirectory(data);
            UnityHost.DataFolder = data;

            // The player writes its log to a file; the terminal shows only what the commands print.
            var screen = Console.Out;
            var log = new StreamWriter(Path.Combine(data, "Player.log"), append: false) { AutoFlush = true };
            Console.SetOut(log);
            Console.SetError(log);
            screen.WriteLine("Badlands: data in " + data + ", log in " + Path.Combine(data, "Player.log"));
            screen.WriteLine(Commands);

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "standard input" };
            reader.Start();

            GameScenes.Register(AppContext.BaseDirectory);
            UnityHost.SetScreen(1344, 840);
            UnityHost.Start(GameScenes.First, GameScenes.Assemblies);

            var clock = Stopwatch.StartNew();
            var played = 0d;
            var waitUntil = 0d;
            var opened = 0;
            while (UnityHost.ExitCode == null)
            {
                if (played >= waitUntil && lines.TryTake(out var line))
                {
                    var wait = Obey(line, screen);
                    if (wait < 0) break;
                    waitUntil = played + wait;
                }
                else if (played >= waitUntil && lines.IsCompleted)
                {
                    break;
                }
                UnityHost.Step(Frame);
                played += Frame;
                // What the game hands to the browser (a provider's sign-in page), shown as the desktop would open it.
                while (UnityHost.OpenedUrls.Count > opened) screen.WriteLine("browser: " + UnityHost.OpenedUrls[opened++]);
                var ahead = (int)(played * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
            screen.Flush();
            return UnityHost.ExitCode ?? 0;
        }

        // Carries out one command; answers how many seconds to let the game run before the next, or -1 to stop.
        static double Obey(string line, TextWriter screen)
        {
            var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return 0;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "look":
                        screen.Write(UnityHost.Look());
                        screen.WriteLine("--");
                        break;
                    case "click" when words.Length >= 2:
                        UnityHost.Click(Rest(words, 1));
                        break;
                    case "type" when words.Length >= 2:
                        UnityHost.Type(words[1], words.Length == 3 ? words[2] : string.Empty);
                        break;
                    case "key" when words.Length >= 2:
                        UnityHost.Key(KeyOf(words[1]), words.Length == 3 ? words[2] : null);
                        break;
                    case "wait" when words.Length == 2:
                        return double.Parse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture);
                    case "help":
                        screen.WriteLine(Commands);
                        break;
                    case "quit":
                    case "exit":
                        return -1;
                    default:
                        screen.WriteLine("? " + line.Trim() + "   (type help)");
                        break;
                }
            }
            catch (Exception refused) when (refused is InvalidOperationException || refused is FormatException || refused is ArgumentException)
            {
                screen.WriteLine("! " + refused.Message);
            }
            return 0;
        }

        static string Rest(string[] words, int from) => string.Join(" ", words, from, words.Length - from);

        static KeyCode KeyOf(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "enter": return KeyCode.Return;
                case "esc": return KeyCode.Escape;
            }
            if (Enum.TryParse(name, true, out KeyCode key)) return key;
            throw new ArgumentException("no key named " + name);
        }
    }
}
