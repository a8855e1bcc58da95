/*
 * Handles private marketplace NPCs on the server: selling them, and the later requests their
 * owners and admins make. A purchase on a worker thread goes through TryBuyPrivateNpc, which
 * queues a PendingPurchase and blocks twice. It waits first for the queued purchase to produce a
 * PendingPlacement, then for that placement to finish. BuyPrivateNpcOnMainThread builds such a
 * placement, stores it in PendingPlacements under a fresh token and starts placement on the
 * buyer's client. Client requests arrive through the one RPC that TryRegisterRpc registers on the
 * server; RPC_PrivateNpcRequest dispatches them by request type. Most handlers check owner or
 * admin rights, write ZDO keys, force-send the ZDO and answer through SendFeedback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace Valhalla_Server_Shop
{
    public partial class ValhallaServerShop : BaseUnityPlugin
    {
        private static partial class PrivateNpcShop
        {
            /// <summary>
            /// Returns true only when a placement finished successfully. It returns false for items
            /// that are not private NPCs, for calls on the main thread, and when either wait runs
            /// out. The first wait lasts up to 10 seconds for the queued purchase to set Done,
            /// Result and Placement. The second wait is sized by GetPlacementWaitTimeout.
            /// confirmedNotDelivered becomes true only when the placement signalled failure and
            /// CreationStarted was never set. Every timeout or early return leaves it false, so
            /// false means the outcome is unknown as well as delivered.
            /// </summary>
            public static bool TryBuyPrivateNpc(string player, string item, int count, out bool confirmedNotDelivered)
            {
                confirmedNotDelivered = false;
                if (!IsPrivateNpcItem(item))
                {
                    return false;
                }

                // The waits below block the calling thread until other code sets the Done events.
                // A call from the thread recorded in _mainThreadId is refused with a log line
                // instead of blocking that thread.
                if (Thread.CurrentThread.ManagedThreadId == _mainThreadId)
                {
                    Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Покупка NPC вызвана на главном потоке, ожидание установки невозможно: игрок={1}, товар={2}", DateTime.Now, player, item));
                    return false;
                }

                PendingPurchase purchase = new PendingPurchase
                {
                    Player = player,
                    Item = item,
                    Count = count
                };
                PendingPurchases.Enqueue(purchase);

                // A timeout, a false Result and a null Placement all end here with
                // confirmedNotDelivered still false. Nothing at this point proves whether an NPC
                // will appear.
                if (!purchase.Done.Wait(TimeSpan.FromSeconds(10d)) || !purchase.Result || purchase.Placement == null)
                {
                    return false;
                }

                // The timeout is computed from WaitUntilUtc at this moment, so time already spent
                // in the first wait is not counted twice.
                TimeSpan waitTimeout = GetPlacementWaitTimeout(purchase.Placement);
                if (!purchase.Placement.Done.Wait(waitTimeout))
                {
                    return false;
                }

                // A failure counts as a confirmed non-delivery only if creation never began. A
                // failure after creation started leaves the flag false, because an NPC may exist.
                confirmedNotDelivered = !purchase.Placement.Result && !purchase.Placement.CreationStarted;
                return purchase.Placement.Result;
            }

            private static bool IsPrivateNpcItem(string item)
            {
                // A null or blank item never counts as a private NPC purchase, and this check
                // keeps Split off null input.
                if (string.IsNullOrWhiteSpace(item))
                {
                    return false;
                }

                // Only the text before the first '|' is the purchase key; anything after it is
                // left for ParseOptions. For example, "Private NPC|name=Bob" yields "Private NPC",
                // which normalizes to "privatenpc".
                string itemKey = item.Split(new char[] { '|' })[0].Trim();
                string normalized = NormalizePurchaseKey(itemKey);
                // Each allowed key is normalized the same way, so "private_npc" and "Private-NPC"
                // in PurchaseKeys both match "privatenpc". The comparison ignores case even though
                // both sides are already lowercased.
                return PurchaseKeys.Any(allowed => string.Equals(normalized, NormalizePurchaseKey(allowed), StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Public wrapper over the same key test that TryBuyPrivateNpc uses.
            /// </summary>
            public static bool IsPrivateNpcPurchase(string item)
            {
                return IsPrivateNpcItem(item);
            }

            private static string NormalizePurchaseKey(string key)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return "";
                }

                // Spaces, underscores and hyphens are removed before lowercasing, so "
                // Private_NPC-1 " becomes "privatenpc1". Blank input gives "", which matches only
                // an allowed key that also normalizes to "".
                return key.Replace(" ", "").Replace("_", "").Replace("-", "").Trim().ToLowerInvariant();
            }

            /// <summary>
            /// Returns null when the buyer has no peer or no resolvable SteamID; TryBuyPrivateNpc
            /// treats that as a failed purchase. Each option is resolved in a fixed order: first a
            /// value parsed from the item text, then the config entry, then the built-in default
            /// constant. Each value then passes through its own validator or clamp.
            /// </summary>
            private static PendingPlacement BuyPrivateNpcOnMainThread(string player, string item, int count)
            {
                ZNetPeer peer = FindPeer(player);
                if (peer == null)
                {
                    Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Игрок не найден на сервере: {1}", DateTime.Now, player));
                    return null;
                }

                string ownerId = ResolveSteamId(player, peer);
                if (string.IsNullOrWhiteSpace(ownerId))
                {
                    Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось определить SteamID игрока: {1}", DateTime.Now, player));
                    return null;
                }

                Dictionary<string, string> options = ParseOptions(item);
                string profile = GetOption(options, "profile", _defaultProfile?.Value ?? DefaultProfile).ToLowerInvariant();
                string model = ValidateModel(GetOption(options, "model", _defaultModel?.Value ?? DefaultModel));
                string name = SanitizeName(GetOption(options, "name", _defaultName?.Value ?? DefaultName));
                float scale = ClampScale(GetOptionFloat(options, "scale", _defaultScale?.Value ?? DefaultScale));
                string password = NormalizePassword(GetOption(options, "password", _defaultPassword?.Value ?? DefaultPassword));
                // The "N" format gives 32 hex digits without hyphens. This token is the key of the
                // placement in PendingPlacements.
                string token = Guid.NewGuid().ToString("N");
                string dialogueBaseUid = CreateDialogueBaseUid(peer.m_playerName);
                // The base UID comes from the player's name and is kept as DialogueFileBaseUid.
                // The separate DialogueUid comes from CreateAvailableDialogueUid applied to that
                // base.
                string dialogueUid = CreateAvailableDialogueUid(dialogueBaseUid);
                // The placement time never drops below 5 seconds, even if the config holds 0 or a
                // negative value.
                int seconds = Mathf.Max(5, _placementSeconds?.Value ?? DefaultPlacementSeconds);
                DateTime now = DateTime.UtcNow;

                // ExpiresAtUtc limits only how long the placement start may take to be delivered.
                // WaitUntilUtc also adds the player's placement time and a completion grace. If
                // the delivery timeout were 30 seconds, seconds 60 and the grace 10, WaitUntilUtc
                // would be now + 100 seconds.
                PendingPlacement placement = new PendingPlacement
                {
                    Token = token,
                    OwnerId = ownerId,
                    PlayerName = peer.m_playerName,
                    Item = item,
                    Name = name,
                    Profile = profile,
                    DialogueUid = dialogueUid,
                    DialogueFileBaseUid = dialogueBaseUid,
                    Model = model,
                    Scale = scale,
                    Password = password,
                    ExpiresAtUtc = now.AddSeconds(PlacementStartDeliveryTimeoutSeconds),
                    WaitUntilUtc = now.AddSeconds(PlacementStartDeliveryTimeoutSeconds + seconds + PlacementCompletionGraceSeconds),
                    PlacementSeconds = seconds
                };

                // The placement is stored before the start message is sent, so the token is
                // registered before the client can act on it. A token that repeats would replace
                // the older entry.
                PendingPlacements[token] = placement;

                // A client that is still loading gets no start message here; the placement stays
                // in PendingPlacements and is still returned as accepted.
                if (IsPeerReadyForPlacement(peer))
                {
                    SendPlacementStart(peer, placement);
                }
                else
                {
                    Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Покупка принята во время загрузки игрока, ожидаем готовность клиента: игрок={1}, steamid={2}, заявка={3}", DateTime.Now, peer.m_playerName, ownerId, token));
                }

                // This log line runs in both branches, so it records acceptance even when the
                // start message was held back.
                Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Покупка принята, запущен выбор места: игрок={1}, steamid={2}, заявка={3}, диалог={4}, товар={5}", DateTime.Now, peer.m_playerName, ownerId, token, dialogueUid, item));
                return placement;
            }

            private static TimeSpan GetPlacementWaitTimeout(PendingPlacement placement)
            {
                // Waits for the remaining time until WaitUntilUtc plus
                // PlacementWaitSignalGraceSeconds, with a floor of 5 seconds. If 40 seconds remain
                // and the grace is 5, the wait is 45 seconds. If WaitUntilUtc has already passed,
                // the negative total is raised to 5.
                return TimeSpan.FromSeconds(Math.Max(5d, (placement.WaitUntilUtc - DateTime.UtcNow).TotalSeconds + PlacementWaitSignalGraceSeconds));
            }

            /// <summary>
            /// Creates the NPC as a bare ZDO that copies the prefab's ZNetView persistence, type,
            /// distance and optional scale settings, without instantiating a GameObject. It returns
            /// null when the prefab has no ZNetView or ZDOMan is missing. The NPC is turned toward
            /// lookAtPosition around the vertical axis only.
            /// </summary>
            private static ZDO CreatePrivateNpcZdo(Vector3 position, Vector3 lookAtPosition)
            {
                ZNetView prefabView = ZNetScene.instance.GetPrefab(MarketplaceNpcPrefab)?.GetComponent<ZNetView>();
                if (prefabView == null || ZDOMan.instance == null)
                {
                    return null;
                }

                Quaternion rotation = Quaternion.identity;
                Vector3 direction = lookAtPosition - position;
                // The height difference is dropped so the NPC stays upright. Below 0.01 squared
                // magnitude (0.1 units of horizontal distance) the direction is too short to
                // normalize reliably, so identity rotation is kept.
                direction.y = 0f;
                if (direction.sqrMagnitude > 0.01f)
                {
                    rotation = Quaternion.LookRotation(direction.normalized);
                }

                // The same stable hash is used to create the ZDO and to set its prefab.
                ZDO zdo = ZDOMan.instance.CreateNewZDO(position, MarketplaceNpcPrefab.GetStableHashCode());
                zdo.Persistent = prefabView.m_persistent;
                zdo.Type = prefabView.m_type;
                zdo.Distant = prefabView.m_distant;
                zdo.SetPrefab(MarketplaceNpcPrefab.GetStableHashCode());
                zdo.SetRotation(rotation);

                if (prefabView.m_syncInitialScale)
                {
                    zdo.Set("scale", prefabView.transform.localScale);
                }

                // The new ZDO starts with owner 0, that is, with no owning session.
                zdo.SetOwner(0L);
                return zdo;
            }

            private static void ApplyMainSettings(ZDO npc, string name, string profile, string dialogue, string model, float scale)
            {
                // The Marketplace buffer type is written as the starting type; callers that must
                // keep an existing type set it again afterwards.
                npc.Set("KGmarketNPC", MarketplaceNpcTypeBuffer);
                // A blank profile falls back to DefaultProfile rather than being stored empty.
                npc.Set("KGnpcProfile", string.IsNullOrWhiteSpace(profile) ? DefaultProfile : profile);
                // The dialogue UID is sanitized and lowercased before it is stored.
                npc.Set("KGnpcDialogue", SanitizeDialogueUid(dialogue).ToLowerInvariant());
                // An empty name is stored as a flag next to the value produced by
                // GetStoredNpcName, so the name key itself never has to be blank.
                npc.Set(KeyEmptyName, string.IsNullOrWhiteSpace(name));
                npc.Set("KGnpcNameOverride", GetStoredNpcName(name));
                npc.Set("KGnpcModelOverride", SanitizeModelOverride(model));
                // NaN means "keep the current scale". LinkExistingNpcRequest passes NaN when the
                // admin sent no scale, and then KGnpcScale is not written.
                if (!float.IsNaN(scale))
                {
                    npc.Set("KGnpcScale", ClampScale(scale));
                }
                // Every call resets the pinned flag to false.
                npc.Set("KGmarketPinned", false);
            }

            /// <summary>
            /// Registers the request handler at most once, and only on a server. While ZRoutedRpc
            /// or ZNet is not ready yet it returns without setting _rpcRegistered, so a later call
            /// can still register.
            /// </summary>
            private static void TryRegisterRpc()
            {
                if (_rpcRegistered || ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }

                ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, RPC_PrivateNpcRequest);
                _rpcRegistered = true;
                Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] RPC зарегистрирован", DateTime.Now));
            }

            /// <summary>
            /// A package starts with an int request type and the target ZDOID; the rest depends on
            /// the type. PlaceNpc, LogAction and LinkExisting are sent on before the private-NPC
            /// check, because they must work with a missing or not-yet-private NPC. Every other
            /// type needs an existing ZDO with KeyIsPrivateNpc set. An exception is only logged,
            /// and the sender gets no feedback.
            /// </summary>
            private static void RPC_PrivateNpcRequest(long sender, ZPackage package)
            {
                try
                {
                    RequestType requestType = (RequestType)package.ReadInt();
                    ZDOID zdoid = package.ReadZDOID();
                    // GetZDO can return null here, for example for an empty ZDOID. The three early
                    // branches receive that null as is.
                    ZDO npc = ZDOMan.instance.GetZDO(zdoid);

                    // LogAction requests are not written to this dispatch log.
                    if (requestType != RequestType.LogAction)
                    {
                        Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] RPC: {1}, отправитель={2}, npc={3}", DateTime.Now, RequestTypeToRussian(requestType), sender, zdoid));
                    }

                    if (requestType == RequestType.PlaceNpc)
                    {
                        PlaceNpcRequest(sender, package);
                        return;
                    }

                    if (requestType == RequestType.LogAction)
                    {
                        LogActionRequest(sender, npc, package);
                        return;
                    }

                    if (requestType == RequestType.LinkExisting)
                    {
                        LinkExistingNpcRequest(sender, npc, package);
                        return;
                    }

                    // Types that reach this point act on an NPC that must already be private; a
                    // missing or foreign ZDO gets a failure reply.
                    if (npc == null || !npc.GetBool(KeyIsPrivateNpc))
                    {
                        SendFeedback(sender, zdoid, false, "NPC не найден.");
                        return;
                    }

                    // A request type with no case here is ignored without any reply.
                    switch (requestType)
                    {
                        case RequestType.ApplySettings:
                            ApplySettingsRequest(sender, npc, package);
                            break;
                        case RequestType.Rotate:
                            RotateRequest(sender, npc, package);
                            break;
                        case RequestType.Move:
                            MoveRequest(sender, npc, package);
                            break;
                        case RequestType.CheckPassword:
                            CheckPasswordRequest(sender, npc, package);
                            break;
                        case RequestType.UpdateOwners:
                            UpdateOwnersRequest(sender, npc, package);
                            break;
                        case RequestType.RemoveOwner:
                            RemoveOwnerRequest(sender, npc, package);
                            break;
                        case RequestType.SetPosition:
                            SetPositionRequest(sender, npc, package);
                            break;
                        case RequestType.GetPresentation:
                            GetPresentationRequest(sender, npc);
                            break;
                        case RequestType.UpdatePresentation:
                            UpdatePresentationRequest(sender, npc, package);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Ошибка RPC: {1}", DateTime.Now, ex));
                }
            }

            /// <summary>
            /// Only an owner or an admin may change settings. The payload order is name, model,
            /// scale, password. A NaN scale keeps the stored scale and any other value is clamped.
            /// The password "__CLEAR__" erases the password, a blank one leaves it as it is, and
            /// any other value is normalized and saved.
            /// </summary>
            private static void ApplySettingsRequest(long sender, ZDO npc, ZPackage package)
            {
                if (!(IsOwner(sender, npc) || IsAdminSender(sender)))
                {
                    SendFeedback(sender, npc.m_uid, false, "Настраивать этого NPC может только владелец или администратор.");
                    return;
                }

                string requestedName = SanitizeName(package.ReadString());
                string model = SanitizeModelOverride(package.ReadString());
                float requestedScale = package.ReadSingle();
                string password = package.ReadString();
                float currentScale = npc.GetFloat("KGnpcScale", 1f);
                float scale = float.IsNaN(requestedScale) ? currentScale : ClampScale(requestedScale);
                bool emptyName = string.IsNullOrWhiteSpace(requestedName);
                string name = GetStoredNpcName(requestedName);

                // Before writing, the ZDO owner is reset to 0, as in the other settings and owner
                // handlers. The move and rotate handlers instead take ownership with the server
                // session id.
                npc.SetOwner(0L);
                npc.Set(KeyEmptyName, emptyName);
                npc.Set("KGnpcNameOverride", name);
                npc.Set("KGnpcModelOverride", model);
                npc.Set("KGnpcScale", scale);
                if (password == "__CLEAR__")
                {
                    npc.Set(KeyPassword, "");
                }
                else if (!string.IsNullOrWhiteSpace(password))
                {
                    npc.Set(KeyPassword, NormalizePassword(password));
                }

                // The password is read back after the writes, so after a clear it is "" and after
                // a new password it is the normalized form.
                string finalPassword = npc.GetString(KeyPassword, "");
                // The generated dialogue is rewritten only when the password was cleared or
                // replaced, not when the request left it blank.
                if (password == "__CLEAR__" || !string.IsNullOrWhiteSpace(password))
                {
                    UpdateGeneratedDialoguePassword(npc, finalPassword);
                }

                BroadcastMarketplaceNpcRefresh(npc, name, model);
                ZDOMan.instance.ForceSendZDO(npc.m_uid);
                SendFeedback(sender, npc.m_uid, true, "Настройки NPC сохранены.");
            }

            private static void GetPresentationRequest(long sender, ZDO npc)
            {
                if (!(IsOwner(sender, npc) || IsAdminSender(sender)))
                {
                    SendFeedback(sender, npc.m_uid, false, "Просматривать настройки этого NPC может только владелец.");
                    return;
                }

                // A missing type defaults to the buffer type, and any stored value is clamped into
                // 0..MarketplaceNpcTypeMax before being sent.
                int type = Mathf.Clamp(npc.GetInt("KGmarketNPC", MarketplaceNpcTypeBuffer), 0, MarketplaceNpcTypeMax);
                string greeting = ReadDialogueGreeting(npc);
                SendPresentation(sender, npc.m_uid, type, greeting);
            }

            /// <summary>
            /// The greeting is written to the dialogue file first. If the main dialogue section
            /// cannot be found, the handler stops before the ZDO type changes, so the type and the
            /// text are saved together or not at all.
            /// </summary>
            private static void UpdatePresentationRequest(long sender, ZDO npc, ZPackage package)
            {
                if (!(IsOwner(sender, npc) || IsAdminSender(sender)))
                {
                    SendFeedback(sender, npc.m_uid, false, "Менять текст и тип этого NPC может только владелец.");
                    return;
                }

                // A client may send any int; it is clamped into 0..MarketplaceNpcTypeMax, so for
                // example -3 becomes 0.
                int type = Mathf.Clamp(package.ReadInt(), 0, MarketplaceNpcTypeMax);
                string greeting = SanitizeDialogueGreeting(package.ReadString());
                string fileName;

                if (!TryUpdateDialogueGreeting(npc, greeting, out fileName))
                {
                    SendFeedback(sender, npc.m_uid, false, "Не удалось найти основной раздел диалога NPC.");
                    return;
                }

                npc.SetOwner(0L);
                npc.Set("KGmarketNPC", type);
                ZDOMan.instance.ForceSendZDO(npc.m_uid);

                BroadcastMarketplaceNpcType(npc, type);
                // Dialogues are reloaded after the file edit so the new greeting is used, and the
                // reply then echoes the stored type and greeting.
                ReloadMarketplaceDialogues();
                SendPresentation(sender, npc.m_uid, type, greeting);
                SendFeedback(sender, npc.m_uid, true, "Текст и тип NPC сохранены.");
                Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Текст и тип NPC обновлены: игрок={1}, npc={2}, тип={3}, файл={4}, текст=\"{5}\"", DateTime.Now, GetSenderUserId(sender), npc.m_uid, type, fileName, greeting));
            }

            /// <summary>
            /// Adds owners and never removes any. The existing list comes first, so its first
            /// entry, which RemoveOwnerRequest treats as the main owner, stays first. A non-admin
            /// sender is appended as well, so they always stay in the list; an admin is not added.
            /// Duplicates are dropped case-insensitively and the first occurrence is kept. For
            /// example, old "A,B", requested "C,A" and sender B give "A,B,C".
            /// </summary>
            private static void UpdateOwnersRequest(long sender, ZDO npc, ZPackage package)
            {
                bool adminSender = IsAdminSender(sender);
                if (!(IsOwner(sender, npc) || adminSender))
                {
                    SendFeedback(sender, npc.m_uid, false, "Менять доступ к этому NPC может только владелец.");
                    return;
                }

                string requestedOwner = NormalizeOwnerList(package.ReadString());
                if (string.IsNullOrWhiteSpace(requestedOwner))
                {
                    SendFeedback(sender, npc.m_uid, false, "SteamID игрока не указан.");
                    return;
                }

                string oldOwners = NormalizeOwnerList(npc.GetString(KeyOwner, ""));
                IEnumerable<string> owners = SplitOwnerIds(oldOwners).Concat(SplitOwnerIds(requestedOwner));
                string senderUserId = GetSenderUserId(sender);
                if (!adminSender && !string.IsNullOrWhiteSpace(senderUserId))
                {
                    owners = owners.Concat(new string[] { senderUserId });
                }

                // Distinct removes later repeats, so the order of first appearance becomes the
                // stored order.
                string newOwners = string.Join(",", owners.Distinct(StringComparer.OrdinalIgnoreCase));
                if (string.IsNullOrWhiteSpace(newOwners))
                {
                    SendFeedback(sender, npc.m_uid, false, "SteamID игрока не указан.");
                    return;
                }

                npc.SetOwner(0L);
                npc.Set(KeyOwner, newOwners);
                ZDOMan.instance.ForceSendZDO(npc.m_uid);
                Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Доступ к NPC обновлён: игрок={1}, steamid={2}, npc={3}, старыеВладельцы={4}, новыеВладельцы={5}", DateTime.Now, GetSenderPlayerLabel(sender), senderUserId, npc.m_uid, oldOwners, newOwners));
                SendFeedback(sender, npc.m_uid, true, "Доступ к NPC обновлён.");
            }

            /// <summary>
            /// Removes one SteamID from the comma-separated owner list. A non-admin may not remove
            /// themselves or the first listed owner; nobody may leave the list empty. An admin who
            /// removes the main owner makes the next entry the main owner. For example, removing B
            /// from "A,B,C" stores "A,C". An ID that is not in the list still returns success, and
            /// the deduplicated list is saved again.
            /// </summary>
            private static void RemoveOwnerRequest(long sender, ZDO npc, ZPackage package)
            {
                bool adminSender = IsAdminSender(sender);
                if (!(IsOwner(sender, npc) || adminSender))
                {
                    SendFeedback(sender, npc.m_uid, false, "Менять доступ к этому NPC может только владелец.");
                    return;
                }

                string ownerToRemove = NormalizeOwnerId(package.ReadString());
                if (string.IsNullOrWhiteSpace(ownerToRemove))
                {
                    SendFeedback(sender, npc.m_uid, false, "SteamID игрока не указан.");
                    return;
                }

                string senderUserId = GetSenderUserId(sender);
                if (!adminSender && string.Equals(ownerToRemove, NormalizeOwnerId(senderUserId), StringComparison.OrdinalIgnoreCase))
                {
                    SendFeedback(sender, npc.m_uid, false, "Нельзя убрать из доступа самого себя.");
                    return;
                }

                string oldOwners = NormalizeOwnerList(npc.GetString(KeyOwner, ""));
                // Duplicates are removed here as well, so saving after a removal also cleans up
                // repeated IDs.
                List<string> owners = SplitOwnerIds(oldOwners).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                string mainOwner = owners.FirstOrDefault() ?? "";

                if (!adminSender && string.Equals(ownerToRemove, mainOwner, StringComparison.OrdinalIgnoreCase))
                {
                    SendFeedback(sender, npc.m_uid, false, "Нельзя удалить основного владельца NPC.");
                    return;
                }

                List<string> remainingOwners = owners
                    .Where(owner => !string.Equals(owner, ownerToRemove, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (remainingOwners.Count == 0)
                {
                    SendFeedback(sender, npc.m_uid, false, "Нельзя оставить NPC без владельцев.");
                    return;
                }

                string newOwners = string.Join(",", remainingOwners);
                npc.SetOwner(0L);
                npc.Set(KeyOwner, newOwners);
                ZDOMan.instance.ForceSendZDO(npc.m_uid);
                Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Владелец удалён из доступа NPC: игрок={1}, steamid={2}, npc={3}, удалён={4}, старыеВладельцы={5}, новыеВладельцы={6}", DateTime.Now, GetSenderPlayerLabel(sender), senderUserId, npc.m_uid, ownerToRemove, oldOwners, newOwners));
                SendFeedback(sender, npc.m_uid, true, "Игрок удалён из доступа к NPC.");
            }

            /// <summary>
            /// Turns the NPC around the vertical axis using the sender's character position.
            /// faceToPlayer true points the NPC toward the player; false points it directly away. A
            /// player within 0.1 units horizontally is rejected, because the direction would be too
            /// short to normalize.
            /// </summary>
            private static void RotateRequest(long sender, ZDO npc, ZPackage package)
            {
                if (!(IsOwner(sender, npc) || IsAdminSender(sender)))
                {
                    SendFeedback(sender, npc.m_uid, false, "Поворачивать этого NPC может только владелец.");
                    return;
                }

                ZNetPeer peer = ZNet.instance?.GetPeer(sender);
                ZDO playerZdo = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (playerZdo == null)
                {
                    SendFeedback(sender, npc.m_uid, false, "Игрок не найден.");
                    return;
                }

                bool faceToPlayer = package.ReadBool();
                Vector3 direction = faceToPlayer
                    ? playerZdo.m_position - npc.GetPosition()
                    : npc.GetPosition() - playerZdo.m_position;
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.01f)
                {
                    SendFeedback(sender, npc.m_uid, false, "Слишком близко к NPC для поворота.");
                    return;
                }

                Quaternion rotation = Quaternion.LookRotation(direction.normalized);
                // The server takes ownership of the ZDO before rotating it. Whether the live
                // object was also updated is only logged; it does not change the reply.
                npc.SetOwner(ZDOMan.GetSessionID());
                npc.SetRotation(rotation);
                bool appliedLive = ApplyLiveNpcTransform(npc, null, rotation);
                ZDOMan.instance.ForceSendZDO(npc.m_uid);
                Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Игрок повернул NPC: игрок={1}, npc={2}, лицомКИгроку={3}, позицияИгрока={4}, позицияNpc={5}, примененоКОбъекту={6}", DateTime.Now, GetSenderUserId(sender), npc.m_uid, faceToPlayer, playerZdo.m_position, npc.GetPosition(), appliedLive));
                SendFeedback(sender, npc.m_uid, true, "NPC повёрнут.");
            }

            /// <summary>
            /// Moves the NPC by one step in a direction the client sends. The horizontal part is
            /// capped at unit length, so a diagonal is not longer than a straight step. The
            /// vertical part is clamped to -1..1 and scaled by its own step. For example, direction
            /// (1,0,1) with step 0.5 gives about (0.354, 0, 0.354). A y of 3 moves up by exactly
            /// verticalStep.
            /// </summary>
            private static void MoveRequest(long sender, ZDO npc, ZPackage package)
            {
                if (!(IsOwner(sender, npc) || IsAdminSender(sender)))
                {
                    SendFeedback(sender, npc.m_uid, false, "Двигать этого NPC может только владелец.");
                    return;
                }

                ZNetPeer peer = ZNet.instance?.GetPeer(sender);
                ZDO playerZdo = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (playerZdo == null)
                {
                    SendFeedback(sender, npc.m_uid, false, "Игрок не найден.");
                    return;
                }

                Vector3 direction = package.ReadVector3();
                // Config values are clamped, so a horizontal step always lies in 0.05..2 and a
                // vertical step in 0.05..1.
                float step = Mathf.Clamp(_moveStep?.Value ?? DefaultMoveStep, 0.05f, 2f);
                float verticalStep = Mathf.Clamp(_verticalMoveStep?.Value ?? DefaultVerticalMoveStep, 0.05f, 1f);
                Vector3 horizontal = new Vector3(direction.x, 0f, direction.z);
                if (horizontal.sqrMagnitude > 1f)
                {
                    horizontal.Normalize();
                }

                Vector3 delta = horizontal * step + Vector3.up * Mathf.Clamp(direction.y, -1f, 1f) * verticalStep;
                Vector3 oldPosition = GetNpcPosition(npc);
                Vector3 position = oldPosition + delta;
                // The limit is at least 2 units and is measured from the player to the new
                // position only, so a step back toward the player is allowed even when the NPC is
                // already far away.
                float maxDistance = Mathf.Max(2f, _maxMoveDistanceFromPlayer?.Value ?? DefaultMaxMoveDistanceFromPlayer);
                if (Vector3.Distance(playerZdo.m_position, position) > maxDistance)
                {
                    SendFeedback(sender, npc.m_uid, false, "NPC слишком далеко от вас.");
                    Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Перемещение NPC отклонено: игрок={1}, npc={2}, стараяПозиция={3}, запрос={4}, новаяПозиция={5}, позицияИгрока={6}, максимумДистанции={7}", DateTime.Now, GetSenderUserId(sender), npc.m_uid, oldPosition, direction, position, playerZdo.m_position, maxDistance));
                    return;
                }

                npc.SetOwner(ZDOMan.GetSessionID());
                npc.SetPosition(position);
                bool appliedLive = ApplyLiveNpcTransform(npc, position, null);
                ZDOMan.instance.ForceSendZDO(npc.m_uid);
                Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Игрок переместил NPC: игрок={1}, npc={2}, стараяПозиция={3}, новаяПозиция={4}, запрос={5}, шаг={6}, вертикальныйШаг={7}, примененоКОбъекту={8}", DateTime.Now, GetSenderUserId(sender), npc.m_uid, oldPosition, position, direction, step, verticalStep, appliedLive));
                SendFeedback(sender, npc.m_uid, true, "NPC перемещён.");
            }

            private static void SetPositionRequest(long sender, ZDO npc, ZPackage package)
            {
                if (!(IsOwner(sender, npc) || IsAdminSender(sender)))
                {
                    SendFeedback(sender, npc.m_uid, false, "Перемещать этого NPC может только владелец.");
                    return;
                }

                Vector3 position = package.ReadVector3();
                // Absolute placement has no distance-to-player check. It accepts only finite
                // coordinates within 100000 on x and z and within 10000 on y.
                if (!IsFinite(position) || Mathf.Abs(position.x) > 100000f || Mathf.Abs(position.y) > 10000f || Mathf.Abs(position.z) > 100000f)
                {
                    SendFeedback(sender, npc.m_uid, false, "Указаны недопустимые координаты NPC.");
                    return;
                }

                Vector3 oldPosition = GetNpcPosition(npc);
                npc.SetOwner(ZDOMan.GetSessionID());
                npc.SetPosition(position);
                bool appliedLive = ApplyLiveNpcTransform(npc, position, null);
                ZDOMan.instance.ForceSendZDO(npc.m_uid);
                Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] NPC перемещён по координатам: игрок={1}, npc={2}, стараяПозиция={3}, новаяПозиция={4}, примененоКОбъекту={5}", DateTime.Now, GetSenderUserId(sender), npc.m_uid, oldPosition, position, appliedLive));
                SendFeedback(sender, npc.m_uid, true, "NPC перемещён по указанным координатам.");
            }

            /// <summary>
            /// Admin only: turns any existing NPC ZDO into a private NPC or rebinds one. The
            /// payload order is owner list, dialogue UID, password, name, model, scale, profile,
            /// dialogue file. All fields are read before the owner and the UID are validated. A NaN
            /// scale stays NaN, so ApplyMainSettings leaves KGnpcScale untouched.
            /// </summary>
            private static void LinkExistingNpcRequest(long sender, ZDO npc, ZPackage package)
            {
                if (!IsAdminSender(sender))
                {
                    // A non-admin may aim at a missing NPC, so the reply falls back to ZDOID.None.
                    SendFeedback(sender, npc != null ? npc.m_uid : ZDOID.None, false, "Привязывать NPC может только админ.");
                    Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Привязка NPC отклонена: отправитель={1}, пользователь={2} не админ", DateTime.Now, sender, GetSenderUserId(sender)));
                    return;
                }

                if (npc == null)
                {
                    SendFeedback(sender, ZDOID.None, false, "NPC не найден.");
                    return;
                }

                // Read before ApplyMainSettings overwrites the type with the buffer type, so a
                // relinked private NPC keeps its existing type.
                bool wasPrivateNpc = npc.GetBool(KeyIsPrivateNpc);
                int npcType = Mathf.Clamp(npc.GetInt("KGmarketNPC", MarketplaceNpcTypeBuffer), 0, MarketplaceNpcTypeMax);

                string owner = NormalizeOwnerList(package.ReadString());
                string dialogueUid = SanitizeDialogueUid(package.ReadString());
                string password = NormalizePassword(package.ReadString());
                string name = SanitizeName(package.ReadString());
                string model = SanitizeModelOverride(package.ReadString());
                float requestedScale = package.ReadSingle();
                float scale = float.IsNaN(requestedScale) ? float.NaN : ClampScale(requestedScale);
                string profile = package.ReadString();
                // The stored dialogue file path is resolved from the requested file name together
                // with the sanitized dialogue UID.
                string dialogueFile = ResolveDialogueFilePath(package.ReadString(), dialogueUid);

                if (string.IsNullOrWhiteSpace(owner))
                {
                    SendFeedback(sender, npc.m_uid, false, "SteamID владельца не указан.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(dialogueUid))
                {
                    SendFeedback(sender, npc.m_uid, false, "Dialogue UID не указан.");
                    return;
                }

                // The private-NPC keys are written before ApplyMainSettings, which sets the common
                // marketplace keys and resets the type to the buffer type.
                npc.SetOwner(0L);
                npc.Set(KeyIsPrivateNpc, true);
                npc.Set(KeyOwner, owner);
                npc.Set(KeyPassword, password);
                npc.Set(KeyDialogueUid, dialogueUid);
                npc.Set(KeyDialogueFile, dialogueFile);
                ApplyMainSettings(npc, name, profile, dialogueUid, model, scale);
                // Only an NPC that was already private gets its clamped earlier type back; a newly
                // linked one keeps the buffer type.
                if (wasPrivateNpc)
                {
                    npc.Set("KGmarketNPC", npcType);
                }
                // The refresh is broadcast with the stored form of the name, which is the same
                // value ApplyMainSettings wrote.
                BroadcastMarketplaceNpcRefresh(npc, GetStoredNpcName(name), model);
                if (wasPrivateNpc)
                {
                    BroadcastMarketplaceNpcType(npc, npcType);
                }
                ZDOMan.instance.ForceSendZDO(npc.m_uid);
                ApplyExistingZoneTeleport(npc);
                // The log shows "не изменялся" for a NaN scale; otherwise it shows the clamped
                // scale with up to two decimals in invariant culture, such as 1.25.
                string scaleText = float.IsNaN(scale) ? "не изменялся" : scale.ToString("0.##", CultureInfo.InvariantCulture);
                Write(string.Format("{0:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Админ привязал существующего NPC: админ={1}, npc={2}, владелец={3}, диалог={4}, файл={5}, имя=\"{6}\", модель={7}, размер={8}, профиль={9}", DateTime.Now, GetSenderUserId(sender), npc.m_uid, owner, dialogueUid, dialogueFile, name, model, scaleText, profile));
                SendFeedback(sender, npc.m_uid, true, "NPC привязан к игроку.");
            }
        }
    }
}
