/*
 * Runs one shared test world. The constructor writes a temporary folder with the plug-in's config
 * and an admin list, picks two free loopback ports and captures console output. It then builds the
 * Host on its own thread, which ticks it every 5 ms until the world is disposed. Tests act through
 * Call and Do, send TCP requests with Store and Legacy, and read printed lines through Output and
 * WaitForLine.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ExampleHost;
using Valhalla_Server_Shop;
using Xunit;

namespace Valhalla_Server_Shop.Tests
{
    /// <summary>
    /// One world for the whole run, as the example host starts it: the plug-in and its static
    /// state exist once per process. Frames tick on their own game thread.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Bob, Alice and Admin join at 0,0,0, at 1000,0,1000 and at -1000,0,-1000; only Admin is
        /// written to the admin list.
        /// </summary>
        public const string Bob = "76561190000000001", Alice = "76561190000000002", Admin = "76561190000000009";
        private readonly Thread _gameThread;
        private volatile bool _stopped;
        private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();

        public World()
        {
            Folder = Path.Combine(Path.GetTempPath(), "vss-tests-" + Guid.NewGuid().ToString("N"));
            Config = Path.Combine(Folder, "BepInEx", "config");
            Directory.CreateDirectory(Config);
            StorePort = FreePort();
            LegacyPort = FreePort();
            // The ports chosen above go into the plug-in's config before the Host starts, so it
            // listens where Store and Legacy send.
            File.WriteAllText(Path.Combine(Config, "org.bepinex.plugins.valhalla_server_shop.cfg"),
                $"[Connection]\nStorePort = {StorePort}\nWargmPort = {LegacyPort}\n\n[Private NPC]\nPlacement Countdown Seconds = 5\n");
            File.WriteAllText(Path.Combine(Folder, "adminlist.txt"), Admin + "\n");
            // From here every Console.WriteLine(string) in the process is also queued for Output.
            Console.SetOut(new Recorder(Console.Out, _lines));

            var ready = new ManualResetEventSlim();
            Exception failure = null;
            _gameThread = new Thread(() =>
            {
                // The Host is built on the game thread. A failure is kept, and the constructor
                // rethrows it once ready is set.
                try { Host = new Host(Folder, new[] { Bob + ":Bob:0,0,0", Alice + ":Alice:1000,0,1000", Admin + ":Admin:-1000,0,-1000" }); }
                catch (Exception ex) { failure = ex; }
                ready.Set();
                while (!_stopped && failure == null)
                {
                    Host.Tick();
                    Thread.Sleep(5);
                }
            }) { IsBackground = true, Name = "game" };
            _gameThread.Start();
            ready.Wait();
            if (failure != null) throw failure;
        }

        public Host Host { get; private set; }
        public string Folder { get; }
        public string Config { get; }
        public string BepInEx => Path.Combine(Folder, "BepInEx");
        public int StorePort { get; }
        public int LegacyPort { get; }

        public T Call<T>(Func<T> f) => Host.Call(f);
        public void Do(Action a) => Host.Call(() => { a(); return 0; });

        public string Store(string request) => Send(StorePort, request);
        public string Legacy(string request) => Send(LegacyPort, request);

        public static string Send(int port, string request)
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            var stream = client.GetStream();
            var bytes = Encoding.UTF8.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            // Closing the sending side marks the end of the request, and ReadToEnd then waits
            // until the server closes the connection.
            client.Client.Shutdown(SocketShutdown.Send);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>Lines printed (the stand-ins' network) from now on.</summary>
        public void ClearOutput()
        {
            // Drains the queue, so WaitForLine and Output see only lines printed after this.
            while (_lines.TryDequeue(out _)) { }
        }

        public string[] Output => _lines.ToArray();

        public string WaitForLine(Func<string, bool> match, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var line = _lines.FirstOrDefault(match);
                if (line != null) return line;
                Thread.Sleep(20);
            }
            throw new TimeoutException("No such line; printed:\n" + string.Join("\n", _lines));
        }

        /// <summary>The world's objects of a prefab, read from ZDOMan's table as the plug-in reads it.</summary>
        public ZDO[] Objects(string prefab) => Call(() =>
            ((System.Collections.Generic.Dictionary<ZDOID, ZDO>)typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(ZDOMan.instance)!)
                .Values.Where(z => z.GetPrefab() == prefab.GetStableHashCode()).ToArray());

        /// <summary>The player's client sends a private-NPC request (values as ZPackage.Parse takes them).</summary>
        public bool Request(string steamId, params string[] values) => Call(() => Host.Request(steamId, values));

        /// <summary>A purchase sent by send; gives its answer to come and the countdown's token sent to the buyer.</summary>
        public (System.Threading.Tasks.Task<string> Answer, string Token) StartPurchase(string steamId, Func<string> send)
        {
            // Old Start lines are cleared so that the wait below matches only this purchase's
            // line.
            ClearOutput();
            // The purchase is sent on a pool thread, so this method can go on to read the
            // countdown line while the request is still open.
            var answer = System.Threading.Tasks.Task.Run(send);
            var start = WaitForLine(l => l.StartsWith("routed Valhalla PrivateNpc Placement Start -> " + steamId));
            // The token is the 32 hex digits of an "s:" value in the Start line.
            return (answer, Regex.Match(start, "\"s:([0-9a-f]{32})\"").Groups[1].Value);
        }

        /// <summary>
        /// A purchase played as the buyer's client does it: the countdown is confirmed and the NPC
        /// placed at point. Gives the purchase's answer and the new NPC.
        /// </summary>
        public (string Answer, ZDOID Npc) BuyNpc(string steamId, Func<string> send, string point)
        {
            var (answer, token) = StartPurchase(steamId, send);
            // The countdown is confirmed with the token first. The placement request then carries
            // the token and the point, and both go through Request in ZPackage.Parse format.
            Request(steamId, "i:4", "z:0:0", "s:PlacementTimerReceived", "s:token=" + token);
            Request(steamId, "i:3", "z:0:0", "s:" + token, "v:" + point);
            var placed = WaitForLine(l => l.StartsWith("routed Valhalla PrivateNpc Feedback -> " + steamId) && l.Contains("Личный NPC установлен."));
            // The new NPC's ZDOID is read from the first "z:" value in the feedback line, and only
            // then is the purchase's answer awaited.
            var id = Regex.Match(placed, "\"z:(\\d+):(\\d+)\"");
            return (answer.GetAwaiter().GetResult(), new ZDOID(long.Parse(id.Groups[1].Value), uint.Parse(id.Groups[2].Value)));
        }

        public string Log => File.ReadAllText(Path.Combine(BepInEx, "Wargm_server_log.txt"));

        /// <summary>A private static member of the plug-in, for the rules the jobs rest on.</summary>
        public static object Invoke(string method, params object[] args)
        {
            try
            {
                // Out parameters come back in args, which is how ZoneTests reads a position from
                // args[1]. An exception thrown by the method is rethrown unwrapped.
                return typeof(ValhallaServerShop).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
            }
            catch (TargetInvocationException ex) { throw ex.InnerException!; }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The plug-in is destroyed before the loop is stopped, while the game thread still
            // ticks.
            Do(() => UnityEngine.Object.Destroy(Host.Plugin));
            _stopped = true;
            _gameThread.Join(2000);
            Directory.Delete(Folder, true);
        }

        private sealed class Recorder : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly ConcurrentQueue<string> _lines;
            public Recorder(TextWriter inner, ConcurrentQueue<string> lines) { _inner = inner; _lines = lines; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void WriteLine(string value)
            {
                // Only WriteLine(string) is overridden. Each line is queued, with null stored as
                // empty, and passed on to the original console.
                _lines.Enqueue(value ?? "");
                _inner.WriteLine(value);
            }
        }
    }

    /// <summary>
    /// Every class in the "world" collection shares this one World, and xUnit runs them one after
    /// another.
    /// </summary>
    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World>
    {
    }
}
