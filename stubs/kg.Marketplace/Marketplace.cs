// Stand-in for the Marketplace mod (assembly kg.Marketplace): its plug-in, the territories it
// reads from the territory config files, and its server-side dialogue loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace kg.Marketplace
{
    [BepInPlugin("MarketplaceAndServerNPCs", "Marketplace", "9.0.0")]
    public class MarketplacePlugin : BaseUnityPlugin
    {
        public static string ConfigsFolder => Path.Combine(Paths.ConfigPath, "Marketplace", "Configs");

        /// <summary>A config file's lines, trimmed, without blank lines and # comments.</summary>
        internal static IEnumerable<string> ConfigLines(string file) =>
            File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"));
    }
}

namespace Marketplace.Modules.TerritorySystem
{
    /// <summary>
    /// A territory file holds entries of three lines: "[Name]", the shape (Circle or Square), and
    /// "x, z, radius". Lines starting with # and any further lines of an entry are not read here.
    /// </summary>
    public static class TerritorySystem_DataTypes
    {
        public static readonly SyncedTerritories SyncedTerritoriesData = new SyncedTerritories();

        public sealed class SyncedTerritories
        {
            /// <summary>The territories as the files under Configs/Territories hold them now.</summary>
            public SyncData Value
            {
                get
                {
                    var data = new SyncData();
                    var folder = Path.Combine(kg.Marketplace.MarketplacePlugin.ConfigsFolder, "Territories");
                    if (!Directory.Exists(folder)) return data;
                    foreach (var file in Directory.GetFiles(folder, "*.cfg").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        var lines = kg.Marketplace.MarketplacePlugin.ConfigLines(file).ToList();
                        for (int i = 0; i + 2 < lines.Count; i++)
                        {
                            var header = Regex.Match(lines[i], @"^\[(.+)\]$");
                            var numbers = lines[i + 2].Split(',').Select(n => float.TryParse(n.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
                            if (!header.Success || !Enum.TryParse(lines[i + 1], true, out TerritoryType type) || numbers.Length != 3 || numbers.Any(float.IsNaN)) continue;
                            data.Territories.Add(new Territory { Name = header.Groups[1].Value, Type = type, X = numbers[0], Z = numbers[1], Radius = numbers[2] });
                        }
                    }
                    return data;
                }
            }
        }

        public sealed class SyncData
        {
            public List<Territory> Territories = new List<Territory>();
        }

        public enum TerritoryType
        {
            Circle,
            Square
        }

        public sealed class Territory
        {
            public string Name;
            public TerritoryType Type;
            public float X, Z, Radius;

            public bool IsInside(Vector3 point)
            {
                float dx = point.x - X, dz = point.z - Z;
                return Type == TerritoryType.Circle ? dx * dx + dz * dz <= Radius * Radius : Math.Abs(dx) <= Radius && Math.Abs(dz) <= Radius;
            }
        }
    }
}

namespace Marketplace.Modules.Dialogues
{
    public static class Dialogues_Main_Server
    {
        /// <summary>Every dialogue section read from the .cfg files under Configs/Dialogues: uid to its lines.</summary>
        public static readonly Dictionary<string, List<string>> Dialogues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private static void ReadDialoguesData()
        {
            Dialogues.Clear();
            var folder = Path.Combine(kg.Marketplace.MarketplacePlugin.ConfigsFolder, "Dialogues");
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder, "*.cfg", SearchOption.AllDirectories))
            {
                List<string> section = null;
                foreach (var line in kg.Marketplace.MarketplacePlugin.ConfigLines(file))
                {
                    var header = Regex.Match(line, @"^\[([^\]]+)\]$");
                    if (header.Success) Dialogues[header.Groups[1].Value.Replace(" ", "")] = section = new List<string>();
                    else section?.Add(line);
                }
            }
        }
    }
}
