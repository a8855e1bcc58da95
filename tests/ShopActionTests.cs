/*
 * Drives shop purchases end to end through the shared World. Each test sends a CSV or JSON request
 * to the legacy port, or a typed delivery to the store port. It then checks the answer and what
 * changed in the world, the config files or the captured console output. All tests share one
 * world, so object counts are taken before each call and only the difference is checked. Each
 * typed delivery uses its own DeliveryId, because a repeated id is not given again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Valhalla_Server_Shop.Tests
{
    /// <summary>The shop actions through the legacy port and typed store deliveries.</summary>
    [Collection("world")]
    public sealed class ShopActionTests
    {
        /// <summary>
        /// A Steam ID that World never joins, so no online player matches it.
        /// </summary>
        private const string Offline = "76561190000000030";
        private readonly World _world;
        public ShopActionTests(World world) { _world = world; }

        /// <summary>
        /// Builds a delivery for server 1 with one item line and returns the store port's raw
        /// answer, "True" or "False".
        /// </summary>
        private string Deliver(long id, string player, string item, int count, bool gift = false, string message = null) =>
            _world.Store(new JObject
            {
                ["Type"] = "delivery", ["ServerId"] = 1, ["DeliveryId"] = id, ["Player"] = player, ["IsGift"] = gift, ["GiftMessage"] = message,
                ["Items"] = new JArray(new JObject { ["Item"] = item, ["Count"] = count })
            }.ToString());

        [Fact]
        public void CsvGivesItemsInStacksAndSendsTheReward()
        {
            int before = _world.Objects("Wood").Length;
            _world.ClearOutput();
            Assert.Equal("True", _world.Legacy($"{World.Bob},valh_wood,120,2"));
            // Only objects added since the count are kept. The expected stacks show 120 wood split
            // into 50, 50 and 20, and that split done twice.
            var drops = _world.Objects("Wood").Skip(before).ToArray();
            Assert.Equal(new[] { 50, 50, 20, 50, 50, 20 }, drops.Select(z => z.GetInt(ZDOVars.s_stack)));
            Assert.Single(_world.Output, l => l.StartsWith("rpc ServerCharacters IngameMessage -> " + World.Bob) && l.Contains("Вы получили награду!"));
        }

        [Fact]
        public void JsonObjectSpawnsCreaturesOfTheSuffixLevel()
        {
            int before = _world.Objects("Boar").Length;
            Assert.Equal("True", _world.Legacy($"{{\"Player\":\"{World.Alice}\",\"Item\":\"Boar:3\",\"Count\":2}}"));
            var boars = _world.Objects("Boar").Skip(before).ToArray();
            Assert.Equal(2, boars.Length);
            Assert.All(boars, b => Assert.Equal(3, b.GetInt(ZDOVars.s_level)));
            // Alice stands at 1000,0,1000 in World, so the boars spawn at her position.
            Assert.All(boars, b => Assert.Equal(1000f, b.m_position.x));
        }

        [Fact]
        public void QualitySuffixAndPlayerName()
        {
            // The player is named "Ali" rather than given by Steam ID, and the z of 1000 below
            // places the sword at Alice.
            Assert.Equal("True", _world.Legacy("{\"Player\":\"Ali\",\"Item\":\"valh_SwordIron:4\",\"Count\":1}"));
            var sword = _world.Objects("SwordIron").Last();
            Assert.Equal(4, sword.GetInt(ZDOVars.s_quality));
            Assert.Equal(1000f, sword.m_position.z);
        }

        [Fact]
        public void JsonArraySucceedsOnlyWhenEveryItemDoes()
        {
            Assert.Equal("True", _world.Legacy($"[{{\"Player\":\"{World.Bob}\",\"Item\":\"Stone\",\"Count\":1}},{{\"Player\":\"{World.Bob}\",\"Item\":\"Greyling\",\"Count\":1}}]"));
            int stones = _world.Objects("Stone").Length;
            Assert.Equal("False", _world.Legacy($"[{{\"Player\":\"{World.Bob}\",\"Item\":\"Stone\",\"Count\":1}},{{\"Player\":\"{World.Bob}\",\"Item\":\"Nothing\",\"Count\":1}}]"));
            // The stone before the unknown item is still given, even though the array answers
            // False.
            Assert.Equal(stones + 1, _world.Objects("Stone").Length);
        }

        [Fact]
        public void AnOfflinePlayerGetsNothing()
        {
            int before = _world.Objects("Wood").Length;
            Assert.Equal("False", _world.Legacy($"{Offline},valh_wood,1,1"));
            Assert.Equal("False", Deliver(7301, Offline, "Boar", 1));
            Assert.Equal(before, _world.Objects("Wood").Length);
        }

        [Fact]
        public void VipAndBattlePassAddTheSteamId()
        {
            var vip = Path.Combine(_world.Config, "Marketplace", "MarketPlace.cfg");
            var battlePass = Path.Combine(_world.Config, "Battlepass", "Battlepass.cfg");
            // The placeholder value is replaced by Bob's ID. The battle pass list already holds
            // one ID, so Bob is appended after a comma.
            ShopFiles.Write(_world, vip, "[Main]\nVIPplayersList = User IDs\n");
            ShopFiles.Write(_world, battlePass, "[General]\nPremium Users = 76561190000000011\n");

            Assert.Equal("True", Deliver(7101, World.Bob, "valh_vip", 1));
            Assert.Contains("VIPplayersList = " + World.Bob, File.ReadAllLines(vip));
            Assert.Contains(World.Bob + " : <color=#00ffff>💕", File.ReadAllLines(Path.Combine(_world.Config, "Marketplace", "PlayerTags", "PlayerTags.cfg")));
            Assert.Equal("True", Deliver(7102, World.Bob, "valh_battlepass", 1));
            Assert.Contains("Premium Users = 76561190000000011, " + World.Bob, File.ReadAllLines(battlePass));
        }

        [Fact]
        public void SkillIsRaisedThroughServerCharacters()
        {
            _world.ClearOutput();
            Assert.Equal("True", Deliver(7201, World.Alice, "skill_Swords", 40));
            // The skill is recorded under the character name, not the Steam ID, with the bought
            // count as its value.
            Assert.Equal(40, ServerCharacters.ServerSide.RaisedSkills["Alice"]["Swords"]);
            Assert.Contains(_world.Output, l => l.StartsWith("rpc ServerCharacters RaiseSkill -> " + World.Alice));
        }

        [Fact]
        public void UnbanRemovesTheSteamIdFromTheBanList()
        {
            var banned = Path.Combine(_world.Folder, "bannedlist.txt");
            // Another ID comes first, so the check below shows that only the matching line is
            // removed.
            File.WriteAllLines(banned, new[] { "76561190000000031", Offline });
            Assert.Equal("True", Deliver(7401, Offline, "valh_unban", 1));
            Assert.Equal(new[] { "76561190000000031" }, File.ReadAllLines(banned));
            // Unbanning an ID that is already off the list still answers True.
            Assert.Equal("True", _world.Legacy($"{Offline},valh_unban,1,1"));
        }

        [Fact]
        public void DeliveryIsDoneOnceAndAnUnknownItemFails()
        {
            int before = _world.Objects("Coins").Length;
            Assert.Equal("True", Deliver(7501, World.Bob, "valh_coins", 10));
            // The repeat answers True but gives nothing: the count below rises by one object.
            Assert.Equal("True", Deliver(7501, World.Bob, "valh_coins", 10));
            Assert.Equal(before + 1, _world.Objects("Coins").Length);
            Assert.Equal("False", Deliver(7502, World.Bob, "valh_dragon_egg", 1));

            // A retry of a delivery whose second item failed does not give the first one again.
            var partly = new JObject
            {
                ["Type"] = "delivery", ["ServerId"] = 1, ["DeliveryId"] = 7503, ["Player"] = World.Bob,
                ["Items"] = new JArray(new JObject { ["Item"] = "Coins", ["Count"] = 3 }, new JObject { ["Item"] = "valh_dragon_egg", ["Count"] = 1 })
            }.ToString();
            Assert.Equal("False", _world.Store(partly));
            Assert.Equal("False", _world.Store(partly));
            // The retry adds nothing, so items given before a failure are not given again. Only
            // the first attempt's coins add one object, which makes before + 2.
            Assert.Equal(before + 2, _world.Objects("Coins").Length);
        }

        [Fact]
        public async Task AnActionTheGameThreadDidNotTakeInTimeIsNotDoneLater()
        {
            int before = _world.Objects("Stone").Length;
            // A long sleep passed through World.Do on a pool thread keeps the host busy. The 200
            // ms pause lets that sleep start before the delivery is sent.
            var stall = Task.Run(() => _world.Do(() => Thread.Sleep(TimeSpan.FromSeconds(112))));
            Thread.Sleep(200);
            Assert.Equal("False", Deliver(7701, World.Bob, "Stone", 1));
            await stall;
            Thread.Sleep(200);
            // No stone appears after the stall ends, so the refused delivery is not carried out
            // later.
            Assert.Equal(before, _world.Objects("Stone").Length);
        }

        [Fact]
        public void GiftSendsTheCleanedMessage()
        {
            _world.ClearOutput();
            Assert.Equal("True", Deliver(7601, World.Alice, "Coins", 5, gift: true, message: "Happy <b>day</b>\n\tfriend"));
            // Angle brackets become ‹ and ›, and the newline and tab fold into one space: "Happy
            // <b>day</b>\n\tfriend" arrives as "Happy ‹b›day‹/b› friend".
            Assert.Contains(_world.Output, l => l.StartsWith("rpc ServerCharacters IngameMessage -> " + World.Alice) && l.Contains("Happy ‹b›day‹/b› friend"));
            Assert.Contains(_world.Output, l => l.StartsWith("routed ChatMessage -> " + World.Alice) && l.Contains("Вам подарок из магазина! Сообщение: Happy ‹b›day‹/b› friend"));
        }
    }
}
