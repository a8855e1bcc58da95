/*
 * Writes and reads Marketplace territory entries for zones that players buy. BuyZone finds the
 * buyer's character and fills in a template with BuildZoneConfig. It appends the result to the
 * private-zone config file in the Territories folder, then points the buyer's private NPCs at the
 * zone and messages the buyer. TryGetPrivateZonePosition reads that file back to find where an
 * owner's zone lies, and ReadMapZoneRadius takes the radius out of an entry's text. Template files
 * are only created when absent, and a failure to create one is logged, not thrown.
 */
using BepInEx;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Valhalla_Server_Shop
{
    public partial class ValhallaServerShop : BaseUnityPlugin
    {
        /// <summary>
        /// A territory entry as Marketplace reads it: "[Name]", the shape, "x, z, radius", then
        /// "Owners: id,id".
        /// </summary>
        private const string DefaultPrivateZoneTemplate = "[Private zone {{owner_name}}]\nCircle\n{{x}}, {{z}}, {{radius}}\nOwners: {{owner}}\n";
        private const string DefaultMapZoneTemplate = "[Map zone {{owner_name}}]\nCircle\n{{x}}, {{z}}, {{radius}}\nOwners: {{owner}}\n";
        /// <summary>The shape line and the "x, z, radius" line under it.</summary>
        private const string ZoneShapePattern = @"(?m)^\s*(?:Circle|Square)\s*\r?\n\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)";

        /// <summary>
        /// The template files and the private-zone config file all share this folder under
        /// BepInEx's config path.
        /// </summary>
        private static string GetPrivateZoneTerritoriesFolder()
        {
            return Path.Combine(Paths.ConfigPath, "Marketplace", "Configs", "Territories");
        }

        private static void EnsurePrivateZoneTemplateFile() => EnsureZoneTemplateFile(PrivateZoneTemplateFile, DefaultPrivateZoneTemplate);

        private static void EnsureMapZoneTemplateFile() => EnsureZoneTemplateFile(MapZoneTemplateFile, DefaultMapZoneTemplate);

        private static void EnsureZoneTemplateFile(string fileName, string defaultTemplate)
        {
            var path = Path.Combine(GetPrivateZoneTerritoriesFolder(), fileName);
            try
            {
                Directory.CreateDirectory(GetPrivateZoneTerritoriesFolder());
                // An existing template is never overwritten, so edits made to it are kept.
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, defaultTemplate, new UTF8Encoding(false));
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Zones] Template created: {path}");
                }
            }
            catch (Exception ex)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Zones] Template could not be created: {path}: {ex.Message}");
            }
        }

        /// <summary>
        /// The template filled in, with a blank line before it so that appended entries stay
        /// apart. A missing or empty template file gives the default one.
        /// </summary>
        private static string BuildZoneConfig(string templateFile, string defaultTemplate, string ownerName, string ownerSteamId, Vector3 position, float radius)
        {
            var path = Path.Combine(GetPrivateZoneTerritoriesFolder(), templateFile);
            var template = File.Exists(path) ? File.ReadAllText(path) : "";
            // A template file holding only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(template)) template = defaultTemplate;
            // Trim drops the template's own line ends, so each entry gets exactly one leading and
            // one trailing newline. Numbers keep at most two decimals. For example, x 12.5, z -7
            // and radius 50 become "12.5", "-7" and "50". A null name or id becomes empty.
            return "\n" + template.Trim()
                .Replace("{{owner_name}}", ownerName ?? "")
                .Replace("{{owner}}", ownerSteamId ?? "")
                .Replace("{{x}}", position.x.ToString("0.##", CultureInfo.InvariantCulture))
                .Replace("{{z}}", position.z.ToString("0.##", CultureInfo.InvariantCulture))
                .Replace("{{radius}}", radius.ToString("0.##", CultureInfo.InvariantCulture)) + "\n";
        }

        private static string BuildMapZoneConfig(string player, string ownerName, string ownerSteamId, Vector3 position)
        {
            // A blank owner name falls back to the player text. The radius is always
            // DefaultMapZoneRadius.
            return BuildZoneConfig(MapZoneTemplateFile, DefaultMapZoneTemplate, string.IsNullOrWhiteSpace(ownerName) ? player : ownerName, ownerSteamId, position, DefaultMapZoneRadius);
        }

        private static float ReadMapZoneRadius(string definition, float defaultRadius)
        {
            var match = Regex.Match(definition ?? "", ZoneShapePattern);
            // Group 3 is the radius. For "Circle\n10, 20, 35" this gives 35. A null definition, no
            // match or an unparsable number gives defaultRadius.
            return match.Success && float.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var radius) ? radius : defaultRadius;
        }

        /// <summary>
        /// The owner's private zone in TerritoryWargm.cfg (the last one where several are listed),
        /// at the zone's ground height.
        /// </summary>
        private static bool TryGetPrivateZonePosition(string ownerId, out Vector3 position)
        {
            position = Vector3.zero;
            var owner = (ownerId ?? "").Trim();
            var path = Path.Combine(GetPrivateZoneTerritoriesFolder(), PrivateZoneConfigFile);
            // A blank owner or a missing file returns false, with the position left at zero.
            if (owner.Length == 0 || !File.Exists(path)) return false;

            var found = false;
            // The text splits before every line that starts with "[", and the lookahead keeps the
            // bracket in the chunk. Each chunk is then one entry, plus any text before the first
            // header.
            foreach (var entry in Regex.Split(File.ReadAllText(path), @"(?m)^(?=\s*\[)"))
            {
                var shape = Regex.Match(entry, ZoneShapePattern);
                var owners = Regex.Match(entry, @"(?m)^\s*Owners\s*:(.*)$");
                // Owner ids match exactly after trimming, so "Owners: 111, 222" matches 222 but
                // not " 22".
                if (!shape.Success || !owners.Success || !owners.Groups[1].Value.Split(',').Any(id => id.Trim() == owner)) continue;
                position = new Vector3(float.Parse(shape.Groups[1].Value, CultureInfo.InvariantCulture), PrivateZoneGroundHeight, float.Parse(shape.Groups[2].Value, CultureInfo.InvariantCulture));
                found = true;
            }
            return found;
        }

        /// <summary>
        /// valh_zone: the buyer's private zone around the buyer, of PrivateZoneRadius, appended to
        /// TerritoryWargm.cfg; the buyer's private NPCs then offer a teleport to it.
        /// </summary>
        private static bool BuyZone(string player, string pref)
        {
            // Both checks ignore case. "valh_zone_map" prefs also start with "valh_zone", so they
            // are turned away here explicitly.
            if (!pref.StartsWith("valh_zone", StringComparison.OrdinalIgnoreCase) || pref.StartsWith("valh_zone_map", StringComparison.OrdinalIgnoreCase))
                return false;

            var zdo = FindCharacterZdo(player, "BuyZone", out var targetPeer);
            // When the player is offline, nothing is written and the result is false.
            if (zdo == null) return false;

            // The owner id is the peer's socket host name. The Owners line carries this id, and
            // TryGetPrivateZonePosition matches against it.
            var ownerSteamId = targetPeer.m_socket.GetHostName();
            // Only x and z come from the character. The height is fixed to the same ground height
            // that TryGetPrivateZonePosition reports.
            var position = new Vector3(zdo.m_position.x, PrivateZoneGroundHeight, zdo.m_position.z);
            // AppendAllText does not create folders, so the folder is created first.
            Directory.CreateDirectory(GetPrivateZoneTerritoriesFolder());
            // Each purchase appends another entry. A second purchase adds a second zone, and the
            // later entry is the one TryGetPrivateZonePosition returns.
            File.AppendAllText(Path.Combine(GetPrivateZoneTerritoriesFolder(), PrivateZoneConfigFile),
                BuildZoneConfig(PrivateZoneTemplateFile, DefaultPrivateZoneTemplate, targetPeer.m_playerName, ownerSteamId, position, PrivateZoneRadius));
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZone] Private zone created for {player} at {position}");

            // This runs only after the entry is in the file, so the NPCs get the position that was
            // just written.
            PrivateNpcShop.ApplyZoneTeleportToOwnedNpcs(ownerSteamId, position);
            targetPeer.m_rpc.Invoke("ServerCharacters IngameMessage",
                "<color=green>[WARGM]</color> <color=white>Ваша приватная зона успешно создана!</color>");
            return true;
        }
    }
}
