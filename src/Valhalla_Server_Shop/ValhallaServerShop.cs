/*
 * Runs a shop server inside a BepInEx game-server plugin. It listens on TCP ports, takes purchase,
 * roster, entitlement, catalog and gift requests, and carries them out on the game's main thread.
 * The socket threads put requests into shared concurrent queues and block on each request's Done
 * event with a timeout. Update drains those queues every frame and sets the events. Typed
 * deliveries are deduplicated by delivery id, with per-delivery progress, so a retry resumes after
 * the last item that succeeded. An item catalog built from ObjectDB, with Russian and English
 * names, is cached and rebuilt only when the ObjectDB reference or its item count changes.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace Valhalla_Server_Shop
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("org.bepinex.plugins.valhalla_patches")]
    public partial class ValhallaServerShop : BaseUnityPlugin
    {
        internal const string ModName = "Valhalla Server Shop";
        internal const string ModVersion = "1.5.0";
        internal const string ModGUID = "org.bepinex.plugins.valhalla_server_shop";
        private TcpListener _wargmListener;
        private TcpListener _valhallaStoreListener;
        private const string VipPlayerTag = "<color=#00ffff>💕";
        /// <summary>
        /// Seconds a socket thread waits in TryActionsOnMainThread before it tries to abandon a
        /// queued shop action.
        /// </summary>
        private const int ShopActionTimeoutSeconds = 110;
        private const string RpcScreenCountdownStart = "Valhalla Screen Countdown Start";
        private const string PrivateZoneConfigFile = "TerritoryWargm.cfg";
        private const string PrivateZoneTemplateFile = "private_zone.template";
        private const string MapZoneConfigFile = "TerritoryWargmMap.cfg";
        private const string MapZoneTemplateFile = "map_zone.template";
        private const float PrivateZoneRadius = 200f;
        private const float PrivateZoneGroundHeight = 60f;
        private const float DefaultMapZoneRadius = 150f;
        /// <summary>
        /// Together with _cachedCatalogItemCount, records which ObjectDB the cached catalog was
        /// built from, so RefreshPrefabCatalogIfNeeded can tell when to rebuild.
        /// </summary>
        private static ObjectDB _cachedCatalogObjectDb;
        /// <summary>
        /// Realtime-since-startup moment of the next periodic catalog check. It starts at 0, so the
        /// first Update checks at once.
        /// </summary>
        private static float _nextPrefabCatalogRefresh;
        /// <summary>
        /// Built once by EnsureCatalogLocalizations and reused for every catalog rebuild.
        /// </summary>
        private static Localization _russianLocalization;
        private static Localization _englishLocalization;
        /// <summary>
        /// Set in Awake. While it is still 0, the thread checks treat every caller as the main
        /// thread and run work inline.
        /// </summary>
        private static int _mainThreadId;

        /// <summary>
        /// Accepts a trimmed string of at least 15 characters, all of them digits. A 17-digit
        /// string passes, while "12345" or "7656x..." fail. char.IsDigit also accepts non-ASCII
        /// decimal digits.
        /// </summary>
        private static bool LooksLikeSteamId(string value)
        {
            value = value?.Trim();
            return !string.IsNullOrWhiteSpace(value) && value.Length >= 15 && value.All(char.IsDigit);
        }

        /// <summary>
        /// Returns the first peer in m_peers whose socket host name equals the input, ignoring
        /// case, or whose player name contains it as a substring. A short input can therefore match
        /// whichever peer comes first. Returns null for blank input or when ZNet is not running.
        /// </summary>
        private static ZNetPeer FindPeer(string playerOrSteamId)
        {
            string wanted = playerOrSteamId?.Trim();
            if (string.IsNullOrWhiteSpace(wanted) || ZNet.instance == null) return null;
            foreach (var peer in ZNet.instance.m_peers)
            {
                string hostName = peer.m_socket?.GetHostName();
                if (!string.IsNullOrWhiteSpace(hostName) && string.Equals(hostName, wanted, StringComparison.OrdinalIgnoreCase)) return peer;
                if (!string.IsNullOrWhiteSpace(peer.m_playerName) && peer.m_playerName.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) return peer;
            }
            return null;
        }

        /// <summary>
        /// Prefers the input when it already looks like a Steam id. Otherwise it uses the peer's
        /// host name, or null when there is no peer.
        /// </summary>
        private static string ResolveSteamId(string playerOrSteamId, ZNetPeer peer)
        {
            string value = playerOrSteamId?.Trim();
            if (LooksLikeSteamId(value)) return value;
            return peer?.m_socket?.GetHostName();
        }

        /// <summary>
        /// Dispatches one shop item to the first handler that accepts it and reports which one did.
        /// A trailing ":number" is split off as the level. "SwordIron:3" gives item "SwordIron" at
        /// level 3, "a:b:2" gives "a:b" at level 2, and "X:abc" keeps the whole string at level 1.
        /// </summary>
        private static ActionResult TryActions(string player, string prefab, int count, bool showMessage = true)
        {
            int level = 1;
            string itemName = prefab;
            if (prefab.Contains(":"))
            {
                string[] parts = prefab.Split(':');
                if (parts.Length >= 2 && int.TryParse(parts[parts.Length - 1], out int parsedLevel))
                {
                    itemName = string.Join(":", parts.Take(parts.Length - 1));
                    level = parsedLevel;
                }
            }

            ActionResult actionResult = new ActionResult { Player = player };

            // Private NPC purchases are handled on the calling thread, before the main-thread
            // check.
            if (PrivateNpcShop.IsPrivateNpcPurchase(itemName))
            {
                actionResult.Success = PrivateNpcShop.TryBuyPrivateNpc(player, itemName, count);
                actionResult.ShouldSendMessage = false;
                actionResult.ActionType = "PrivateNpc";
                return actionResult;
            }

            // Off the main thread, the whole call, with the unsplit prefab, is queued for Update.
            // It runs again there, on the main thread, so it does not queue a second time.
            if (_mainThreadId != 0 && Thread.CurrentThread.ManagedThreadId != _mainThreadId)
            {
                return TryActionsOnMainThread(player, prefab, count, showMessage);
            }

            // Order matters: Give is tried before Spawn, and so on down the chain. Give and Spawn
            // get the parsed name and level, while the later handlers get the raw prefab string,
            // suffix included.
            if (Give(player, itemName, count, level, showMessage))
            {
                actionResult.Success = true;
                actionResult.ShouldSendMessage = showMessage;
                actionResult.ActionType = "Give";
            }
            else if (Spawn(player, itemName, count, level, showMessage))
            {
                actionResult.Success = true;
                actionResult.ShouldSendMessage = showMessage;
                actionResult.ActionType = "Spawn";
            }
            else if (VipPlayer(player, prefab))
            {
                actionResult.Success = true;
                actionResult.ShouldSendMessage = false;
                actionResult.ActionType = "VipPlayer";
            }
            else if (BattlePass(player, prefab))
            {
                actionResult.Success = true;
                actionResult.ShouldSendMessage = false;
                actionResult.ActionType = "BattlePass";
            }
            else if (prefab.StartsWith("skill_", StringComparison.OrdinalIgnoreCase) && RaiseSkill(player, prefab, count))
            {
                actionResult.Success = true;
                actionResult.ShouldSendMessage = false;
                actionResult.ActionType = "RaiseSkill";
            }
            else if (UnbanPlayer(player, prefab))
            {
                actionResult.Success = true;
                actionResult.ShouldSendMessage = false;
                actionResult.ActionType = "UnbanPlayer";
            }
            else if (BuyZoneMap(player, prefab))
            {
                actionResult.Success = true;
                actionResult.ShouldSendMessage = false;
                actionResult.ActionType = "BuyZoneMap";
            }
            else if (BuyZone(player, prefab))
            {
                actionResult.Success = true;
                actionResult.ShouldSendMessage = false;
                actionResult.ActionType = "BuyZone";
            }
            else
            {
                actionResult.Success = false;
                actionResult.ShouldSendMessage = false;
                actionResult.ActionType = "None";
            }

            return actionResult;
        }

        /// <summary>
        /// Blocks a socket thread until the main thread has run the action. State is 0 while
        /// queued, 1 once ProcessPendingShopActions has claimed it, and 2 once this thread has
        /// abandoned it.
        /// </summary>
        private static ActionResult TryActionsOnMainThread(string player, string prefab, int count, bool showMessage)
        {
            var action = new PendingShopAction
            {
                Player = player,
                Prefab = prefab,
                Count = count,
                ShowMessage = showMessage
            };

            PendingShopActions.Enqueue(action);
            if (action.Done.Wait(TimeSpan.FromSeconds(ShopActionTimeoutSeconds)))
                return action.Result;
            // A timed-out action is abandoned only if the main thread has not taken it yet; one
            // already running is waited for, so the result reported is the one it had.
            if (Interlocked.CompareExchange(ref action.State, 2, 0) == 1)
            {
                action.Done.Wait();
                return action.Result;
            }

            // Reached only when this thread moved State from 0 to 2, so the main thread will skip
            // the action when it dequeues it.
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient] Timeout waiting shop action on main thread: player={player}, item={prefab}, count={count}");
            return new ActionResult { Player = player, Success = false, ShouldSendMessage = false, ActionType = "Timeout" };
        }

        /// <summary>
        /// Runs queued shop actions on the main thread, at most 100 per frame, so a backlog is
        /// spread over several frames.
        /// </summary>
        private static void ProcessPendingShopActions()
        {
            int processed = 0;
            // The counter is tested before TryDequeue. On the 101st pass no action is taken out of
            // the queue and then dropped.
            while (processed++ < 100 && PendingShopActions.TryDequeue(out PendingShopAction action))
            {
                // Skips actions that a timed-out waiter already marked as abandoned (State 2).
                if (Interlocked.CompareExchange(ref action.State, 1, 0) != 0) continue;
                try
                {
                    action.Result = TryActions(action.Player, action.Prefab, action.Count, action.ShowMessage);
                }
                catch (Exception ex)
                {
                    action.Result = new ActionResult { Player = action.Player, Success = false, ShouldSendMessage = false, ActionType = "Error" };
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [HandleClient] Shop action error: player={action.Player}, item={action.Prefab}, count={action.Count}, error={ex}");
                }
                finally
                {
                    // Set in finally, so the waiting socket thread wakes even when TryActions
                    // throws.
                    action.Done.Set();
                }
            }
        }

        /// <summary>
        /// Waits up to 5 seconds. On timeout it returns an empty list, which looks the same as a
        /// server with nobody online.
        /// </summary>
        private static List<OnlinePlayer> GetOnlineRosterOnMainThread()
        {
            var request = new PendingRosterRequest();
            PendingRosterRequests.Enqueue(request);
            return request.Done.Wait(TimeSpan.FromSeconds(5)) ? request.Players : new List<OnlinePlayer>();
        }

        /// <summary>
        /// Lists only peers that have both a host name (used as the Steam id) and a player name.
        /// The queue is drained completely each frame.
        /// </summary>
        private static void ProcessPendingRosterRequests()
        {
            while (PendingRosterRequests.TryDequeue(out PendingRosterRequest request))
            {
                try
                {
                    if (ZNet.instance != null)
                    {
                        foreach (var peer in ZNet.instance.m_peers)
                        {
                            string steamId = peer.m_socket?.GetHostName();
                            if (!string.IsNullOrWhiteSpace(steamId) && !string.IsNullOrWhiteSpace(peer.m_playerName))
                                request.Players.Add(new OnlinePlayer { SteamId = steamId, Name = peer.m_playerName });
                        }
                    }
                }
                finally
                {
                    request.Done.Set();
                }
            }
        }

        /// <summary>
        /// Waits up to 5 seconds for a snapshot. On timeout it returns ok=false with an error, not
        /// an empty snapshot.
        /// </summary>
        private static EntitlementSnapshot GetEntitlementsOnMainThread()
        {
            var request = new PendingEntitlementsRequest();
            PendingEntitlementsRequests.Enqueue(request);
            return request.Done.Wait(TimeSpan.FromSeconds(5))
                ? request.Snapshot
                : new EntitlementSnapshot { ok = false, error = "Entitlement lookup timed out on the game thread." };
        }

        private static void ProcessPendingEntitlementsRequests()
        {
            while (PendingEntitlementsRequests.TryDequeue(out PendingEntitlementsRequest request))
            {
                try
                {
                    // Both config files and a running ZNet are required. If any one is missing,
                    // the whole snapshot is reported as failed.
                    string battlePassFile = Path.Combine(Paths.ConfigPath, "Battlepass", "Battlepass.cfg");
                    string vipFile = Path.Combine(Paths.ConfigPath, "Marketplace", "MarketPlace.cfg");
                    if (!File.Exists(battlePassFile) || !File.Exists(vipFile) || ZNet.instance == null)
                    {
                        request.Snapshot = new EntitlementSnapshot { ok = false, error = "BattlePass/VIP configuration or ZNet is unavailable." };
                        // continue still runs the finally block, so the waiter is signalled on
                        // this path too.
                        continue;
                    }
                    request.Snapshot = new EntitlementSnapshot
                    {
                        ok = true,
                        battlePassSteamIds = ReadConfigSteamIds(battlePassFile, "Premium Users ="),
                        vipSteamIds = ReadConfigSteamIds(vipFile, "VIPplayersList ="),
                        bannedSteamIds = ZNet.instance.Banned.Where(LooksLikeSteamId).Distinct().ToList()
                    };
                }
                catch (Exception ex)
                {
                    request.Snapshot = new EntitlementSnapshot { ok = false, error = ex.Message };
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Entitlements] Snapshot error: {ex}");
                }
                finally { request.Done.Set(); }
            }
        }

        /// <summary>
        /// Reads the first line whose trimmed start begins with the exact key, spacing included,
        /// and splits the text after its first '=' on commas. "VIPplayersList = A, bad, A, B" keeps
        /// A and B, given that A and B each pass LooksLikeSteamId, with duplicates removed in
        /// first-seen order. A missing line gives an empty list.
        /// </summary>
        private static List<string> ReadConfigSteamIds(string path, string key)
        {
            string line = File.ReadLines(path).FirstOrDefault(x => x.TrimStart().StartsWith(key, StringComparison.Ordinal));
            if (string.IsNullOrWhiteSpace(line)) return new List<string>();
            int equals = line.IndexOf('=');
            if (equals < 0) return new List<string>();
            return line.Substring(equals + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(LooksLikeSteamId).Distinct().ToList();
        }

        /// <summary>
        /// Waits up to 10 seconds, longer than the other lookups, since a forced catalog rebuild
        /// may run on the main thread first.
        /// </summary>
        private static PrefabCatalogResponse GetPrefabCatalogOnMainThread()
        {
            var request = new PendingPrefabCatalogRequest();
            PendingPrefabCatalogRequests.Enqueue(request);
            return request.Done.Wait(TimeSpan.FromSeconds(10))
                ? request.Response
                : new PrefabCatalogResponse { ok = false, error = "Prefab catalog timed out on the game thread." };
        }

        private static void ProcessPendingPrefabCatalogRequests()
        {
            while (PendingPrefabCatalogRequests.TryDequeue(out var request))
            {
                try
                {
                    // With force, the catalog is rebuilt only when it is empty or ObjectDB
                    // changed. See the second check in RefreshPrefabCatalogIfNeeded.
                    bool ok = RefreshPrefabCatalogIfNeeded(force: true);
                    // The lock keeps the generation and item list from coming from two different
                    // rebuilds.
                    lock (PrefabCatalogLock)
                    {
                        request.Response = new PrefabCatalogResponse
                        {
                            ok = ok,
                            error = ok ? "" : "ObjectDB is not ready yet.",
                            generation = _prefabCatalogGeneration,
                            items = ok
                                ? _prefabCatalog.Select(x => new PrefabCatalogItem { prefab = x.prefab, nameRu = x.nameRu, nameEn = x.nameEn }).Concat(GetSkillCatalog())
                                    .GroupBy(x => x.prefab, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList()
                                : new List<PrefabCatalogItem>()
                        };
                    }
                }
                catch (Exception ex)
                {
                    request.Response = new PrefabCatalogResponse { ok = false, error = ex.Message };
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrefabCatalog] Request error: {ex}");
                }
                finally { request.Done.Set(); }
            }
        }

        /// <summary>
        /// Runs inline when already on the main thread or before Awake. Otherwise it queues and
        /// waits 10 seconds. On timeout it returns false, even if the message is sent later.
        /// </summary>
        private static bool SendGiftNotificationOnMainThread(string player, string message)
        {
            if (_mainThreadId == 0 || Thread.CurrentThread.ManagedThreadId == _mainThreadId)
                return SendGiftNotification(player, message);

            var request = new PendingGiftNotification { Player = player, Message = message };
            PendingGiftNotifications.Enqueue(request);
            return request.Done.Wait(TimeSpan.FromSeconds(10)) && request.Success;
        }

        private static void ProcessPendingGiftNotifications()
        {
            while (PendingGiftNotifications.TryDequeue(out var request))
            {
                try { request.Success = SendGiftNotification(request.Player, request.Message); }
                catch (Exception ex) { Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Gift] Notification error: {ex}"); request.Success = false; }
                finally { request.Done.Set(); }
            }
        }

        /// <summary>
        /// Tries two channels: a centered message through the peer's "ServerCharacters
        /// IngameMessage" RPC and a routed shout in chat. The result is true if either invoke
        /// completed without throwing, which does not show that the client displayed it. It returns
        /// false when no peer or peer RPC is found.
        /// </summary>
        private static bool SendGiftNotification(string player, string customMessage)
        {
            ZNetPeer peer = FindPeer(player);
            if (peer?.m_rpc == null) return false;

            string text = CleanGiftMessage(customMessage);
            string chatText = "[VÄLHALLA] Вам подарок из магазина!" + (string.IsNullOrWhiteSpace(text) ? "" : " Сообщение: " + text);
            string centerText = "<color=#42d39b>[VÄLHALLA]</color> <color=white>Вам подарок из магазина!</color>" +
                (string.IsNullOrWhiteSpace(text) ? "" : "\n<color=#fff3b0>" + text + "</color>");
            bool sent = false;

            try { peer.m_rpc.Invoke("ServerCharacters IngameMessage", centerText); sent = true; }
            catch (Exception ex) { Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Gift] Center message failed for {player}: {ex.Message}"); }

            // Vanilla chat fallback.
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    // The local user info is renamed so the chat line shows "VÄLHALLA" as the
                    // sender.
                    UserInfo sender = UserInfo.GetLocalUser();
                    sender.Name = "VÄLHALLA";
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ChatMessage",
                        Vector3.zero, (int)Talker.Type.Shout, sender, chatText);
                    sent = true;
                }
            }
            catch (Exception ex) { Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Gift] Chat message failed for {player}: {ex.Message}"); }

            if (sent) Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Gift] Notification sent to {peer.m_playerName} ({ResolveSteamId(player, peer)}).");
            return sent;
        }

        /// <summary>
        /// Turns control characters other than tab, LF and CR into spaces, then collapses all
        /// whitespace runs to one space and trims. Angle brackets become single guillemets, so
        /// player text is not read as rich-text tags inside the colored center message. The result
        /// is cut to 240 characters. "Hi\t&lt;b&gt;you&lt;/b&gt;" becomes "Hi ‹b›you‹/b›".
        /// </summary>
        private static string CleanGiftMessage(string value)
        {
            string text = Regex.Replace(value ?? "", @"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", " ");
            text = Regex.Replace(text, @"\s+", " ").Trim();
            text = text.Replace('<', '‹').Replace('>', '›');
            return text.Length <= 240 ? text : text.Substring(0, 240);
        }

        /// <summary>
        /// Concurrent requests with the same DeliveryId share one Lazy, so ProcessTypedDeliveryOnce
        /// runs once and every caller gets its result or exception. Non-positive ids are rejected
        /// before any lookup.
        /// </summary>
        private static bool ProcessTypedDelivery(ShopRequest request)
        {
            if (request == null || request.DeliveryId <= 0) return false;
            var delivery = ActiveDeliveries.GetOrAdd(request.DeliveryId,
                _ => new Lazy<bool>(() => ProcessTypedDeliveryOnce(request), LazyThreadSafetyMode.ExecutionAndPublication));
            try { return delivery.Value; }
            finally { ((ICollection<KeyValuePair<long, Lazy<bool>>>)ActiveDeliveries).Remove(new KeyValuePair<long, Lazy<bool>>(request.DeliveryId, delivery)); }
        }

        /// <summary>
        /// Carries out every item of a typed delivery and returns true only when all succeeded or
        /// the delivery was already completed. The player must be a Steam id and the request must
        /// hold 1 to 500 items. Deliveries refused during a private NPC cooldown stay refused.
        /// </summary>
        private static bool ProcessTypedDeliveryOnce(ShopRequest request)
        {
            if (request != null && ConfirmedNonDeliveries.ContainsKey(request.DeliveryId)) return false;
            if (request == null || request.DeliveryId <= 0 || !LooksLikeSteamId(request.Player) ||
                request.Items == null || request.Items.Count == 0 || request.Items.Count > 500)
                return false;

            lock (CompletedDeliveriesLock)
            {
                if (CompletedDeliveries.Contains(request.DeliveryId)) return true;
            }

            // A retry of a delivery that failed part way skips the items it already carried out.
            int delivered = DeliveryProgress.TryGetValue(request.DeliveryId, out int progress) ? progress : 0, index = 0;
            foreach (var item in request.Items)
            {
                if (index++ < delivered) continue;
                // Each item needs a name and a count from 1 to 100000. A bad item ends the
                // delivery as failed, and earlier items stay recorded in the progress.
                if (item == null || string.IsNullOrWhiteSpace(item.Item) || item.Count <= 0 || item.Count > 100000) return false;
                string actionItem = item.Item.Trim();
                // A character-reset item returns the reset's result at once. Later items are not
                // processed and the delivery is not added to CompletedDeliveries here.
                if (actionItem.Equals("valh_playerdelete", StringComparison.OrdinalIgnoreCase))
                {
                    return ResetCharacterOnMainThread(request);
                }
                // The private NPC path applies only to a delivery of exactly one item with count
                // 1. Other NPC purchases reach TryActions.
                if (request.Items.Count == 1 && item.Count == 1 && PrivateNpcShop.IsPrivateNpcPurchase(actionItem))
                {
                    if (!PrivateNpcShop.TryBuyPrivateNpc(request.Player, actionItem, item.Count, out bool cooldownActive))
                    {
                        // An active cooldown marks the id as a confirmed non-delivery, so retries
                        // fail at the first check without buying again.
                        if (cooldownActive) ConfirmedNonDeliveries.TryAdd(request.DeliveryId, true);
                        return false;
                    }
                    continue;
                }

                if (!TryActions(request.Player, actionItem, item.Count, showMessage: false).Success)
                    return false;
                // index was already incremented, so it equals the number of items done, current
                // one included.
                DeliveryProgress[request.DeliveryId] = index;
            }

            // Items are already delivered; a failed notification is only logged.
            if (request.IsGift && !SendGiftNotificationOnMainThread(request.Player, request.GiftMessage))
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [Gift] Items delivered, but notification could not be sent for delivery {request.DeliveryId}.");

            // Completion and progress cleanup happen under one lock with the completed check
            // above. The set is capped at 10000 ids by dropping the smallest id.
            lock (CompletedDeliveriesLock)
            {
                CompletedDeliveries.Add(request.DeliveryId);
                DeliveryProgress.TryRemove(request.DeliveryId, out _);
                if (CompletedDeliveries.Count > 10000)
                    CompletedDeliveries.Remove(CompletedDeliveries.Min());
            }
            return true;
        }

        /// <summary>
        /// Returns false while ObjectDB or its item list is missing. The catalog counts as current
        /// when ObjectDB is the same instance with the same item count and the catalog is
        /// non-empty.
        /// </summary>
        private static bool RefreshPrefabCatalogIfNeeded(bool force = false)
        {
            ObjectDB currentObjectDb = ObjectDB.instance;
            if (currentObjectDb == null || currentObjectDb.m_items == null)
                return false;

            int currentItemCount = currentObjectDb.m_items.Count;
            if (!force && ReferenceEquals(_cachedCatalogObjectDb, currentObjectDb) && _cachedCatalogItemCount == currentItemCount)
                return true;

            if (ReferenceEquals(_cachedCatalogObjectDb, currentObjectDb) && _cachedCatalogItemCount == currentItemCount && _prefabCatalog.Count > 0)
                return true;

            try
            {
                EnsureCatalogLocalizations();
                // Takes prefabs with an ItemDrop, keeps the first of any names that differ only in
                // case, and sorts by prefab name ignoring case.
                var nextCatalog = currentObjectDb.m_items
                    .Where(prefab => prefab != null && !string.IsNullOrWhiteSpace(prefab.name) && prefab.GetComponent<ItemDrop>() != null)
                    .GroupBy(prefab => prefab.name, StringComparer.OrdinalIgnoreCase)
                    .Select(group =>
                    {
                        GameObject prefab = group.First();
                        ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                        string rawName = itemDrop.m_itemData?.m_shared?.m_name;
                        if (string.IsNullOrWhiteSpace(rawName))
                            rawName = prefab.name;
                        // English falls back to the prefab name and Russian falls back to the
                        // English name. An item with no Russian text therefore shows its English
                        // name.
                        string englishName = LocalizeCatalogName(_englishLocalization, rawName, prefab.name);
                        string russianName = LocalizeCatalogName(_russianLocalization, rawName, englishName);
                        return new PrefabCatalogItem
                        {
                            prefab = prefab.name,
                            nameRu = russianName,
                            nameEn = englishName
                        };
                    })
                    .OrderBy(item => item.prefab, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                lock (PrefabCatalogLock)
                {
                    _prefabCatalog = nextCatalog;
                    // The generation is the rebuild time in Unix milliseconds, so clients can tell
                    // when the list changed.
                    _prefabCatalogGeneration = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                }
                // The cache markers are set only after a successful build. After an exception the
                // next periodic call tries again.
                _cachedCatalogObjectDb = currentObjectDb;
                _cachedCatalogItemCount = currentItemCount;
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrefabCatalog] Cached {nextCatalog.Count} ObjectDB items.");
                return true;
            }
            catch (Exception ex)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrefabCatalog] Cache refresh error: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Called every frame from Update, but looks at ObjectDB only every 30 seconds of real
        /// time, and rebuilds only on change.
        /// </summary>
        private static void RefreshPrefabCatalogPeriodically()
        {
            if (Time.realtimeSinceStartup < _nextPrefabCatalogRefresh)
                return;

            _nextPrefabCatalogRefresh = Time.realtimeSinceStartup + 30f;
            RefreshPrefabCatalogIfNeeded();
        }

        /// <summary>
        /// Builds the two language instances once. If either build throws, both fall back to
        /// Localization.instance, and since both are then non-null, there is no further attempt.
        /// </summary>
        private static void EnsureCatalogLocalizations()
        {
            if (_russianLocalization != null && _englishLocalization != null)
                return;

            try
            {
                _russianLocalization = CreateCatalogLocalization("Russian");
                _englishLocalization = CreateCatalogLocalization("English");
            }
            catch
            {
                _russianLocalization = Localization.instance;
                _englishLocalization = Localization.instance;
            }
        }

        /// <summary>
        /// Creates a separate Localization through its non-public parameterless constructor and
        /// loads the given language into it.
        /// </summary>
        private static Localization CreateCatalogLocalization(string language)
        {
            Localization localization = (Localization)Activator.CreateInstance(
                typeof(Localization),
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                Array.Empty<object>(),
                null);
            localization.SetupLanguage(language);
            return localization;
        }

        /// <summary>
        /// Accepts a translation only if it is non-blank, differs from the raw token, and does not
        /// contain "MISSING". "$item_x" translated to "Iron sword" is returned, while an
        /// untranslated "$item_x" gives the fallback.
        /// </summary>
        private static string LocalizeCatalogName(Localization localization, string rawName, string fallback)
        {
            if (localization == null || string.IsNullOrWhiteSpace(rawName))
                return fallback;

            string localized = localization.Localize(rawName);
            if (!string.IsNullOrWhiteSpace(localized)
                && localized != rawName
                && localized.IndexOf("MISSING", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return localized;
            }

            return fallback;
        }

        public void Awake()
        {
            // Recorded first, since every later main-thread check depends on it.
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            EnsurePrivateZoneTemplateFile();
            EnsureMapZoneTemplateFile();
            PrivateNpcShop.Initialize(Config);
            // Config values are read once here, so changing them needs a restart.
            WargmPort = Config.Bind("Connection", "WargmPort", 6050, "Legacy WARGM port; 0 disables it.").Value;
            ValhallaStorePort = Config.Bind("Connection", "StorePort", 6051, "Loopback-only store TCP port. Unique per instance.").Value;
            StoreServerId = Config.Bind("Connection", "StoreServerId", 1L, "Server ID from the store admin Servers tab.").Value;
            // Throwing stops Awake after the templates and NPC shop are set up, but before either
            // listener starts.
            if (ValhallaStorePort < 1024 || ValhallaStorePort > 65535 || StoreServerId < 1)
                throw new InvalidOperationException("Invalid store port or server ID.");
            // The legacy listener binds to all addresses and does not take typed requests. The
            // store listener binds to loopback only and takes them.
            if (WargmPort > 0) _wargmListener = StartShopListener(IPAddress.Any, WargmPort, false, "WARGM");
            _valhallaStoreListener = StartShopListener(IPAddress.Loopback, ValhallaStorePort, true, "VÄLHALLA STORE");
        }

        /// <summary>
        /// Runs on the main thread each frame and answers every queue the socket threads wait on.
        /// Only shop actions are capped per frame.
        /// </summary>
        private void Update()
        {
            ProcessPendingShopActions();
            ProcessPendingRosterRequests();
            ProcessPendingEntitlementsRequests();
            ProcessCharacterRequests();
            ProcessPendingPrefabCatalogRequests();
            ProcessPendingGiftNotifications();
            RefreshPrefabCatalogPeriodically();
            PrivateNpcShop.Update();
        }

        /// <summary>
        /// Starts listening and launches the accept loop, which returns at its first await. A
        /// SocketException, such as a port in use, is logged and gives null, so that listener stays
        /// off.
        /// </summary>
        private static TcpListener StartShopListener(IPAddress address, int port, bool allowTypedRequests, string listenerName)
        {
            try
            {
                var listener = new TcpListener(address, port);
                listener.Start();
                AcceptClientConnections(listener, allowTypedRequests, listenerName);
                Write($"[VSS] {listenerName} listener started on {address}:{port}");
                return listener;
            }
            catch (SocketException ex)
            {
                Write($"[VSS] Error starting {listenerName} listener on {address}:{port}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The accept loop runs for the life of the listener. Because of ConfigureAwait(false),
        /// HandleClient is called on the thread the await resumes on, not on the main thread.
        /// </summary>
        private static async void AcceptClientConnections(TcpListener activeListener, bool allowTypedRequests, string listenerName)
        {
            try
            {
                while (true)
                {
                    TcpClient client;
                    // A failed accept while the listener still listens is logged and the loop goes on.
                    try { client = await activeListener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (SocketException ex) when (activeListener.Server.IsBound)
                    {
                        Write($"{DateTime.Now} [VSS] Error accepting {listenerName} connection: {ex.Message}");
                        continue;
                    }
                    HandleClient(client, allowTypedRequests, listenerName);
                }
            }
            catch (ObjectDisposedException)
            {
                // Listener was disposed because mod/server is shutting down.
            }
            catch (SocketException ex)
            {
                Write($"{DateTime.Now} [VSS] Error accepting {listenerName} connection: {ex.Message}");
            }
        }
    }
}
