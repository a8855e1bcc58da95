/*
 * Tests the private-NPC purchase and the requests players send about their NPC, with the test
 * acting as the player's client. A purchase goes through the world's BuyNpc with 3,0,4 as the
 * placement position and yields the NPC's ZDOID. Each request carries an integer type and the
 * NPC's id, followed by typed values with s:, f:, b:, v: or i: prefixes. The answer is read from
 * the last feedback line routed to that player. NPC state is read back from its ZDO and from the
 * dialogue file the ZDO points to.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Marketplace.Modules.Dialogues;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Valhalla_Server_Shop.Tests
{
    /// <summary>The private-NPC purchase and the players' requests, a player's client played by the test.</summary>
    [Collection("world")]
    public sealed class PrivateNpcTests
    {
        /// <summary>
        /// Delivery ids start above 8000 and come from Interlocked.Increment, so every delivery
        /// sent from this class gets a distinct id.
        /// </summary>
        private static int _nextDelivery = 8000;
        private readonly World _world;
        public PrivateNpcTests(World world) { _world = world; }

        private string Delivery(string steamId, string item) =>
            _world.Store(new JObject
            {
                ["Type"] = "delivery", ["ServerId"] = 1, ["DeliveryId"] = Interlocked.Increment(ref _nextDelivery), ["Player"] = steamId,
                ["Items"] = new JArray(new JObject { ["Item"] = item, ["Count"] = 1 })
            }.ToString());

        private ZDOID Buy(string steamId, string item = "valh_private_npc")
        {
            // BuyNpc returns the delivery's answer and the new NPC's id. Anything but True fails
            // the purchase here.
            var (answer, npc) = _world.BuyNpc(steamId, () => Delivery(steamId, item), "3,0,4");
            Assert.Equal("True", answer);
            return npc;
        }

        /// <summary>
        /// Reads the ZDO inside _world.Call and returns the value it produces.
        /// </summary>
        private T Npc<T>(ZDOID npc, Func<ZDO, T> read) => _world.Call(() => read(ZDOMan.instance.GetZDO(npc)));

        /// <summary>Sends a request as that player and gives the feedback it got.</summary>
        private string Ask(string steamId, int type, ZDOID npc, params string[] values)
        {
            // Output is cleared first so that LastOrDefault sees only this request's feedback. An
            // empty string comes back when no feedback was routed.
            _world.ClearOutput();
            Assert.True(_world.Request(steamId, new[] { "i:" + type, $"z:{npc.UserID}:{npc.ID}" }.Concat(values).ToArray()));
            return _world.Output.LastOrDefault(l => l.StartsWith("routed Valhalla PrivateNpc Feedback -> " + steamId)) ?? "";
        }

        [Fact]
        public void StorePurchaseCreatesTheNpcAndItsDialogue()
        {
            // The item string sets the name, the password and a scale of 9. The stored scale must
            // be 1.5, not 9, and the NPC type must be 8.
            var npc = Buy(World.Bob, "Private NPC|name=Torvald|password=4242|scale=9");
            Assert.True(Npc(npc, z => z.GetBool("ValhallaPrivateNpc")));
            Assert.Equal(World.Bob, Npc(npc, z => z.GetString("ValhallaPrivateNpcOwner")));
            Assert.Equal("Torvald", Npc(npc, z => z.GetString("KGnpcNameOverride")));
            Assert.Equal(1.5f, Npc(npc, z => z.GetFloat("KGnpcScale")));
            Assert.Equal(8, Npc(npc, z => z.GetInt("KGmarketNPC")));
            var uid = Npc(npc, z => z.GetString("ValhallaPrivateNpcDialogueUid"));
            var dialogue = File.ReadAllText(Npc(npc, z => z.GetString("ValhallaPrivateNpcDialogueFile")));
            // The uid's section must open with the greeting and hold an EnterPassword command
            // whose targets are the uid with _access and _noaccess. The section must also be
            // loaded into the Marketplace dialogue table.
            Assert.Contains("[" + uid + "]\nЗдравствуй, мой господин. Чего желаешь?", dialogue);
            Assert.Contains("Command: EnterPassword, Пароль?, 4242, " + uid + "_access, " + uid + "_noaccess", dialogue);
            Assert.True(Dialogues_Main_Server.Dialogues.ContainsKey(uid));
            Assert.Contains("Клиент получил таймер установки", _world.Log);
        }

        [Fact]
        public async Task PlacementIsResentUntilConfirmedAndCancelledWhenThePlayerLeaves()
        {
            const string Olaf = "76561190000000051";
            // The join string holds the SteamID, the name and a position. The purchase is then
            // started but not confirmed, and the test waits up to five seconds for the placement
            // start routed to Olaf.
            _world.Do(() => _world.Host.Join(Olaf + ":Olaf:70000,0,0"));
            var (answer, token) = _world.StartPurchase(Olaf, () => Delivery(Olaf, "valh_private_npc"));
            _world.ClearOutput();
            _world.WaitForLine(l => l.StartsWith("routed Valhalla PrivateNpc Placement Start -> " + Olaf), 5);
            // Alice answers a placement with Olaf's token and is refused, because the request
            // belongs to another player.
            Assert.Equal("Эта заявка на NPC принадлежит другому игроку.", Feedback(Ask(World.Alice, 3, ZDOID.None, "s:" + token, "v:0,0,0")));

            // When Olaf leaves, the pending delivery ends as NotDelivered rather than False, and
            // the disconnect is logged with his name.
            _world.Do(() => _world.Host.Leave(Olaf));
            Assert.Equal("NotDelivered", await answer);
            Assert.Contains("игрок отключился от сервера, игрок=Olaf", _world.Log);
        }

        [Fact]
        public async Task UnplacedPurchaseExpiresAndAnswersFalse()
        {
            const string Petra = "76561190000000052";
            _world.Do(() => _world.Host.Join(Petra + ":Petra:71000,0,0"));
            // This purchase uses the comma-separated legacy form. The client confirms that it got
            // the placement timer but never places the NPC, so the request expires and the
            // delivery answers False.
            var (answer, token) = _world.StartPurchase(Petra, () => _world.Legacy(Petra + ",valh_private_npc,1,1"));
            _world.Request(Petra, "i:4", "z:0:0", "s:PlacementTimerReceived", "s:token=" + token);
            Assert.Equal("False", await answer);
            Assert.Contains("Заявка на установку NPC устарела: игрок=Petra", _world.Log);
        }

        /// <summary>
        /// Takes the message that follows the b: flag at the end of a feedback line's JSON array.
        /// It returns an empty string when the line does not match.
        /// </summary>
        private static string Feedback(string line) => System.Text.RegularExpressions.Regex.Match(line, "\"b:(?:true|false)\",\"s:(.*)\"\\]\\]$").Groups[1].Value;

        [Fact]
        public void SettingsChangeTheNpcAndTheDialoguePassword()
        {
            var npc = Buy(World.Bob);
            var file = Npc(npc, z => z.GetString("ValhallaPrivateNpcDialogueFile"));
            var uid = Npc(npc, z => z.GetString("ValhallaPrivateNpcDialogueUid"));
            // The settings request (type 0) carries the name, model, scale and password in that
            // order. Alice does not own the NPC, so it is refused.
            Assert.Equal("Настраивать этого NPC может только владелец или администратор.", Feedback(Ask(World.Alice, 0, npc, "s:Thief", "s:", "f:1", "s:0000")));

            // Saving rewrites the password in the dialogue file and sends the new name to
            // everybody on the Marketplace overridename route. The password answer " 7777 " still
            // opens access, so surrounding spaces are ignored.
            Assert.Equal("Настройки NPC сохранены.", Feedback(Ask(World.Bob, 0, npc, "s:Sigrun", "s:Boar", "f:NaN", "s:7777")));
            Assert.Equal("Sigrun", Npc(npc, z => z.GetString("KGnpcNameOverride")));
            Assert.Equal("Boar", Npc(npc, z => z.GetString("KGnpcModelOverride")));
            Assert.Contains("EnterPassword, Пароль?, 7777, " + uid + "_access", File.ReadAllText(file));
            Assert.Contains(_world.Output, l => l.StartsWith("routed KGmarket overridename -> everybody zdo " + npc) && l.Contains("Sigrun"));
            Assert.Equal("Неверный пароль.", Feedback(Ask(World.Alice, 2, npc, "s:1111")));
            Assert.Equal("Доступ открыт.", Feedback(Ask(World.Alice, 2, npc, "s: 7777 ")));

            // An empty name and model with __CLEAR__ as the password set the name override to <br>
            // and empty the file's password. After that, a type 2 request with no value opens
            // access.
            Assert.Equal("Настройки NPC сохранены.", Feedback(Ask(World.Bob, 0, npc, "s:", "s:", "f:1.2", "s:__CLEAR__")));
            Assert.Equal("<br>", Npc(npc, z => z.GetString("KGnpcNameOverride")));
            Assert.Contains("EnterPassword, Пароль?, , " + uid + "_access", File.ReadAllText(file));
            Assert.Equal("Доступ открыт.", Feedback(Ask(World.Alice, 2, npc)));
        }

        [Fact]
        public void OwnerTurnsAndMovesTheNpcAndOthersCannot()
        {
            var npc = Buy(World.Bob);
            // Type 1 turns the NPC, and only the owner may do it. The rotation checked below is
            // LookRotation of the offset from the NPC to the asking player.
            Assert.Equal("Поворачивать этого NPC может только владелец.", Feedback(Ask(World.Alice, 1, npc, "b:true")));
            Assert.Equal("NPC повёрнут.", Feedback(Ask(World.Bob, 1, npc, "b:true")));
            // From (3,0,4) towards Bob at the origin.
            Assert.Equal(UnityEngine.Quaternion.LookRotation(new UnityEngine.Vector3(-3f, 0f, -4f)).ToString(), Npc(npc, z => z.GetRotation().ToString()));

            Assert.Equal("Двигать этого NPC может только владелец.", Feedback(Ask(World.Alice, 5, npc, "v:1,0,0")));
            // The move does not put the NPC at the given vector: v:3,2,4 must leave it at 3.3,
            // 0.25, 4.4.
            Assert.Equal("NPC перемещён.", Feedback(Ask(World.Bob, 5, npc, "v:3,2,4")));
            Assert.Equal(new UnityEngine.Vector3(3.3f, 0.25f, 4.4f).ToString(), Npc(npc, z => z.m_position.ToString()));

            Assert.Equal("Перемещать этого NPC может только владелец.", Feedback(Ask(World.Alice, 9, npc, "v:1,0,1")));
            // Type 9 sets exact coordinates. An x of 200000 is refused as invalid, and 30,1,40 is
            // accepted. After that, a type 5 move is refused because the NPC is now too far from
            // Bob.
            Assert.Equal("Указаны недопустимые координаты NPC.", Feedback(Ask(World.Bob, 9, npc, "v:200000,0,0")));
            Assert.Equal("NPC перемещён по указанным координатам.", Feedback(Ask(World.Bob, 9, npc, "v:30,1,40")));
            Assert.Equal("NPC слишком далеко от вас.", Feedback(Ask(World.Bob, 5, npc, "v:1,0,0")));
        }

        [Fact]
        public void OwnersAreAddedAndRemovedByTheOwner()
        {
            const string Carl = "76561190000000053";
            var npc = Buy(World.Bob);
            Assert.Equal("Менять доступ к этому NPC может только владелец.", Feedback(Ask(World.Alice, 7, npc, "s:" + World.Alice)));
            // Type 7 adds owners from a space-separated list whose ids may carry the Steam_
            // prefix. The owner string becomes the comma-joined ids with the main owner first. An
            // added owner may then turn the NPC.
            Assert.Equal("Доступ к NPC обновлён.", Feedback(Ask(World.Bob, 7, npc, "s:Steam_" + World.Alice + " " + Carl)));
            Assert.Equal($"{World.Bob},{World.Alice},{Carl}", Npc(npc, z => z.GetString("ValhallaPrivateNpcOwner")));
            Assert.Equal("NPC повёрнут.", Feedback(Ask(World.Alice, 1, npc, "b:false")));

            // Type 8 removes owners. Nobody may remove the main owner, and an owner may not remove
            // himself. An admin may remove another owner, but not the last one, so Bob stays the
            // only owner.
            Assert.Equal("Нельзя удалить основного владельца NPC.", Feedback(Ask(World.Alice, 8, npc, "s:" + World.Bob)));
            Assert.Equal("Нельзя убрать из доступа самого себя.", Feedback(Ask(World.Bob, 8, npc, "s:" + World.Bob)));
            Assert.Equal("Игрок удалён из доступа к NPC.", Feedback(Ask(World.Bob, 8, npc, "s:" + Carl)));
            Assert.Equal("Игрок удалён из доступа к NPC.", Feedback(Ask(World.Admin, 8, npc, "s:" + World.Alice)));
            Assert.Equal("Нельзя оставить NPC без владельцев.", Feedback(Ask(World.Admin, 8, npc, "s:" + World.Bob)));
            Assert.Equal(World.Bob, Npc(npc, z => z.GetString("ValhallaPrivateNpcOwner")));
        }

        [Fact]
        public void OnlyAnAdminLinksAnExistingNpc()
        {
            // Creates a bare Marketplace NPC ZDO straight in ZDOMan, without a purchase. This is
            // the kind of NPC that type 6 links to a player.
            var npc = _world.Call(() => ZDOMan.instance.CreateNewZDO(new UnityEngine.Vector3(5f, 0f, 5f), "MarketPlaceNPC".GetStableHashCode()).m_uid);
            // The owner, an existing dialogue uid and its password come first. A non-admin's
            // attempt to link must leave the ZDO unmarked.
            var values = new[] { "s:" + World.Alice, "s:Old_Trader", "s:1234", "s:Trader", "s:", "f:NaN", "s:default", "s:" };
            Assert.Equal("Привязывать NPC может только админ.", Feedback(Ask(World.Bob, 6, npc, values)));
            Assert.False(Npc(npc, z => z.GetBool("ValhallaPrivateNpc")));

            Assert.Equal("NPC привязан к игроку.", Feedback(Ask(World.Admin, 6, npc, values)));
            Assert.Equal(World.Alice, Npc(npc, z => z.GetString("ValhallaPrivateNpcOwner")));
            Assert.Equal("Old_Trader", Npc(npc, z => z.GetString("ValhallaPrivateNpcDialogueUid")));
            // The linked NPC keeps the given uid, and the password 1234 opens access for Bob.
            Assert.Equal("Доступ открыт.", Feedback(Ask(World.Bob, 2, npc, "s:1234")));
        }

        [Fact]
        public void PresentationIsReadAndChangedInTheDialogueFile()
        {
            var npc = Buy(World.Bob);
            var file = Npc(npc, z => z.GetString("ValhallaPrivateNpcDialogueFile"));
            var uid = Npc(npc, z => z.GetString("ValhallaPrivateNpcDialogueUid"));
            // Type 10 is answered only for the owner. The reply is routed as Presentation with the
            // NPC's id, its type 8 and the greeting.
            Assert.Equal("Просматривать настройки этого NPC может только владелец.", Feedback(Ask(World.Alice, 10, npc)));
            Ask(World.Bob, 10, npc);
            Assert.Contains(_world.Output, l => l == $"routed Valhalla PrivateNpc Presentation -> {World.Bob} [[\"z:{npc.UserID}:{npc.ID}\",\"i:8\",\"s:Здравствуй, мой господин. Чего желаешь?\"]]");

            Assert.Equal("Менять текст и тип этого NPC может только владелец.", Feedback(Ask(World.Alice, 11, npc, "i:3", "s:Hi")));
            // Type 11 saves the type and the text. In the file the newline is folded into a space
            // and the line gets a ". " prefix. The new type is stored on the ZDO and broadcast to
            // everybody.
            Assert.Equal("Текст и тип NPC сохранены.", Feedback(Ask(World.Bob, 11, npc, "i:3", "s:[Welcome]\ntraveller")));
            Assert.Contains("[" + uid + "]\n. [Welcome] traveller\n", File.ReadAllText(file));
            Assert.Equal(3, Npc(npc, z => z.GetInt("KGmarketNPC")));
            Assert.Contains(_world.Output, l => l.StartsWith("routed KGMarket changeNpcType -> everybody zdo " + npc) && l.EndsWith("[3]"));
        }

        [Fact]
        public void OpeningAndClosingTheSettingsIsLogged()
        {
            var npc = Buy(World.Bob);
            // Type 4 carries client events. OpenSettings is logged with the name it was given,
            // while OpenFashion must leave no entry.
            _world.Request(World.Bob, "i:4", $"z:{npc.UserID}:{npc.ID}", "s:OpenSettings", "s:name=Bob");
            _world.Request(World.Bob, "i:4", $"z:{npc.UserID}:{npc.ID}", "s:OpenFashion", "s:");
            var log = File.ReadAllText(Path.Combine(_world.BepInEx, "PrivateNpc.log"));
            Assert.Contains($"действие=открыл настройки; NPC={npc}, владелец={World.Bob}", log);
            Assert.Contains("; имя=Bob", log);
            Assert.DoesNotContain("открыл меню внешнего вида", log);
        }
   
        [Fact]
        public void EditedConfigIsReloadedWithTheTemplatePathAndComments()
        {
            // Edits both the template and the plugin config, then waits up to ten seconds for the
            // number of reload lines in the log to rise.
            var config = Path.Combine(_world.Config, "org.bepinex.plugins.valhalla_server_shop.cfg");
            var template = Path.Combine(_world.Config, "Marketplace", "Configs", "Dialogues", "RendavoPrivateNpc", "buffer.template");
            var original = File.ReadAllText(template);
            File.WriteAllText(template, original.Replace("# Доступные подстановки:", "# Available placeholders:").Replace("Icon: buff | AlwaysVisible: false |", "Icon: buff | AlwaysVisible: true |"));
            int reloads = Reloads();
            var text = File.ReadAllText(config);
            // The config's template path is pointed elsewhere. After the reload, the config must
            // name the default template again and the template must be back to its original text,
            // while the new default name applies to the next purchase.
            File.WriteAllText(config, text.Replace("Default Name = Личный баффер", "Default Name = Ragnar")
                .Replace("Dialogue Template File = " + template, "Dialogue Template File = /srv/BepInEx/config/Valhalla_Server_Shop/PrivateNpcTemplates/buffer.template"));
            var until = DateTime.UtcNow.AddSeconds(10);
            while (Reloads() == reloads && DateTime.UtcNow < until) Thread.Sleep(50);

            Assert.True(Reloads() > reloads);
            Assert.Contains("Dialogue Template File = " + template, File.ReadAllLines(config));
            Assert.Equal(original, File.ReadAllText(template));
            var npc = Buy(World.Bob);
            Assert.Equal("Ragnar", Npc(npc, z => z.GetString("KGnpcNameOverride")));
            // Restores the default name so that later tests in the shared world buy NPCs under it.
            File.WriteAllText(config, File.ReadAllText(config).Replace("Default Name = Ragnar", "Default Name = Личный баффер"));
        }

        /// <summary>
        /// Counts every reload message in the whole log. Comparing the counts before and after
        /// shows whether a reload happened.
        /// </summary>
        private int Reloads() => _world.Log.Split('\n').Count(l => l.Contains("[PrivateNpc] Конфиг Valhalla Server Shop перечитан с диска"));
    }
}
