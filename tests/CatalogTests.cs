/*
 * Tests the shop's prefab catalogue through the world fixture. A prefabs request must list items
 * and skills with Russian and English names. It must also write a skill's icon next to a matching
 * hash file, and warn about an unreadable icon only once. Another test sets the private refresh
 * time, reached by reflection, to zero and waits for the catalogue to be rebuilt. A third test
 * calls the icon exporter by name with sprites it must refuse or skip.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Valhalla_Server_Shop.Tests
{
    /// <summary>The prefab catalogue: items, skills and the skills' icons.</summary>
    [Collection("world")]
    public sealed class CatalogTests
    {
        private readonly World _world;
        public CatalogTests(World world) { _world = world; }

        private string Icons => Path.Combine(_world.BepInEx, "DiscordInventoryIcons");

        [Fact]
        public void PrefabsListItemsAndSkillsWithBothNamesAndExportTheIcons()
        {
            // The request is a JSON object whose Type picks the handler. The reply's ok flag must
            // be true before its items are read.
            var catalog = JObject.Parse(_world.Store("{\"Type\":\"prefabs\",\"ServerId\":1}"));
            Assert.True((bool)catalog["ok"]);
            // Maps each prefab to a (Russian, English) pair. ToDictionary throws on a repeated
            // prefab, so a duplicate entry also fails the test. Skills sit beside items under a
            // skill_ prefix, and Boar must not be listed.
            var items = catalog["items"].ToDictionary(i => (string)i["prefab"], i => ((string)i["nameRu"], (string)i["nameEn"]));
            Assert.Equal(("Железный меч", "Iron sword"), items["SwordIron"]);
            Assert.Equal(("Мечи", "Swords"), items["skill_Swords"]);
            Assert.Equal(("Бег", "Run"), items["skill_Run"]);
            Assert.False(items.ContainsKey("Boar"));

            // The exported icon is checked byte for byte. It must begin with a fixed eight-byte
            // header, and the .sha256 file beside it must hold the lowercase hex SHA-256 of
            // exactly these bytes.
            var png = File.ReadAllBytes(Path.Combine(Icons, "skill_Swords.png"));
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant(), File.ReadAllText(Path.Combine(Icons, "skill_Swords.sha256")));
            // The Run icon's texture is not readable: no file, one warning however often it is asked.
            _world.Store("{\"Type\":\"prefabs\",\"ServerId\":1}");
            // Assert.Single counts the matching warning lines across both prefabs requests. A
            // second warning for skill_Run fails the test, just as a written file does.
            Assert.False(File.Exists(Path.Combine(Icons, "skill_Run.png")));
            Assert.Single(File.ReadAllLines(Path.Combine(_world.BepInEx, "Wargm_server_log.txt")), l => l.StartsWith("[SkillCatalog] skill_Run: Skill texture is not CPU-readable"));
        }

        [Fact]
        public void CatalogIsRefreshedWhenItsTimeComes()
        {
            // The private static float is found by name. If the field is renamed, next is null and
            // the first SetValue throws, so the test fails instead of passing silently.
            var next = typeof(ValhallaServerShop).GetField("_nextPrefabCatalogRefresh", BindingFlags.NonPublic | BindingFlags.Static)!;
            // Runs on the world's thread. It adds an ObjectDB item and makes the refresh due at
            // once, after which the log must report 5 cached items.
            _world.Do(() =>
            {
                var resin = new GameObject("Resin");
                resin.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_resin";
                ObjectDB.instance.m_items.Add(resin);
                next.SetValue(null, 0f);
            });
            // Polls the log every 20 ms for up to five seconds, because the refresh happens on the
            // server's schedule rather than on this thread.
            var until = DateTime.UtcNow.AddSeconds(5);
            while (!_world.Log.Contains("[PrefabCatalog] Cached 5 ObjectDB items.") && DateTime.UtcNow < until) System.Threading.Thread.Sleep(20);
            Assert.Contains("[PrefabCatalog] Cached 5 ObjectDB items.", _world.Log);
            // After the refresh, the next one must be 25 to 30 seconds ahead of
            // realtimeSinceStartup. The lower bound leaves room for the time spent since the
            // refresh ran.
            Assert.InRange((float)next.GetValue(null)! - Time.realtimeSinceStartup, 25f, 30f);
        }

        /// <summary>
        /// Builds a size by size sprite. The texture is made at least 1 by 1, but the rect keeps
        /// the requested size, so Sprite(0, true) gives a zero-sized sprite. Apply's second
        /// argument set to true makes the texture no longer readable.
        /// </summary>
        private static Sprite Sprite(int size, bool readable)
        {
            var texture = new Texture2D(Math.Max(size, 1), Math.Max(size, 1));
            texture.Apply(false, !readable);
            return UnityEngine.Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        [Fact]
        public void SkillIconExportRefusesWhatItCannotWrite()
        {
            _world.Do(() =>
            {
                // Each call is a case the exporter must refuse: no sprite, a 0 by 0 sprite, a 2049
                // by 2049 sprite, and an unreadable texture.
                World.Invoke("ExportSkillIcon", "skill_None", null);
                World.Invoke("ExportSkillIcon", "skill_Empty", Sprite(0, true));
                World.Invoke("ExportSkillIcon", "skill_Huge", Sprite(2049, true));
                World.Invoke("ExportSkillIcon", "skill_Hidden", Sprite(8, false));
            });
            // No refused key may leave a file of any extension behind.
            Assert.Empty(Directory.GetFiles(Icons, "skill_None*").Concat(Directory.GetFiles(Icons, "skill_Empty*")).Concat(Directory.GetFiles(Icons, "skill_Huge*")).Concat(Directory.GetFiles(Icons, "skill_Hidden*")));
            Assert.Contains("[SkillCatalog] skill_Empty: Unsupported skill sprite dimensions.", _world.Log);
            Assert.Contains("[SkillCatalog] skill_Huge: Unsupported skill sprite dimensions.", _world.Log);
            Assert.Contains("[SkillCatalog] skill_Hidden: Skill texture is not CPU-readable", _world.Log);

            // The same sprite is written once; another sprite under the key is written again.
            var sprite = Sprite(4, true);
            var path = Path.Combine(Icons, "skill_Once.png");
            _world.Do(() => World.Invoke("ExportSkillIcon", "skill_Once", sprite));
            // The file is deleted, yet exporting the same sprite again must not recreate it. So
            // the exporter goes by what it has already exported for this key and sprite, not by
            // the disk. A new sprite object under the same key is written again.
            File.Delete(path);
            _world.Do(() => World.Invoke("ExportSkillIcon", "skill_Once", sprite));
            Assert.False(File.Exists(path));
            _world.Do(() => World.Invoke("ExportSkillIcon", "skill_Once", Sprite(4, true)));
            Assert.True(File.Exists(path));
        }
    }
}
