using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using kg.Marketplace;
using UnityEngine;
using Valhalla_Server_Shop;
using WardIsLove;

namespace ExampleHost
{
    /// <summary>
    /// The host's part: what the dedicated server, BepInEx and the players' clients do around the
    /// plug-in, on the stand-ins in stubs/. Everything here runs on the game thread, the thread
    /// that created the host; other threads hand work to it with Post or Call.
    /// </summary>
    public sealed class Host
    {
        public const string RequestRpc = "Valhalla PrivateNpc Request";
        private readonly ConcurrentQueue<Action> _calls = new ConcurrentQueue<Action>();
        private long _nextPeerUid = 100;

        /// <summary>
        /// A world under folder: BepInEx/ (BepInEx/config/ holds the config files), characters/
        /// (the ServerCharacters saves), and the server's adminlist.txt and bannedlist.txt. Players
        /// are given as steamid:name[:x,y,z].
        /// </summary>
        public Host(string folder, IEnumerable<string> players)
        {
            Paths.SetRoot(Path.Combine(folder, "BepInEx"));
            ServerCharacters.Utils.CharacterSavePath = Path.Combine(folder, "characters");
            Directory.CreateDirectory(ServerCharacters.Utils.CharacterSavePath);
            new ZNet(folder);
            new ZDOMan(1L);
            new ZRoutedRpc(true);
            Localization.Initialize();
            BuildPrefabs();

            var manager = new GameObject("BepInEx_Manager");
            Chainloader.Load(manager, typeof(MarketplacePlugin));
            Chainloader.Load(manager, typeof(WardIsLovePlugin));
            foreach (var player in players) Join(player);
            Plugin = (ValhallaServerShop)Chainloader.Load(manager, typeof(ValhallaServerShop));
        }

        public ValhallaServerShop Plugin { get; }

        private static void BuildPrefabs()
        {
            var scene = new ZNetScene();
            var objectDb = new ObjectDB();
            foreach (var (name, label, stack, quality) in new[] { ("Wood", "$item_wood", 50, 1), ("Stone", "$item_stone", 50, 1), ("Coins", "$item_coins", 999, 1), ("SwordIron", "$item_sword_iron", 1, 4) })
            {
                var item = Prefab(name).AddComponent<ItemDrop>();
                item.m_itemData.m_shared.m_name = label;
                item.m_itemData.m_shared.m_maxStackSize = stack;
                item.m_itemData.m_shared.m_maxQuality = quality;
                objectDb.m_items.Add(item.gameObject);
                scene.m_prefabs.Add(item.gameObject);
            }
            foreach (var (name, label) in new[] { ("Boar", "$enemy_boar"), ("Greyling", "$enemy_greyling") })
            {
                var creature = Prefab(name);
                creature.AddComponent<Character>().m_name = label;
                scene.m_prefabs.Add(creature);
            }

            var player = Prefab("Player");
            player.AddComponent<Player>().m_name = "Player";
            player.AddComponent<Skills>().m_skills.AddRange(new[]
            {
                new Skills.SkillDef { m_skill = Skills.SkillType.Swords, m_icon = Icon(new Color(0.8f, 0.1f, 0.1f, 1f), true) },
                new Skills.SkillDef { m_skill = Skills.SkillType.Axes, m_icon = Icon(new Color(0.1f, 0.6f, 0.2f, 1f), true) },
                // As on a server without graphics: the icon's pixels are not kept on the CPU.
                new Skills.SkillDef { m_skill = Skills.SkillType.Run, m_icon = Icon(new Color(0.2f, 0.3f, 0.9f, 1f), false) }
            });
            scene.m_prefabs.Add(player);
            var npc = Prefab("MarketPlaceNPC");
            npc.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Solid;
            scene.m_prefabs.Add(npc);
            scene.m_prefabs.Add(Prefab("Thorward"));
            scene.m_prefabs.Add(Prefab("MiniThorward"));
        }

        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            var view = prefab.AddComponent<ZNetView>();
            view.m_persistent = true;
            return prefab;
        }

        private static Sprite Icon(Color color, bool readable)
        {
            var texture = new Texture2D(16, 16) { name = "icon" };
            texture.SetPixels(Enumerable.Range(0, 256).Select(i => (i / 16 + i % 16) % 4 == 0 ? new Color(1f, 1f, 1f, 1f) : color).ToArray());
            texture.Apply(false, !readable);
            return Sprite.Create(texture, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
        }

        /// <summary>A player joins with the character object at x,y,z (0,0,0 when not given).</summary>
        public ZNetPeer Join(string spec)
        {
            var parts = spec.Split(':');
            var position = parts.Length > 2 ? ParseVector(parts[2]) : Vector3.zero;
            var character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
            var peer = new ZNetPeer(new ZSteamSocket(parts[0]), false) { m_uid = _nextPeerUid++, m_playerName = parts.Length > 1 ? parts[1] : parts[0], m_characterID = character.m_uid };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        public void Leave(string steamId)
        {
            var peer = Peer(steamId);
            ZNet.instance.m_peers.Remove(peer);
            var character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character != null) ZDOMan.instance.DestroyZDO(character);
        }

        public ZNetPeer Peer(string steamId) =>
            ZNet.instance.m_peers.FirstOrDefault(p => p.m_socket.GetHostName() == steamId) ?? throw new ArgumentException("No player " + steamId + " is online.");

        /// <summary>The player's client sends a private-NPC request: its values as "tag:value" texts (see ZPackage).</summary>
        public bool Request(string steamId, IEnumerable<string> values) =>
            ZRoutedRpc.instance.Receive(Peer(steamId).m_uid, RequestRpc, ZPackage.Parse(values));

        /// <summary>A ward (Thorward or MiniThorward) of owner at position; radius 0 leaves its range to WardIsLove.</summary>
        public ZDO PlaceWard(string owner, string prefab, Vector3 position, float radius)
        {
            var ward = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            ward.Set(ZDOVars.s_enabled, true);
            ward.Set("steamID", owner);
            ward.Set(prefab == "Thorward" ? "wardRadius" : "wardRadiusMini", radius);
            return ward;
        }

        public static Vector3 ParseVector(string text)
        {
            var v = text.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>One frame: the work handed to the game thread, then Update on every live behaviour.</summary>
        public void Tick()
        {
            while (_calls.TryDequeue(out var call)) call();
            MonoBehaviour.TickFrame();
        }

        public void Post(Action call) => _calls.Enqueue(call);

        /// <summary>Runs f on the game thread and waits for its result (call it from another thread).</summary>
        public T Call<T>(Func<T> f)
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { result.SetResult(f()); }
                catch (Exception ex) { result.SetException(ex); }
            });
            return result.Task.GetAwaiter().GetResult();
        }
    }
}
