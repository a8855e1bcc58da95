/*
 * Checks buying map zones and private zones. Each test joins players far apart, places wards,
 * sends a zone purchase over the legacy port, and checks the answer, the printed refusal or the
 * written territory file. Private plug-in helpers are checked directly through World.Invoke.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Valhalla_Server_Shop.Tests
{
    /// <summary>Map zones and private zones. Each test plays in its own corner of the world.</summary>
    [Collection("world")]
    public sealed class ZoneTests
    {
        private readonly World _world;
        public ZoneTests(World world) { _world = world; }

        private string Territories => Path.Combine(_world.Config, "Marketplace", "Configs", "Territories");

        private string Join(string steamId, string name, float x, float z)
        {
            _world.Do(() => _world.Host.Join($"{steamId}:{name}:{x},0,{z}"));
            return steamId;
        }

        private void Ward(string owner, string prefab, float x, float z, float radius) =>
            _world.Do(() => _world.Host.PlaceWard(owner, prefab, new Vector3(x, 0f, z), radius));

        private string BuyMapZone(string steamId) => _world.Legacy($"{steamId},valh_zone_map,1,1");

        [Fact]
        public void MapZoneIsWrittenFromTheTemplate()
        {
            var buyer = Join("76561190000000041", "Hild", 10000f, 0f);
            Ward(buyer, "Thorward", 10050f, 0f, 30f);
            Assert.Equal("True", BuyMapZone(buyer));
            var text = File.ReadAllText(Path.Combine(Territories, "TerritoryWargmMap.cfg"));
            // The zone is centred on the buyer's x and z with radius 150, and the buyer's own ward
            // 50 away does not block it.
            Assert.Contains("[Map zone Hild]\nCircle\n10000, 0, 150\nOwners: " + buyer + "\n", text);
        }

        [Fact]
        public void MapZoneIsRefusedNearAnotherOwnersWard()
        {
            const string other = "76561190000000049";
            var buyer = Join("76561190000000042", "Ivar", 20000f, 0f);
            // The ward is 165 from the buyer. With the zone's 150 and the ward's 20 the two
            // circles overlap, so the purchase is refused.
            Ward(other, "Thorward", 20165f, 0f, 20f);
            _world.ClearOutput();
            Assert.Equal("False", BuyMapZone(buyer));
            Assert.Contains(_world.Output, l => l.Contains("Нельзя создать зону рядом с чужим оберегом!"));

            // A radius of 0 falls back to WardIsLove's ranges: 20 for a Thorward, 10 for a MiniThorward.
            buyer = Join("76561190000000043", "Jarl", 30000f, 0f);
            Ward(other, "Thorward", 30175f, 0f, 0f);
            Ward(other, "MiniThorward", 29845f, 0f, 0f);
            // Here the Thorward is 175 away, beyond 150 + 20, but the MiniThorward is 155 away,
            // within 150 + 10, so it alone refuses the purchase.
            Assert.Equal("False", BuyMapZone(buyer));
            buyer = Join("76561190000000044", "Knut", 40000f, 0f);
            Ward(other, "Thorward", 40175f, 0f, 0f);
            Assert.Equal("True", BuyMapZone(buyer));

            // Without WardIsLove a Thorward's range is 35.
            buyer = Join("76561190000000040", "Orm", 45000f, 0f);
            Ward(other, "Thorward", 45175f, 0f, 0f);
            BepInEx.PluginInfo wardIsLove = null;
            // Removing the WardIsLove entry makes the plug-in see it as absent. The finally block
            // puts it back for the other tests sharing the world.
            _world.Do(() => BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("Azumatt.WardIsLove", out wardIsLove));
            // With range 35, the ward at 175 overlaps a 150 zone again.
            try { Assert.Equal("False", BuyMapZone(buyer)); }
            finally { _world.Do(() => BepInEx.Bootstrap.Chainloader.PluginInfos["Azumatt.WardIsLove"] = wardIsLove); }
        }

        [Fact]
        public void MapZoneIsRefusedInsideAnotherTerritory()
        {
            var first = Join("76561190000000045", "Leif", 50000f, 0f);
            Assert.Equal("True", BuyMapZone(first));
            var second = Join("76561190000000046", "Magnus", 50250f, 0f);
            _world.ClearOutput();
            // The second buyer is 250 from the first zone's centre, so two zones of radius 150
            // would overlap.
            Assert.Equal("False", BuyMapZone(second));
            Assert.Contains(_world.Output, l => l.Contains("слишком близко к чужой территории"));
        }

        [Fact]
        public void PrivateZoneIsFoundAgainAndTeleportsTheOwnersNpcs()
        {
            var owner = Join("76561190000000047", "Njal", 60000f, 60000f);
            // The owner first buys a private NPC placed near the owner's position, so the zone
            // purchase below has an NPC whose dialogue gains the teleport lines.
            var (answer, npc) = _world.BuyNpc(owner, () => _world.Legacy($"{owner},valh_private_npc,1,1"), "60003,0,60004");
            Assert.Equal("True", answer);

            Assert.Equal("True", _world.Legacy($"{owner},valh_zone,1,1"));
            Assert.Contains("[Private zone Njal]\nCircle\n60000, 60000, 200\nOwners: " + owner + "\n", File.ReadAllText(Path.Combine(Territories, "TerritoryWargm.cfg")));
            // The null slot receives the out position, which Invoke leaves in args[1].
            var args = new object[] { owner, null };
            Assert.True((bool)World.Invoke("TryGetPrivateZonePosition", args));
            Assert.Equal(new Vector3(60000f, 60f, 60000f).ToString(), args[1].ToString());

            // The NPC's dialogue file path is stored as a string on its ZDO.
            var file = _world.Call(() => ZDOMan.instance.GetZDO(npc).GetString("ValhallaPrivateNpcDialogueFile"));
            var dialogue = File.ReadAllText(file);
            Assert.Contains("Text: Отправь меня туда, не знаю куда | Condition: CustomValueMore, Njal, 1 | Transition: Njal_teleport", dialogue);
            Assert.Contains("Text: Отправь меня в мои владения! | Condition: CustomValueMore, Njal, 1 | Command: Teleport, 60000, 60, 60000", dialogue);
            Assert.False((bool)World.Invoke("TryGetPrivateZonePosition", new object[] { "76561190000000048", null }));
        }

        [Fact]
        public void MapZoneRadiusIsReadBackFromTheEntry()
        {
            // The radius is the third number on the line after the shape. Without a shape line,
            // the given default of 150 is returned.
            Assert.Equal(90f, (float)World.Invoke("ReadMapZoneRadius", "\n[Zone]\nSquare\n1.5, -2, 90\nOwners: 1\n", 150f));
            Assert.Equal(150f, (float)World.Invoke("ReadMapZoneRadius", "[Zone]\nno shape here\n", 150f));
        }
    }
}
