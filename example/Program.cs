/*
 * Runs the world and the plug-in on the main thread while a background thread reads commands from
 * standard input. The reader thread never touches the world itself. It posts each line to the
 * host, and the line runs as Command on the next Tick. When input closes, the loop stops and one
 * last Tick runs the remaining commands before the plug-in is destroyed.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace ExampleHost
{
    /// <summary>
    /// Starts the world and the plug-in, then ticks frames until standard input closes. Lines on
    /// standard input play the players' side:
    ///   join steamid:name[:x,y,z]       leave steamid
    ///   rpc steamid ["i:3","z:0:0",...]  (a private-NPC request, values as ZPackage.Parse takes them)
    ///   ward ownerSteamId Thorward|MiniThorward x,y,z radius
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            // "--root" counts only when a folder follows it. The arguments after the folder, or
            // all of them without it, are the starting players.
            var rooted = args.Length > 1 && args[0] == "--root";
            var folder = rooted ? args[1] : "run";
            var host = new Host(folder, args.Skip(rooted ? 2 : 0));
            Console.WriteLine("ready: world in " + System.IO.Path.GetFullPath(folder));
            var closed = false;
            new Thread(() =>
            {
                for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
                {
                    var command = line;
                    // The line is copied into its own variable so that each posted closure keeps
                    // its own command text.
                    host.Post(() => Command(host, command));
                }
                // This flag is written on the reader thread and read on the main thread, so the
                // loop reads it with Volatile.Read.
                closed = true;
            }) { IsBackground = true }.Start();
            while (!Volatile.Read(ref closed))
            {
                host.Tick();
                Thread.Sleep(20);
            }
            // Lines posted after the loop's last Tick, but before the flag was seen, still run
            // here.
            host.Tick();
            UnityEngine.Object.Destroy(host.Plugin);
        }

        private static void Command(Host host, string line)
        {
            // The line splits into at most three words, so an rpc's JSON array and a ward's
            // "prefab x,y,z radius" stay whole in words[2]. For example, "ward 111 Thorward 1,2,3
            // 10" gives words[2] = "Thorward 1,2,3 10".
            var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "join": host.Join(words[1]); break;
                    case "leave": host.Leave(words[1]); break;
                    case "rpc": Console.WriteLine(host.Request(words[1], JsonConvert.DeserializeObject<string[]>(words[2])) ? "rpc delivered" : "rpc not registered"); break;
                    case "ward":
                        var ward = words[2].Split(' ');
                        Console.WriteLine("ward " + host.PlaceWard(words[1], ward[0], Host.ParseVector(ward[1]), float.Parse(ward[2], System.Globalization.CultureInfo.InvariantCulture)));
                        break;
                    // An empty or blank line gives no words, so FirstOrDefault returns null and
                    // nothing happens.
                    case null: break;
                    default: Console.WriteLine("unknown command: " + line); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is JsonException)
            {
                // Missing words, an offline steamid, bad numbers or bad JSON end up here and only
                // print a message, so the game loop keeps running.
                Console.WriteLine("bad command: " + ex.Message);
            }
        }
    }
}
