/*
 * Tests the world's players, entitlements and characters requests, the valh_playerdelete delivery
 * that resets a character, and the private-NPC log. Saves are written straight into the
 * ServerCharacters save folder. The archive folder under BepInEx is created or removed to steer
 * each case. The characters reply gives each save a key and fingerprint that the reset delivery
 * must send back. Replies are JSON except for deliveries, which answer with the text True or
 * False. Outcomes are also checked in the shared log.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Valhalla_Server_Shop.Tests
{
    /// <summary>Roster, entitlements, the characters list and the character reset, with the logs.</summary>
    [Collection("world")]
    public sealed class CharacterTests
    {
        private const string Carl = "76561190000000005";
        private readonly World _world;
        public CharacterTests(World world) { _world = world; }

        private string Saves => ServerCharacters.Utils.CharacterSavePath;
        private string Archive => Path.Combine(_world.BepInEx, "CharacterResetArchive");

        [Fact]
        public void PlayersListsTheOnlineRoster()
        {
            var roster = JObject.Parse(_world.Store("{\"Type\":\"players\",\"ServerId\":1}"))["roster"];
            Assert.Contains(roster, p => (string)p["SteamId"] == World.Bob && (string)p["Name"] == "Bob");
            Assert.Contains(roster, p => (string)p["SteamId"] == World.Alice && (string)p["Name"] == "Alice");
        }

        [Fact]
        public void EntitlementsReadTheConfigListsAndTheBans()
        {
            // Deleting the Battlepass config first makes the request fail with an error. The later
            // success therefore rests on the file this test writes.
            var battlePass = Path.Combine(_world.Config, "Battlepass", "Battlepass.cfg");
            if (File.Exists(battlePass)) File.Delete(battlePass);
            var missing = JObject.Parse(_world.Store("{\"Type\":\"entitlements\",\"ServerId\":1}"));
            Assert.False((bool)missing["ok"]);
            Assert.False(string.IsNullOrEmpty((string)missing["error"]));

            // Premium Users holds two ids followed by the words User IDs. Only the two ids may
            // come back, so entries that are not ids are dropped.
            ShopFiles.Write(_world, battlePass, "[General]\nPremium Users = 76561190000000011, 76561190000000012, User IDs\n");
            ShopFiles.Write(_world, Path.Combine(_world.Config, "Marketplace", "MarketPlace.cfg"), "[Main]\nVIPplayersList = 76561190000000013\n");
            // The ban list starts with a // comment line, and only the id below it may be
            // reported.
            File.WriteAllText(Path.Combine(_world.Folder, "bannedlist.txt"), "// banned\n76561190000000014\n");
            var snapshot = JObject.Parse(_world.Store("{\"Type\":\"entitlements\",\"ServerId\":1}"));
            Assert.True((bool)snapshot["ok"]);
            Assert.Equal(new[] { "76561190000000011", "76561190000000012" }, snapshot["battlePassSteamIds"].Values<string>());
            Assert.Equal(new[] { "76561190000000013" }, snapshot["vipSteamIds"].Values<string>());
            Assert.Equal(new[] { "76561190000000014" }, snapshot["bannedSteamIds"].Values<string>());
        }

        /// <summary>
        /// Writes a .fch save, and optionally its .fch.old, dated five minutes back so that neither
        /// counts as recently written when a reset runs.
        /// </summary>
        private string SaveCharacter(string steamId, string name, bool withOld = true)
        {
            var path = Path.Combine(Saves, $"Steam_{steamId}_{name}.fch");
            File.WriteAllText(path, "profile of " + name);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-5));
            if (withOld) File.WriteAllText(path + ".old", "older profile of " + name);
            if (withOld) File.SetLastWriteTimeUtc(path + ".old", DateTime.UtcNow.AddMinutes(-5));
            return path;
        }

        /// <summary>
        /// The characters reply is a pair: Item1 tells whether the archive folder exists and Item2
        /// holds the characters. First throws if no character has this SteamID and name.
        /// </summary>
        private JObject Character(string steamId, string name)
        {
            var reply = JObject.Parse(_world.Store("{\"Type\":\"characters\",\"ServerId\":1}"));
            return (JObject)reply["Item2"].First(c => (string)c["steamId"] == steamId && (string)c["name"] == name);
        }

        /// <summary>
        /// Sends a valh_playerdelete delivery that names the character by the key and fingerprint
        /// from the list. The buyer defaults to the player and the gift flag to false; the refusal
        /// test varies both.
        /// </summary>
        private string Reset(long deliveryId, string player, JObject character, string buyer = null, bool gift = false) =>
            _world.Store(new JObject
            {
                ["Type"] = "delivery", ["ServerId"] = 1, ["DeliveryId"] = deliveryId, ["Player"] = player, ["BuyerSteamId"] = buyer ?? player,
                ["CharacterKey"] = character["key"], ["CharacterFingerprint"] = character["fingerprint"], ["IsGift"] = gift,
                ["Items"] = new JArray(new JObject { ["Item"] = "valh_playerdelete", ["Count"] = 1 })
            }.ToString());

        [Fact]
        public void CharactersListTheSavesAndWhetherTheArchiveExists()
        {
            SaveCharacter(Carl, "Carl");
            // A save whose id is too short and an empty save must both be left out of the list,
            // while Carl's valid save appears.
            File.WriteAllText(Path.Combine(Saves, "Steam_123_Short.fch"), "not a SteamID64");
            File.WriteAllText(Path.Combine(Saves, "Steam_76561190000000008_Empty.fch"), "");
            // With the archive folder removed, Item1 must be false. Creating the folder turns it
            // true.
            if (Directory.Exists(Archive)) Directory.Delete(Archive, true);
            var before = JObject.Parse(_world.Store("{\"Type\":\"characters\",\"ServerId\":1}"));
            Assert.False((bool)before["Item1"]);
            Assert.DoesNotContain(before["Item2"], c => (string)c["name"] == "Short" || (string)c["name"] == "Empty");
            Assert.Contains(before["Item2"], c => (string)c["name"] == "Carl");

            Directory.CreateDirectory(Archive);
            var after = JObject.Parse(_world.Store("{\"Type\":\"characters\",\"ServerId\":1}"));
            Assert.True((bool)after["Item1"]);
            var carl = Character(Carl, "Carl");
            // Both the key and the fingerprint must be 64 characters long.
            Assert.Equal(64, ((string)carl["key"]).Length);
            Assert.Equal(64, ((string)carl["fingerprint"]).Length);
        }

        [Fact]
        public void ResetArchivesTheChosenSaveOnce()
        {
            const string Dora = "76561190000000006";
            var save = SaveCharacter(Dora, "Dora");
            Directory.CreateDirectory(Archive);
            // Plants a cached profile for Dora so the test can check that the reset drops it.
            ServerCharacters.Utils.Cache.profiles[new ServerCharacters.ProfileName { id = "Steam_" + Dora, name = "Dora" }] = new byte[1];
            var dora = Character(Dora, "Dora");

            // The first reset moves the save and its .old into Archive/9001, next to a receipt
            // marked complete, and drops Dora's cached profile. Repeating delivery 9001 still
            // answers True, although nothing is left to move.
            Assert.Equal("True", Reset(9001, Dora, dora));
            var dir = Path.Combine(Archive, "9001");
            Assert.True(File.Exists(Path.Combine(dir, "Steam_" + Dora + "_Dora.fch")));
            Assert.True(File.Exists(Path.Combine(dir, "Steam_" + Dora + "_Dora.fch.old")));
            Assert.False(File.Exists(save));
            Assert.True((bool)JObject.Parse(File.ReadAllText(Path.Combine(dir, "receipt.json")))["complete"]);
            Assert.DoesNotContain(ServerCharacters.Utils.Cache.profiles.Keys, k => k.id == "Steam_" + Dora);
            Assert.Equal("True", Reset(9001, Dora, dora));
            Assert.Contains("[CharacterReset] Archived selected fch/fch.old; delivery=9001", _world.Log);
        }

        [Fact]
        public void ResetIsRefusedOnlineAsGiftForAnotherBuyerAndForAChangedSave()
        {
            Directory.CreateDirectory(Archive);
            SaveCharacter(World.Bob, "Bob");
            // Bob is online in the world, so resetting his character must be refused.
            Assert.Equal("False", Reset(9101, World.Bob, Character(World.Bob, "Bob")));

            const string Erik = "76561190000000007";
            // Erik's save is listed without a .old file.
            var save = SaveCharacter(Erik, "Erik", withOld: false);
            var erik = Character(Erik, "Erik");
            // A gift, and a buyer other than the player, are each refused.
            Assert.Equal("False", Reset(9102, Erik, erik, gift: true));
            Assert.Equal("False", Reset(9103, Erik, erik, buyer: Carl));
            // A .old file written after the listing changes the character. Delivery 9104 is then
            // refused with the changed-or-not-owned message, and the save stays in place.
            File.WriteAllText(save + ".old", "appeared since the list");
            Assert.Equal("False", Reset(9104, Erik, erik));
            Assert.True(File.Exists(save));
            Assert.Contains("[CharacterReset] Refused delivery=9104: Character changed or is not owned by the buyer.", _world.Log);
        }

        [Fact]
        public void PrivateNpcLinesGoToTheirOwnLogToo()
        {
            // Every line of PrivateNpc.log that contains " [" must carry the PrivateNpc tag. Lines
            // without it are not checked.
            var privateNpcLog = File.ReadAllLines(Path.Combine(_world.BepInEx, "PrivateNpc.log"));
            Assert.NotEmpty(privateNpcLog);
            Assert.All(privateNpcLog.Where(l => l.Contains(" [")), l => Assert.Contains("[PrivateNpc]", l));
            Assert.Contains("[PrivateNpc] RPC зарегистрирован", _world.Log);
            Assert.Contains("listener started on", _world.Log);
        }
    }
}
