using BepInEx;
using System;
using System.Linq;
using UnityEngine;

namespace Valhalla_Server_Shop
{
    public partial class ValhallaServerShop : BaseUnityPlugin
    {
        /// <summary>
        /// Store keys carry a "valh_" prefix (valh_wood); the game's prefab is named without it.
        /// </summary>
        private static string StorePrefabName(string prefab)
        {
            return prefab.StartsWith("valh_", StringComparison.OrdinalIgnoreCase) ? prefab.Substring("valh_".Length) : prefab;
        }

        private static ZDO FindCharacterZdo(string player, string action, out ZNetPeer targetPeer)
        {
            targetPeer = FindPeer(player);
            var zdo = targetPeer == null ? null : ZDOMan.instance?.GetZDO(targetPeer.m_characterID);
            if (zdo == null)
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [{action}] Player {player} not found online");
            return zdo;
        }

        /// <summary>
        /// Drops count items of an ObjectDB prefab at the player's character, in stacks of the
        /// item's stack size, each of that quality level. False when the prefab is no item or the player
        /// is not online.
        /// </summary>
        private static bool Give(string player, string prefab, int count, int level, bool showMessage)
        {
            string name = StorePrefabName(prefab);
            var item = ObjectDB.instance?.m_items.FirstOrDefault(x => x != null && x.GetComponent<ItemDrop>() != null && string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            if (item == null) return false;
            var character = FindCharacterZdo(player, "Give", out _);
            if (character == null) return false;

            int stackSize = Mathf.Max(1, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            for (int left = count; left > 0; left -= stackSize)
            {
                var drop = ZDOMan.instance.CreateNewZDO(character.m_position + Vector3.up, item.name.GetStableHashCode());
                drop.Set(ZDOVars.s_stack, Math.Min(left, stackSize));
                drop.Set(ZDOVars.s_quality, level);
                ZDOMan.instance.ForceSendZDO(drop.m_uid);
            }
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Give] {count} x {item.name} (quality {level}) to {player}");
            return true;
        }

        /// <summary>
        /// Spawns count creatures of a ZNetScene prefab at the player's character, each of the
        /// given level. False when the prefab is no creature or the player is not online.
        /// </summary>
        private static bool Spawn(string player, string prefab, int count, int level, bool showMessage)
        {
            var creature = ZNetScene.instance?.GetPrefab(StorePrefabName(prefab));
            if (creature == null || creature.GetComponent<Character>() == null) return false;
            var character = FindCharacterZdo(player, "Spawn", out _);
            if (character == null) return false;

            for (int i = 0; i < count; i++)
            {
                var spawned = ZDOMan.instance.CreateNewZDO(character.m_position + Vector3.forward * 2f, creature.name.GetStableHashCode());
                spawned.Set(ZDOVars.s_level, level);
                ZDOMan.instance.ForceSendZDO(spawned.m_uid);
            }
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Spawn] {count} x {creature.name} (level {level}) at {player}");
            return true;
        }

        /// <summary>
        /// valh_unban: the SteamID given in the request leaves the server's ban list.
        /// </summary>
        private static bool UnbanPlayer(string player, string pref)
        {
            if (!pref.Contains("valh_unban")) return false;

            var steamId = ResolveSteamId(player, FindPeer(player));
            if (string.IsNullOrWhiteSpace(steamId) || ZNet.instance == null)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [UnbanPlayer] Player {player} not found");
                return false;
            }

            if (!ZNet.instance.Banned.Contains(steamId))
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [UnbanPlayer] SteamID {steamId} is not banned");
                return true;
            }

            ZNet.instance.Unban(steamId);
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [UnbanPlayer] SteamID {steamId} removed from the ban list");
            return true;
        }
    }
}
