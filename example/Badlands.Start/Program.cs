// The start of the game: does what the Unity player does for it and no more. It registers the scenes, runs the
// [RuntimeInitializeOnLoadMethod] starts, loads Boot, runs the player loop, and takes typed commands on standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Badlands.Stubs;
using Badlands.Unity.Presentation;
using UnityEngine;

namespace Badlands.Start
{
    public static class Program
    {
        const string Usage = "usage: Badlands.Start [--data FOLDER]   (FOLDER is Application.persistentDataPath, where settings.json lives)";

        const string Commands =
            "commands, one a line:\n" +
            "  look                 print the visible screen, one element a line: type #name .classes \"text\";\n" +
            "                       then the table's zones and cards in view, each at X Y (screen pixels, from bottom-left)\n" +
            "  click NAME           click the visible element named NAME (or, failing that, wearing class NAME);\n" +
            "                       OUTER/NAME names the one inside OUTER where two share a name (privacy/read)\n" +
            "  type NAME TEXT       type TEXT into the field named NAME\n" +
            "  key KEY [NAME]       press a key (Return, Escape, Tab, Space, A…) at NAME or the focused element\n" +
            "  tap X Y              press and let go the pointer at X Y on the table (a card opens, or answers a question)\n" +
            "  drag X1 Y1 X2 Y2     hold the pointer at X1 Y1, move it to X2 Y2 and let go (a card onto a zone)\n" +
            "  wait SECONDS         let the game run that long before the next command\n" +
            "  help                 this list\n" +
            "  quit";

        /// <summary>
        /// Game time advances by this fixed step each frame, whatever the wall clock does. Main
        /// sleeps to keep the two together.
        /// </summary>
        const float Frame = 1f / 60f;

        public static int Main(string[] args)
        {
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            for (var at = 0; at < args.Length; at++)
            {
                // Only "--data FOLDER" is accepted. Any other argument, or a trailing "--data"
                // with no folder, prints the usage and exits with 2. A later --data wins over an
                // earlier one.
                if (args[at] == "--data" && at + 1 < args.Length) data = Path.GetFullPath(args[++at]);
                else { Console.Error.WriteLine(Usage); return 2; }
            }
            // The folder must exist before Player.log is opened in it, or the StreamWriter throws.
            Directory.CreateDirectory(data);
            UnityHost.DataFolder = data;

            // The player writes its log to a file; the terminal shows only what the commands print.
            var screen = Console.Out;
            // The terminal's writer is kept before SetOut, so commands still print to the terminal
            // once the log takes over Console.Out and Console.Error.
            var log = new StreamWriter(Path.Combine(data, "Player.log"), append: false) { AutoFlush = true };
            Console.SetOut(log);
            Console.SetError(log);
            screen.WriteLine("Badlands: data in " + data + ", log in " + Path.Combine(data, "Player.log"));
            screen.WriteLine(Commands);

            var lines = new BlockingCollection<string>();
            // ReadLine blocks, so standard input is read on its own thread and the frame loop
            // keeps running. CompleteAdding at end of input lets the loop finish once the queue
            // drains. As a background thread it does not keep the process alive.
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
                // At most one command is taken a frame, and none while a wait is still running. A
                // frame is stepped either way.
                if (played >= waitUntil && lines.TryTake(out var line))
                {
                    var wait = Obey(line, screen);
                    if (wait < 0) break;
                    waitUntil = played + wait;
                }
                else if (played >= waitUntil && lines.IsCompleted)
                {
                    // End of input stops the game only once the last wait has run out, so a
                    // trailing wait still plays.
                    break;
                }
                UnityHost.Step(Frame);
                played += Frame;
                // What the game hands to the browser (a provider's sign-in page), shown as the desktop would open it.
                while (UnityHost.OpenedUrls.Count > opened) screen.WriteLine("browser: " + UnityHost.OpenedUrls[opened++]);
                // This sleeps off any lead of game time over real time. A loop that falls behind
                // is neither slowed nor given extra frames. After 120 frames, played is 2 s; at
                // 1990 ms elapsed it sleeps 10 ms.
                var ahead = (int)(played * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
            screen.Flush();
            // Quit or end of input leaves ExitCode null, which gives 0.
            return UnityHost.ExitCode ?? 0;
        }

        // Carries out one command; answers how many seconds to let the game run before the next, or -1 to stop.
        static double Obey(string line, TextWriter screen)
        {
            // The split makes at most three parts, so a type command's TEXT or a key's NAME keeps
            // its inner spaces. Click joins the parts back into one name.
            var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return 0;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "look":
                        screen.Write(UnityHost.Look());
                        screen.Write(Table());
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
                    case "tap":
                        // Coordinates are read from the whole line, since the three-part split
                        // would leave the later numbers joined.
                        UnityHost.Pointer(At(line, 0), true);
                        break;
                    case "drag":
                        Drag(At(line, 0), At(line, 1));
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

        // The command's X Y numbered pair (from 0), in screen pixels: tap X Y, drag X1 Y1 X2 Y2.
        static Vector2 At(string line, int pair)
        {
            // Skip(1) drops the command word. Pair 0 takes numbers 0 and 1, pair 1 takes 2 and 3,
            // and any numbers beyond those are ignored.
            var numbers = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
            if (numbers.Length < 2 * pair + 2) throw new FormatException("give the pointer's place as X Y in screen pixels");
            return new Vector2(float.Parse(numbers[2 * pair], CultureInfo.InvariantCulture), float.Parse(numbers[2 * pair + 1], CultureInfo.InvariantCulture));
        }

        // A drag as a hand makes it: held down, moved across over a few frames, let go.
        static void Drag(Vector2 from, Vector2 to)
        {
            // This makes eleven frames in all: ten moves of a tenth of the way each, then one more
            // so the last place is seen before the release. These frames are stepped outside
            // Main's count of played time and without its sleeping.
            const int Moves = 10;
            UnityHost.Hold(from, true);
            for (var move = 1; move <= Moves; move++)
            {
                UnityHost.Step(Frame);
                UnityHost.Hold(Vector2.Lerp(from, to, (float)move / Moves), true);
            }
            UnityHost.Step(Frame);
            UnityHost.Hold(to, false);
        }

        // The table as the main camera shows it: its zones and cards in view, each where the pointer finds it (a stack
        // of alike cards, such as a deck's, on one line with its count).
        static string Table()
        {
            var eye = Camera.main;
            // With no main camera, only the screen's elements are listed.
            if (eye == null) return string.Empty;
            // Lines for things out of view come back null and are dropped. Identical lines, such
            // as a deck's cards stacked at one place, are grouped and counted.
            var seen = UnityEngine.Object.FindObjectsByType<CardZoneGroup>(FindObjectsSortMode.None).Select(group => Place(eye, group.transform, "zone " + group.name))
                .Concat(UnityEngine.Object.FindObjectsByType<CardEntity>(FindObjectsSortMode.None).Select(card =>
                {
                    var zone = card.GetComponentInParent<CardZone>();
                    return Place(eye, card.transform, card.name + (card.DisplayName != null ? " \"" + card.DisplayName + "\"" : string.Empty)
                        + (zone != null ? " in " + zone.Address.Owner + " " + zone.Address.Kind + " " + zone.Address.Slot : string.Empty));
                }))
                .Where(line => line != null).GroupBy(line => line).ToArray();
            if (seen.Length == 0) return string.Empty;
            var text = new StringBuilder("table:\n");
            foreach (var alike in seen) text.AppendLine(alike.Count() == 1 ? alike.Key : alike.Key + " (" + alike.Count() + " cards)");
            return text.ToString();
        }

        static string Place(Camera eye, Transform thing, string said)
        {
            var at = eye.WorldToScreenPoint(thing.position);
            // A z at or below 0 is behind the camera. Points outside the screen are left out too.
            if (at.z <= 0 || at.x < 0 || at.y < 0 || at.x > Screen.width || at.y > Screen.height) return null;
            return string.Format(CultureInfo.InvariantCulture, "  {0} at {1:0} {2:0}", said, at.x, at.y);
        }

        static string Rest(string[] words, int from) => string.Join(" ", words, from, words.Length - from);

        static KeyCode KeyOf(string name)
        {
            // Enter and Esc are taken as aliases, because KeyCode names those keys Return and
            // Escape.
            switch (name.ToLowerInvariant())
            {
                case "enter": return KeyCode.Return;
                case "esc": return KeyCode.Escape;
            }
            // Matching ignores case, and Enum.TryParse also accepts a number as the key's value.
            if (Enum.TryParse(name, true, out KeyCode key)) return key;
            throw new ArgumentException("no key named " + name);
        }
    }
}
