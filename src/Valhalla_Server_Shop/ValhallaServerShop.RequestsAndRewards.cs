/*
 * Serves TCP clients of two listeners on the game server, answering queries and granting rewards.
 * HandleClient reads one request per connection and tries its formats in a fixed order: typed JSON
 * queries (only on a listener that allows them), a JSON array of reward entries, a comma-separated
 * reward line, and last a single JSON reward object. It writes a short text or JSON reply and
 * closes the connection. The processed flag is carried through these stages, so a later format is
 * tried only when no earlier one answered. The four reward helpers each test the item name and
 * return false when it is not theirs: BattlePass and VipPlayer add a SteamID to another mod's
 * config line, RaiseSkill forwards to ServerCharacters, and BuyZoneMap checks nearby wards and
 * territories before appending a zone definition to a shared file.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Valhalla_Server_Shop.Compatibility.kgMarketplace;
using Newtonsoft.Json;

namespace Valhalla_Server_Shop
{
    public partial class ValhallaServerShop : BaseUnityPlugin
    {
        /// <summary>
        /// Handles exactly one request per connection; every exit, including the early returns,
        /// passes through the finally block that closes the client. allowTypedRequests picks the
        /// listener's role: when true, only typed JSON queries are served and anything else gets
        /// "False"; when false, typed JSON is refused and reward formats are parsed instead.
        /// listenerName is used only in log lines.
        /// </summary>
        private static async Task HandleClient(TcpClient client, bool allowTypedRequests, string listenerName)
        {
            try
            {
                {
                    // The whole request has to fit in this 64 KiB buffer, because the read loop
                    // below stops once it is full; a longer payload is parsed from its first 65536
                    // bytes only.
                    var buffer = new byte[65536];
                    var stream = client.GetStream();
                    var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    // Zero bytes means the peer closed without sending anything, so no reply is
                    // written and the finally block just closes the socket.
                    if (bytesRead == 0)
                    {
                        return;
                    }
                    // A request may come in several segments; JSON is read on until its brackets close.
                    int more;
                    // Reading continues only while the text so far starts like JSON and its
                    // brackets or string are still open. For example, a first segment
                    // `{"Type":"pla` keeps the loop going until `yers"}` arrives. Comma-separated
                    // input is judged complete after the first read.
                    while (bytesRead < buffer.Length && IsIncompleteJson(Encoding.UTF8.GetString(buffer, 0, bytesRead)) &&
                           (more = await stream.ReadAsync(buffer, bytesRead, buffer.Length - bytesRead).ConfigureAwait(false)) > 0)
                        bytesRead += more;

                    var data = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    var isPlayersRequest = false;
                    if (allowTypedRequests)
                    {
                        try
                        {
                            // This parse exists only to decide whether to log the request; its
                            // errors are ignored because the same text is parsed again below,
                            // where failures are handled.
                            isPlayersRequest = string.Equals(JsonConvert.DeserializeObject<ShopRequest>(data)?.Type, "players", StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                        }
                    }

                    // Roster queries are kept out of the receive log; every other request logs its
                    // size and remote endpoint.
                    if (!isPlayersRequest)
                    {
                        Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient:{listenerName}] request received ({bytesRead} bytes) from {client.Client.RemoteEndPoint}");
                    }

                    // Set by whichever stage writes a reply. Later stages test it so that one
                    // connection never receives two answers from the normal paths.
                    bool processed = false;

                    try
                    {
                        // Typed handling needs the typed listener and text that starts with an
                        // object brace; arrays and CSV lines skip this block.
                        if (allowTypedRequests && !string.IsNullOrWhiteSpace(data) && data.TrimStart().StartsWith("{"))
                        {
                            var typed = JsonConvert.DeserializeObject<ShopRequest>(data);
                            // Identity is answered before the server-id check, so a caller can
                            // learn StoreServerId and the mod version without already knowing
                            // them.
                            if (string.Equals(typed?.Type, "identity", StringComparison.OrdinalIgnoreCase))
                            {
                                var identityResponse = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                                {
                                    ok = true,
                                    StoreServerId = StoreServerId,
                                    version = ModVersion,
                                    supportsSpecializedMerchantShop = true
                                }));
                                await stream.WriteAsync(identityResponse, 0, identityResponse.Length).ConfigureAwait(false);
                                processed = true;
                            }
                            else if (typed?.ServerId == null || typed.ServerId != StoreServerId)
                            {
                                var rejected = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { ok = false, error = "server_id_mismatch" }));
                                await stream.WriteAsync(rejected, 0, rejected.Length).ConfigureAwait(false);
                                processed = true;
                            }
                            else if (string.Equals(typed?.Type, "characters", StringComparison.OrdinalIgnoreCase))
                            {
                                // The character list is serialized exactly as GetCharacters
                                // returns it.
                                var characterResponse = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(GetCharacters()));
                                await stream.WriteAsync(characterResponse, 0, characterResponse.Length).ConfigureAwait(false);
                                processed = true;
                            }
                            else if (string.Equals(typed?.Type, "players", StringComparison.OrdinalIgnoreCase))
                            {
                                var roster = GetOnlineRosterOnMainThread();
                                // The roster is wrapped with an ok flag, unlike the entitlement
                                // and prefab replies below, which send the returned objects as
                                // they are.
                                var rosterJson = JsonConvert.SerializeObject(new { ok = true, roster = roster });
                                var rosterResponse = Encoding.UTF8.GetBytes(rosterJson);
                                await stream.WriteAsync(rosterResponse, 0, rosterResponse.Length).ConfigureAwait(false);
                                processed = true;
                            }
                            else if (string.Equals(typed?.Type, "entitlements", StringComparison.OrdinalIgnoreCase))
                            {
                                var entitlementJson = JsonConvert.SerializeObject(GetEntitlementsOnMainThread());
                                var entitlementResponse = Encoding.UTF8.GetBytes(entitlementJson);
                                await stream.WriteAsync(entitlementResponse, 0, entitlementResponse.Length).ConfigureAwait(false);
                                processed = true;
                            }
                            else if (string.Equals(typed?.Type, "prefabs", StringComparison.OrdinalIgnoreCase))
                            {
                                var prefabJson = JsonConvert.SerializeObject(GetPrefabCatalogOnMainThread());
                                var prefabResponse = Encoding.UTF8.GetBytes(prefabJson);
                                await stream.WriteAsync(prefabResponse, 0, prefabResponse.Length).ConfigureAwait(false);
                                processed = true;
                            }
                            else if (string.Equals(typed?.Type, "delivery", StringComparison.OrdinalIgnoreCase))
                            {
                                // The reply has three values: "True" when ProcessTypedDelivery
                                // confirms the delivery, "NotDelivered" when
                                // ConfirmedNonDeliveries holds the DeliveryId, and "False"
                                // otherwise.
                                var deliveryConfirmed = ProcessTypedDelivery(typed);
                                var deliveryResult = deliveryConfirmed
                                    ? "True"
                                    : (ConfirmedNonDeliveries.ContainsKey(typed.DeliveryId) ? "NotDelivered" : "False");
                                var deliveryResponse = Encoding.UTF8.GetBytes(deliveryResult);
                                await stream.WriteAsync(deliveryResponse, 0, deliveryResponse.Length).ConfigureAwait(false);
                                processed = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged. processed stays false unless a reply was
                        // already written, so on the typed listener the caller then receives
                        // "False" from the check below.
                        Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient] typed request error: {ex.Message}");
                    }

                    // On the reward listener, a JSON object that names a Type is answered "False"
                    // and not treated as a reward. If the object cannot be parsed, the error is
                    // swallowed and the reward parsers below get the text.
                    if (!allowTypedRequests && !processed && !string.IsNullOrWhiteSpace(data) && data.TrimStart().StartsWith("{"))
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(JsonConvert.DeserializeObject<ShopRequest>(data)?.Type))
                            {
                                var rejectedResponse = Encoding.UTF8.GetBytes("False");
                                await stream.WriteAsync(rejectedResponse, 0, rejectedResponse.Length).ConfigureAwait(false);
                                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient:{listenerName}] rejected typed request on WARGM port");
                                return;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // The typed listener never reaches the reward parsers: any request it did not
                    // answer, including an unknown Type with a valid ServerId, gets "False".
                    if (allowTypedRequests && !processed)
                    {
                        var unsupported = Encoding.UTF8.GetBytes("False");
                        await stream.WriteAsync(unsupported, 0, unsupported.Length).ConfigureAwait(false);
                        Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient:{listenerName}] rejected unknown local-agent request");
                        return;
                    }
                    string response;

                    // JSON array: [{"Player":"steamid","Item":"valh_wood","Count":1},...]
                    try
                    {
                        // Array form, one reward per element. If parsing throws or the array is
                        // empty, processed stays false and the text falls through to the CSV and
                        // single-object paths below.
                        if (!processed && !string.IsNullOrWhiteSpace(data) && data.TrimStart().StartsWith("["))
                        {
                            var itemsList = JsonConvert.DeserializeObject<List<Items>>(data);
                            if (itemsList != null && itemsList.Count > 0)
                            {
                                bool allSuccess = true;
                                List<ActionResult> actionResults = new List<ActionResult>();

                                foreach (var it in itemsList)
                                {
                                    // Every entry is attempted even after an earlier one fails, so
                                    // a partial failure can still grant the other rewards.
                                    var actionResult = TryActions(it.Player, it.Item, it.Count, true);
                                    if (!actionResult.Success) allSuccess = false;
                                    // Only Give and Spawn results that ask for a message are
                                    // collected; other action types are granted silently.
                                    if (actionResult.ShouldSendMessage && (actionResult.ActionType == "Give" || actionResult.ActionType == "Spawn"))
                                        actionResults.Add(actionResult);
                                }

                                // A single reward message is sent, to the player of the last
                                // collected result, however many entries were granted.
                                if (actionResults.Count > 0)
                                {
                                    var lastResult = actionResults.Last();
                                    ZNetPeer targetPeer = FindPeer(lastResult.Player);
                                    if (targetPeer != null)
                                    {
                                        targetPeer.m_rpc.Invoke("ServerCharacters IngameMessage",
                                            "<color=green>[WARGM]</color> <color=white>Вы получили награду!</color>");
                                    }
                                }

                                // "True" only if every entry succeeded; one failure makes the
                                // whole reply "False".
                                response = allSuccess ? "True" : "False";
                                var responseBytes = Encoding.UTF8.GetBytes(response);
                                await stream.WriteAsync(responseBytes, 0, responseBytes.Length).ConfigureAwait(false);
                                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {response}");
                                Write("---------------------------------------");
                                processed = true;
                            }
                        }
                    }
                    catch (Exception jsonEx)
                    {
                        Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient] JSON parse error: {jsonEx.Message}");
                    }

                    // Reached by non-JSON text and by JSON that no earlier stage answered. Text
                    // with exactly four comma parts takes the CSV path; anything else is tried as
                    // a single JSON reward object.
                    if (!processed)
                    {
                        // The split is capped at four, so any extra commas stay in the fourth part
                        // and make the repeat count fail to parse, which yields "False".
                        var parts = data.Split(new[] { ',' }, 4);
                    if (parts.Length == 4)
                    {
                        try
                        {
                            // Line format is player,item,count,repeat. For "7656,valh_wood,5,3",
                            // TryActions runs three times with count 5.
                            int repeat = int.Parse(parts[3].Trim());
                            var allSuccess = true;
                            var actionResults = new List<ActionResult>();
                            // With a repeat of 0 or less, no action runs, allSuccess stays true
                            // and the reply is "True".
                            for (var i = 0; i < repeat; i++)
                            {
                                // The count is parsed inside the loop, so a bad count throws on
                                // the first pass, before any reward is granted.
                                var action = TryActions(parts[0].Trim(), parts[1].Trim(), int.Parse(parts[2].Trim()), true);
                                if (!action.Success) allSuccess = false;
                                
                                if (action.ShouldSendMessage && (action.ActionType == "Give" || action.ActionType == "Spawn"))
                                {
                                    actionResults.Add(action);
                                }
                            }

                            if (actionResults.Count > 0)
                            {
                                // Get the last result and send message immediately
                                var lastResult = actionResults.Last();
                                ZNetPeer targetPeer = FindPeer(lastResult.Player);
                                if (targetPeer != null)
                                {
                                    targetPeer.m_rpc.Invoke("ServerCharacters IngameMessage",
                                        "<color=green>[WARGM]</color> <color=white>Вы получили награду!</color>");
                                }
                            }

                            response = allSuccess ? "True" : "False";
                            var responseBytes = Encoding.UTF8.GetBytes(response);
                            await stream.WriteAsync(responseBytes, 0, responseBytes.Length).ConfigureAwait(false);
                            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {response}");
                            Write("---------------------------------------");
                        }
                        catch (Exception ex)
                        {
                            // Any parse or action exception on the CSV path answers "False" and
                            // logs the message.
                            response = "False";
                            var responseBytes = Encoding.UTF8.GetBytes(response);
                            await stream.WriteAsync(responseBytes, 0, responseBytes.Length).ConfigureAwait(false);
                            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient] CSV parse error: {ex.Message}");
                            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {response}");
                            Write("---------------------------------------");
                        }
                    }
                    else
                    {
                        try
                        {
                            // Last fallback: the whole text as one reward object, granted once,
                            // with no in-game message sent from here.
                            var items = JsonConvert.DeserializeObject<Items>(data);
                            if (items != null)
                            {
                                response = TryActions(items.Player, items.Item, items.Count, true).Success ? "True" : "False";
                                var responseBytes = Encoding.UTF8.GetBytes(response);
                                await stream.WriteAsync(responseBytes, 0, responseBytes.Length).ConfigureAwait(false);
                                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {response}");
                                Write("---------------------------------------");
                                processed = true;
                            }
                            else
                            {
                                // Text that deserializes to null is answered "False" as an
                                // unrecognized format.
                                response = "False";
                                var responseBytes = Encoding.UTF8.GetBytes(response);
                                await stream.WriteAsync(responseBytes, 0, responseBytes.Length).ConfigureAwait(false);
                                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient] Unrecognized data format");
                                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {response}");
                                Write("---------------------------------------");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Text that is not valid JSON at all, such as a line with the wrong
                            // number of commas, ends here with "False".
                            response = "False";
                            var responseBytes = Encoding.UTF8.GetBytes(response);
                            await stream.WriteAsync(responseBytes, 0, responseBytes.Length).ConfigureAwait(false);
                            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient] Final parse error: {ex.Message}");
                            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {response}");
                            Write("---------------------------------------");
                        }
                    }
                    }
                }
            }
            catch (SocketException ex)
            {
                // Socket errors are only logged; no reply is attempted on that connection.
                Write($"{DateTime.Now} [VSS] Error handling client: {ex.Message}");
            }
            catch (Exception ex)
            {
                // For any other unexpected error, one "False" reply is attempted; if that write
                // also fails, the second error is logged and the socket is still closed in
                // finally.
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient] Unexpected error: {ex}");
                // Send a minimal error response instead of trying to parse the request
                try
                {
                    var errorResponse = "False";
                    var responseBytes = Encoding.UTF8.GetBytes(errorResponse);
                    await client.GetStream().WriteAsync(responseBytes, 0, responseBytes.Length).ConfigureAwait(false);
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {errorResponse}");
                    Write("---------------------------------------");
                }
                catch (Exception sendEx)
                {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient] Failed to send error response: {sendEx.Message}");
                }
            }
            finally
            {
                // Closing here covers every return path, so each connection carries exactly one
                // request.
                client.Close();
            }
        }

        /// <summary>
        /// Reports whether text that starts like JSON still has an open bracket or an open string.
        /// Non-JSON text returns false, so the read loop stops after the first segment. Braces
        /// inside strings are ignored: `{"a":"}"` is still incomplete, because its string closes
        /// but the outer object does not.
        /// </summary>
        private static bool IsIncompleteJson(string data)
        {
            string text = data.TrimStart();
            if (!text.StartsWith("{") && !text.StartsWith("[")) return false;
            int depth = 0;
            bool inString = false, escaped = false;
            foreach (char c in text)
            {
                // The character after a backslash inside a string is skipped, so an escaped quote
                // such as \" does not end the string.
                if (escaped) escaped = false;
                else if (inString) { if (c == '\\') escaped = true; else if (c == '"') inString = false; }
                else if (c == '"') inString = true;
                else if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') depth--;
            }
            // Depth can go negative on surplus closers; that counts as complete and ends reading.
            return inString || depth > 0;
        }

        /// <summary>
        /// Stops both listeners, and a failure stopping one does not keep the other from being
        /// stopped.
        /// </summary>
        public void OnDestroy()
        {
            try { _wargmListener?.Stop(); } catch { }
            try { _valhallaStoreListener?.Stop(); } catch { }
        }

        /// <summary>
        /// Grants premium battle pass status when the item name contains "valh_battlepass" by
        /// adding the player's SteamID to the "Premium Users =" line of Battlepass.cfg. Returns
        /// true when the ID is already listed or was added, and false when the item does not match,
        /// the SteamID cannot be resolved, the file is missing or the line is absent.
        /// </summary>
        private static bool BattlePass(string player, string pref)
        {
            if (!pref.Contains("valh_battlepass")) return false;

            // Try to find player first
            var targetPeer = FindPeer(player);
            // The peer lookup may be null for an offline player; ResolveSteamId still gets the raw
            // player string, and the peer is needed later only for the message.
            var steamId = ResolveSteamId(player, targetPeer);

            if (!string.IsNullOrWhiteSpace(steamId))
            {
                // The path is built under the BepInEx config folder, giving
                // Battlepass/Battlepass.cfg.
                var configPath = (BepInEx.Paths.ConfigPath) + Path.DirectorySeparatorChar + "Battlepass" + Path.DirectorySeparatorChar + "Battlepass.cfg";
                if (!File.Exists(configPath)) { Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BattlePass] Config file not found"); return false; }

                var lines = File.ReadAllLines(configPath);
                bool found = false;

                for (int i = 0; i < lines.Length; i++)
                {
                    // The match is on the exact start of the line, so a line with leading spaces
                    // is not recognized.
                    if (lines[i].StartsWith("Premium Users ="))
                    {
                        var existingIds = lines[i].Substring("Premium Users =".Length).Trim();
                        // Empty entries are dropped and each ID is trimmed before comparison, so
                        // "111, ,222" holds two IDs. An ID already present returns true without
                        // rewriting the file.
                        var idList = existingIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        
                        // Check if SteamID already exists
                        if (Array.Exists(idList, id => id.Trim() == steamId))
                {
                            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BattlePass] SteamID {steamId} already in Premium list");
                            return true; // Already has BattlePass, no need to add
                        }

                        // Add new SteamID to existing list
                        if (string.IsNullOrWhiteSpace(existingIds) || existingIds == "User IDs")
                        {
                            // The value "User IDs" is treated like an empty list and replaced, not
                            // appended to.
                            lines[i] = "Premium Users = " + steamId;
                        }
                        else
                        {
                            // For example, "111, 222" plus 333 becomes "Premium Users = 111, 222,
                            // 333".
                            existingIds = existingIds + ", " + steamId;
                            lines[i] = "Premium Users = " + existingIds;
                        }

                        // Send message to player
                        if (targetPeer != null)
                        {
                            // The message is sent only when the player is online; the file is
                            // updated either way.
                            targetPeer.m_rpc.Invoke("ServerCharacters IngameMessage",
                                "<color=green>[WARGM]</color> <color=white>Вы получили</color> <color=#32CD32>Премиум Боевой пропуск</color><color=white>!</color>");
                        }

                        found = true;
                        // Only the first matching line is edited.
                        break;
                    }
                }

                if (found)
                {
                    // The whole file is rewritten with the edited line; other lines are kept as
                    // read.
                    File.WriteAllLines(configPath, lines);
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BattlePass] Added SteamID {steamId} to BattlePass list");
                    return true;
            }
            else
            {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BattlePass] Premium Users not found in config");
                    return false;
                }
            }
            else
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BattlePass] Player {player} not found");
                return false;
            }
        }

        /// <summary>
        /// Works like BattlePass but for item names containing "valh_vip", editing the
        /// "VIPplayersList =" line of Marketplace/MarketPlace.cfg, and it also writes the player's
        /// tag through AddOrUpdatePlayerTag.
        /// </summary>
        private static bool VipPlayer(string player, string pref)
        {
            if (!pref.Contains("valh_vip")) return false;

            // Try to find player first
            var targetPeer = FindPeer(player);
            var steamId = ResolveSteamId(player, targetPeer);

            if (!string.IsNullOrWhiteSpace(steamId))
            {
                var configPath = (BepInEx.Paths.ConfigPath) + Path.DirectorySeparatorChar + "Marketplace" + Path.DirectorySeparatorChar + "MarketPlace.cfg";
                if (!File.Exists(configPath)) { Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] Config file not found"); return false; }

                var lines = File.ReadAllLines(configPath);
                bool found = false;

                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("VIPplayersList ="))
                    {
                        var existingIds = lines[i].Substring("VIPplayersList =".Length).Trim();
                        var idList = existingIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                        // Check if SteamID already exists
                        if (Array.Exists(idList, id => id.Trim() == steamId))
                {
                            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] SteamID {steamId} already in VIP list");
                            // The tag is refreshed even when the player is already VIP, so a
                            // missing or outdated tag line is repaired on a repeat purchase.
                            AddOrUpdatePlayerTag(steamId);
                            return true; // Already VIP, no need to add
                        }

                        // Add new SteamID to existing list
                        if (string.IsNullOrWhiteSpace(existingIds) || existingIds == "User IDs")
                        {
                            // As in BattlePass, the "User IDs" value counts as an empty list.
                            lines[i] = "VIPplayersList = " + steamId;
                        }
                            else
                            {
                            existingIds = existingIds + ", " + steamId;
                            lines[i] = "VIPplayersList = " + existingIds;
                        }

                        // Send message to player
                        if (targetPeer != null)
                        {
                            // This message also tells the player to rejoin the server to activate
                            // the VIP features.
                            targetPeer.m_rpc.Invoke("ServerCharacters IngameMessage",
                                "<color=green>[WARGM]</color> <color=white>Вы получили доступ к</color> <color=#32CD32>VIP</color><color=white>!\nДля активации всех функций, перезайдите на сервер.</color>");
                        }

                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    File.WriteAllLines(configPath, lines);
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] Added SteamID {steamId} to VIP list");
                    // The method returns true after the list update whatever the tag result is; a
                    // false result here is only logged.
                    if (!AddOrUpdatePlayerTag(steamId))
                    {
                        Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] Player tag for SteamID {steamId} already exists");
            }
            return true;
        }
            else
            {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] VIPplayersList not found in config");
                    return false;
            }
        }
        else
        {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] Player {player} not found");
                return false;
            }
    }

    /// <summary>
    /// Makes the PlayerTags.cfg entry for a SteamID read exactly "steamId : VipPlayerTag". Returns
    /// true when it created the file, replaced a line or appended one, and false when the exact
    /// line already exists or any IO error occurs.
    /// </summary>
    private static bool AddOrUpdatePlayerTag(string steamId)
    {
        var configPath = (BepInEx.Paths.ConfigPath) + Path.DirectorySeparatorChar + "Marketplace" + Path.DirectorySeparatorChar + "PlayerTags" + Path.DirectorySeparatorChar + "PlayerTags.cfg";
        var line = steamId + " : " + VipPlayerTag;

        try
        {
            var directory = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // Creates the Marketplace/PlayerTags folder chain if needed, so the file can be
                // written on first use.
                Directory.CreateDirectory(directory);
            }

            if (!File.Exists(configPath))
            {
                // A new file holds just this one line.
                File.WriteAllLines(configPath, new[] { line });
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] Created PlayerTags config and added tag for SteamID {steamId}");
                return true;
            }

            var lines = File.ReadAllLines(configPath);
            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                // The ID must be followed by a space or a colon, so ID 123 does not match a line
                // for 1234. Only the first matching line is considered.
                if (trimmed.StartsWith(steamId + " ", StringComparison.Ordinal) ||
                    trimmed.StartsWith(steamId + ":", StringComparison.Ordinal))
                {
                    // Compared without trimming, so a matching line that differs only in spacing
                    // is rewritten to the standard form.
                    if (lines[i] == line) return false;

                    lines[i] = line;
                    File.WriteAllLines(configPath, lines);
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] Updated PlayerTags tag for SteamID {steamId}");
                    return true;
                }
            }

            // No line for this ID exists, so one is appended, leaving existing entries untouched.
            File.AppendAllLines(configPath, new[] { line });
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] Added PlayerTags tag for SteamID {steamId}");
            return true;
        }
        catch (Exception ex)
        {
            // Errors are logged and reported as false, never thrown to the caller.
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [VipPlayer] PlayerTags update error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sets a skill for an online player when the item name starts with "skill_"; the rest of the
    /// name is the skill, e.g. "skill_Run" with setCount 50 passes "Run" and 50. Returns false for
    /// other names or when the player is not online.
    /// </summary>
    private static bool RaiseSkill(string player, string skill, int setCount)
    {
        if (skill.StartsWith("skill_"))
        {
            // Remove prefix
            skill = skill.Substring("skill_".Length);
        }
        else
        {
            return false;
        }

        var targetPeer = FindPeer(player);
        if (targetPeer != null)
        {
            // The level goes to ServerCharacters with the peer's player name; true is returned
            // once this call comes back without throwing.
            ServerCharacters.ServerSide.onRaiseSkill(null, skill, setCount, targetPeer.m_playerName, "0");
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [RaiseSkill] Skill {skill}, level {setCount}, Player {targetPeer.m_playerName}");
        
            return true;
        }

        Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [RaiseSkill] Cant find Player: {player}");
        return false;
    }

    /// <summary>
    /// Creates a map zone around an online player's current position for item names starting with
    /// "valh_zone_map", in any letter case. It refuses when the zone would overlap a foreign ward,
    /// when the ward scan throws, or when any sampled point lies inside an existing territory. On
    /// success the zone text is appended to a shared config file and the player is messaged.
    /// </summary>
    private static bool BuyZoneMap(string player, string pref)
    {
        if (!pref.StartsWith("valh_zone_map", StringComparison.OrdinalIgnoreCase))
            return false;

        var destPath = Path.Combine(GetPrivateZoneTerritoriesFolder(), MapZoneConfigFile);

        var targetPeer = FindPeer(player);
        if (targetPeer == null)
        {
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Player {player} not found online");
            return false;
        }

        // The position comes from the player's character object on the server, so a player without
        // one cannot buy a zone.
        var zdo = ZDOMan.instance.GetZDO(targetPeer.m_characterID);
        if (zdo == null)
        {
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] No ZDO for {player}");
            return false;
        }

        var position = zdo.m_position;
        // The socket host name serves as the owner's SteamID both in the zone definition and in
        // the ward ownership check below.
        var ownerSteamId = targetPeer.m_socket.GetHostName();
        var ownerName = targetPeer.m_playerName;

        var territoryDefinition = BuildMapZoneConfig(player, ownerName, ownerSteamId, position);
        // The radius is read back from the generated definition, with DefaultMapZoneRadius as the
        // fallback, so the checks use the same radius that is saved.
        var zoneRadius = ReadMapZoneRadius(territoryDefinition, DefaultMapZoneRadius);

        // CHECK DISTANCE TO OTHER WARDS (using ALL ZDOs via m_objectsByID)
        try
        {
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Starting ward check via m_objectsByID");

            // Wards are matched by prefab name hash; only these two prefabs are checked.
            var thorwardHash = "Thorward".GetStableHashCode();
            var minithorwardHash = "MiniThorward".GetStableHashCode();
            var tooCloseToWard = false;

            // The full object dictionary is private, so it is read by reflection. If the field or
            // value is missing, the ward check is skipped, logged, and creation continues.
            var objectsByIDField = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.NonPublic | BindingFlags.Instance);
            if (objectsByIDField != null)
            {
                var objectsByID = objectsByIDField.GetValue(ZDOMan.instance) as System.Collections.Generic.Dictionary<ZDOID, ZDO>;
                if (objectsByID != null)
                {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Total ZDOs in world: {objectsByID.Count}");

                    foreach (var thorZdo in objectsByID.Values)
                    {
                        var prefab = thorZdo.GetPrefab();
                        if (prefab == thorwardHash || prefab == minithorwardHash)
                        {
                            // Wards with enabled set to false are ignored; a ward without the key
                            // counts as enabled.
                            if (!thorZdo.GetBool(ZDOVars.s_enabled, true))
                                continue;

                            var wardPos = thorZdo.GetPosition();
                            var distance = Vector3.Distance(position, wardPos);
                            float wardRadius;

                            if (prefab == thorwardHash)
                            {
                                // A stored radius of 0 falls back to the configured range, or to
                                // 35 (15 for the mini ward) when that setting is unavailable.
                                wardRadius = thorZdo.GetFloat(Valhalla_Server_Shop.Compatibility.WardIsLove.AzuWardZdoKeys.wardRadius, 0f);
                                if (wardRadius == 0f)
                                {
                                    // 0 means fall back to the configured ward range.
                                    wardRadius = Valhalla_Server_Shop.Compatibility.WardIsLove.WardIsLovePlugin.WardRange()?.Value ?? 35f;
                                }
                            }
                            else
                            {
                                wardRadius = thorZdo.GetFloat(Valhalla_Server_Shop.Compatibility.WardIsLove.AzuWardZdoKeys.wardRadiusMini, 0f);
                                if (wardRadius == 0f)
                                {
                                    wardRadius = Valhalla_Server_Shop.Compatibility.WardIsLove.WardIsLovePlugin.WardRangeMini()?.Value ?? 15f;
                                }
                            }

                            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Found {(prefab == thorwardHash ? "Thorward" : "MiniThorward")} at {wardPos}, radius: {wardRadius}, distance: {distance}");

                            // Blocks when the ward circle and zone circle overlap. With a ward
                            // radius of 35 and a zone radius of 50, a ward 80 away passes and one
                            // 70 away is checked for ownership.
                            if (distance < wardRadius + zoneRadius)
                            {
                                var wardSteamId = thorZdo.GetString("steamID".GetStableHashCode(), "");
                                var playerSteamId = targetPeer.m_socket.GetHostName();

                                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Ward SteamID: {wardSteamId}, Player SteamID: {playerSteamId}");

                                // The "Steam_" text is removed before comparing. A ward with an
                                // empty owner ID is treated as neutral and does not block.
                                if (wardSteamId.Replace("Steam_", "") != playerSteamId && !string.IsNullOrEmpty(wardSteamId))
                                {
                                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] TOO CLOSE TO FOREIGN WARD! Blocking zone creation.");
                                    tooCloseToWard = true;
                                    break;
                                }
                                else
                                {
                                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Close to own ward or neutral, allowing creation");
                                }
                            }
                        }
                    }
                }
                else
                {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] objectsByID is null");
                }
            }
            else
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] m_objectsByID field not found");
            }

            if (tooCloseToWard)
            {
                targetPeer.m_rpc.Invoke("ServerCharacters IngameMessage", "<color=red>Нельзя создать зону рядом с чужим оберегом!</color>");
                return false;
            }

            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Ward check passed");
        }
        catch (Exception ex)
        {
            // Any exception in the ward scan refuses the purchase; unlike the territory check,
            // errors here are not ignored.
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Ward check failed: {ex.Message}");
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Stack trace: {ex.StackTrace}");
            return false;
        }

        // CHECK TERRITORY SYSTEM distance (other zones + backpacks) — sample center and edges for full zone coverage
        var mapZoneRadius = zoneRadius;
        // Nine points are sampled: the center, four points on the axes and four on the diagonals,
        // all at the zone radius. For a radius of 50, a diagonal offset is about (35.36, 0,
        // 35.36), which is 50 from the center.
        var territorySampleOffsets = new[]
        {
            Vector3.zero,
            new Vector3(mapZoneRadius, 0f, 0f),
            new Vector3(-mapZoneRadius, 0f, 0f),
            new Vector3(0f, 0f, mapZoneRadius),
            new Vector3(0f, 0f, -mapZoneRadius),
            new Vector3(mapZoneRadius / Mathf.Sqrt(2f), 0f, mapZoneRadius / Mathf.Sqrt(2f)),
            new Vector3(-mapZoneRadius / Mathf.Sqrt(2f), 0f, mapZoneRadius / Mathf.Sqrt(2f)),
            new Vector3(mapZoneRadius / Mathf.Sqrt(2f), 0f, -mapZoneRadius / Mathf.Sqrt(2f)),
            new Vector3(-mapZoneRadius / Mathf.Sqrt(2f), 0f, -mapZoneRadius / Mathf.Sqrt(2f))
        };

        foreach (var samplePoint in territorySampleOffsets)
        {
            try
            {
                // Each point is checked on its own; an exception skips only that point. The first
                // point inside a territory refuses the purchase.
                if (MarketplaceTerritorySystem.PointInTerritory(position + samplePoint))
            {
                targetPeer.m_rpc.Invoke("ServerCharacters IngameMessage", "<color=red>Нельзя создать зону: слишком близко к чужой территории!</color>");
                return false;
            }
            }
            catch
            {
                // ignore territory errors
            }
        }

        // SAVE TO SINGLE FILE
        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
        // Definitions are appended, so every purchased zone accumulates in this one file.
        File.AppendAllText(destPath, territoryDefinition);
        Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [BuyZoneMap] Zone created for {player} at {position}");

        targetPeer.m_rpc.Invoke("ServerCharacters IngameMessage",
            $"<color=green>[WARGM]</color> <color=white>Ваша зона на карте успешно создана!</color>");

        return true;
    }
}
}
