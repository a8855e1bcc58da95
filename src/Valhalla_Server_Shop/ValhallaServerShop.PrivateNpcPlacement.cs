/*
 * Runs the server side of private NPC placement and the helpers around it. Placement is a
 * handshake over a token. SendPlacementStart sends the token and a timer to the owner's client,
 * and is repeated until the client answers. The client's "PlacementTimerReceived" action, routed
 * through LogActionRequest, confirms it and restarts the expiry. PlaceNpcRequest then checks the
 * token against PendingPlacements, creates and tags the NPC ZDO, and finishes the entry through
 * CompletePlacement, as the cleanup passes also do. The remaining code checks owners and
 * passwords, resolves dialogue .cfg paths under the dialogue config folder, parses options, and
 * cleans names, keys, models and scale.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Debug = UnityEngine.Debug;
using File = System.IO.File;
using Object = UnityEngine.Object;

namespace Valhalla_Server_Shop
{
    public partial class ValhallaServerShop : BaseUnityPlugin
    {
        private static partial class PrivateNpcShop
        {
            /// <summary>
            /// Reads the token and then the Vector3, in that order. The token must name a pending
            /// placement owned by the sender. Both early rejections return without
            /// CompletePlacement, so a stale or foreign request leaves the real owner's entry
            /// pending. Every later failure does complete it with false.
            /// </summary>
            private static void PlaceNpcRequest(long sender, ZPackage package)
            {
                string token = package.ReadString();
                Vector3 targetPosition = package.ReadVector3();
                // The owner id is the peer's socket host name, or empty for an unknown peer; an
                // empty id cannot equal a stored owner below.
                string owner = GetSenderUserId(sender);
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Игрок отправил точку установки: игрок={owner}, заявка={token}, точка={targetPosition}");
                PendingPlacement placement;
                if (string.IsNullOrWhiteSpace(token) || !PendingPlacements.TryGetValue(token, out placement))
                {
                    SendFeedback(sender, ZDOID.None, false, "Заявка на установку NPC не найдена или устарела.");
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Установка NPC отклонена: заявка не найдена или устарела, игрок={owner}, заявка={token}");
                    return;
                }

                if (!string.Equals(placement.OwnerId, owner, StringComparison.OrdinalIgnoreCase))
                {
                    SendFeedback(sender, ZDOID.None, false, "Эта заявка на NPC принадлежит другому игроку.");
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Установка NPC отклонена: заявка принадлежит другому игроку, владелец={placement.OwnerId}, отправитель={owner}, заявка={token}");
                    return;
                }

                // The player's character ZDO gives the reference position for clamping and for
                // CreatePrivateNpcZdo. A peer with no spawned character ends the placement with a
                // false result.
                ZNetPeer peer = ZNet.instance?.GetPeer(sender);
                ZDO playerZdo = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (playerZdo == null)
                {
                    SendFeedback(sender, ZDOID.None, false, "Игрок не найден.");
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Установка NPC отклонена: ZDO игрока не найден, игрок={owner}, заявка={token}");
                    CompletePlacement(token, placement, false);
                    return;
                }

                bool positionWasClamped;
                // The requested point is checked against the player's position; positionWasClamped
                // only reports whether it changed and appears only in the final log line.
                Vector3 position = SanitizePlacementPosition(targetPosition, playerZdo.m_position, out positionWasClamped);
                // The dialogue file is written and the dialogue set reloaded before the ZDO is
                // created; the returned path is stored on the NPC under KeyDialogueFile.
                string dialogueFile = WriteGeneratedDialogueFile(placement);
                ReloadMarketplaceDialogues();

                // Set before the creation attempt, so it stays true even when creation fails and
                // the placement completes with false.
                placement.CreationStarted = true;
                ZDO npc = CreatePrivateNpcZdo(position, playerZdo.m_position);
                if (npc == null)
                {
                    SendFeedback(sender, ZDOID.None, false, "Не удалось создать MarketPlaceNPC.");
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось создать NPC: префаб={MarketplaceNpcPrefab}, игрок={owner}, заявка={token}");
                    CompletePlacement(token, placement, false);
                    return;
                }

                // The private flag, owner, password, dialogue UID and file path are set, together
                // with ApplyMainSettings, before ForceSendZDO, so the forced send already carries
                // all of them.
                npc.Set(KeyIsPrivateNpc, true);
                npc.Set(KeyOwner, placement.OwnerId);
                npc.Set(KeyPassword, placement.Password);
                npc.Set(KeyDialogueUid, placement.DialogueUid);
                npc.Set(KeyDialogueFile, dialogueFile);
                ApplyMainSettings(npc, placement.Name, placement.Profile, placement.DialogueUid, placement.Model, placement.Scale);
                ZDOMan.instance.ForceSendZDO(npc.m_uid);
                ApplyExistingZoneTeleport(npc);
                // Completing signals Done with true and removes the token, so a repeated request
                // with the same token is answered as not found.
                CompletePlacement(token, placement, true);

                SendIngameMessage(peer, "Личный NPC установлен. Подойдите к нему и нажмите Shift+E для настройки.");
                SendFeedback(sender, npc.m_uid, true, "Личный NPC установлен.");
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] NPC создан: npc={npc.m_uid}, игрок={placement.PlayerName}, steamid={placement.OwnerId}, заявка={token}, позиция={position}, позицияОграничена={positionWasClamped}, диалог={placement.DialogueUid}, файл={dialogueFile}");
            }

            /// <summary>
            /// Stores the result, sets the Done wait handle and then removes the token from
            /// PendingPlacements. A null placement does nothing. A blank token still signals Done
            /// but leaves the dictionary unchanged.
            /// </summary>
            private static void CompletePlacement(string token, PendingPlacement placement, bool result)
            {
                if (placement == null)
                {
                    return;
                }

                placement.Result = result;
                placement.Done.Set();
                if (!string.IsNullOrWhiteSpace(token))
                {
                    PendingPlacements.Remove(token);
                }
            }
           

            /// <summary>
            /// The package holds two strings, action then details. "PlacementTimerReceived" is
            /// never logged; it goes to placement confirmation. Of all other actions only those
            /// passed by ShouldLogClientAction are written, and the rest are dropped without a
            /// reply.
            /// </summary>
            private static void LogActionRequest(long sender, ZDO npc, ZPackage package)
            {
                string action = package.ReadString();
                string details = package.ReadString();
                if (string.Equals(action, "PlacementTimerReceived", StringComparison.OrdinalIgnoreCase))
                {
                    ConfirmPlacementTimerReceived(sender, details);
                    return;
                }

                if (!ShouldLogClientAction(action))
                {
                    return;
                }

                string owner = GetSenderUserId(sender);
                // npc may be null when the action had no target. The dialogue id falls back from
                // KeyDialogueUid to the "KGnpcDialogue" key and then to empty.
                string npcText = npc == null ? "NPC=нет" : $"NPC={npc.m_uid}, владелец={npc.GetString(KeyOwner, "")}, диалог={npc.GetString(KeyDialogueUid, npc.GetString("KGnpcDialogue", ""))}";
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Действие игрока: игрок={GetSenderPlayerLabel(sender)}, steamid={owner}, действие={TranslateClientAction(action)}; {npcText}; {TranslateClientDetails(details)}");
            }

            private static bool ShouldLogClientAction(string action)
            {
                // Only these two action names are logged, matched case-insensitively.
                return string.Equals(action, "OpenSettings", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(action, "CloseSettingsSummary", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Ignores a missing or unknown token, a sender other than the owner, and a placement
            /// already confirmed. The expiry is therefore pushed back at most once per placement,
            /// and resends stop once the flag is set.
            /// </summary>
            private static void ConfirmPlacementTimerReceived(long sender, string details)
            {
                string token = ExtractDetailValue(details, "token");
                PendingPlacement placement;
                if (string.IsNullOrWhiteSpace(token) || !PendingPlacements.TryGetValue(token, out placement))
                {
                    return;
                }

                string owner = GetSenderUserId(sender);
                if (!string.Equals(placement.OwnerId, owner, StringComparison.OrdinalIgnoreCase) || placement.PlacementStartConfirmed)
                {
                    return;
                }

                placement.PlacementStartConfirmed = true;
                // Expiry restarts from the moment of confirmation. With PlacementSeconds 30, the
                // entry expires 30 seconds plus PlacementCompletionGraceSeconds after now, however
                // many resends came first.
                placement.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(placement.PlacementSeconds + PlacementCompletionGraceSeconds);
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Клиент получил таймер установки: игрок={GetSenderPlayerLabel(sender)}, steamid={GetSenderUserId(sender)}, заявка={token}, попытокОтправки={placement.PlacementStartSendCount}");
            }

            /// <summary>
            /// Pulls one value from a details string of key=value pairs split by commas or
            /// semicolons; blank input, a blank key or a missing key gives empty.
            /// </summary>
            private static string ExtractDetailValue(string details, string key)
            {
                if (string.IsNullOrWhiteSpace(details) || string.IsNullOrWhiteSpace(key))
                {
                    return "";
                }

                // The key must open the string or follow a comma or semicolon plus optional
                // spaces, so "token" does not match inside "oldtoken=x". The value runs to the
                // next separator. For "a=1, token=abc;b=2" the result is "abc".
                Match match = Regex.Match(details, @"(?:^|[,;]\s*)" + Regex.Escape(key) + @"=([^,;]+)");
                if (!match.Success)
                {
                    return "";
                }

                return match.Groups[1].Value.Trim();
            }

           

            /// <summary>
            /// Uses the transform of the locally instantiated object when one exists, otherwise the
            /// position stored on the ZDO.
            /// </summary>
            private static Vector3 GetNpcPosition(ZDO npc)
            {
                GameObject instance = ZNetScene.instance?.FindInstance(npc.m_uid);
                if (instance)
                {
                    return instance.transform.position;
                }

                return npc.GetPosition();
            }

            /// <summary>
            /// Changes only the locally loaded instance; a null argument leaves that part alone. It
            /// returns false and changes nothing when no instance is found.
            /// </summary>
            private static bool ApplyLiveNpcTransform(ZDO npc, Vector3? position, Quaternion? rotation)
            {
                GameObject instance = ZNetScene.instance?.FindInstance(npc.m_uid);
                if (!instance)
                {
                    return false;
                }

                if (position.HasValue)
                {
                    instance.transform.position = position.Value;
                }

                if (rotation.HasValue)
                {
                    instance.transform.rotation = rotation.Value;
                }

                // Flags the transform so code that checks Transform.hasChanged sees the move.
                instance.transform.hasChanged = true;
                return true;
            }

    

            /// <summary>
            /// Sends two routed RPCs to every peer, addressed to the NPC's ZDO id, with the new
            /// name and the new model. Does nothing when routing is not set up or npc is null.
            /// </summary>
            private static void BroadcastMarketplaceNpcRefresh(ZDO npc, string name, string model)
            {
                if (ZRoutedRpc.instance == null || npc == null)
                {
                    return;
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, npc.m_uid, "KGmarket overridename", new object[] { name });
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, npc.m_uid, "KGmarket overridemodel", new object[] { model });
            }

            /// <summary>
            /// Same addressing as the name and model refresh, with a single RPC carrying the
            /// numeric NPC type.
            /// </summary>
            private static void BroadcastMarketplaceNpcType(ZDO npc, int npcType)
            {
                if (ZRoutedRpc.instance == null || npc == null)
                {
                    return;
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, npc.m_uid, "KGMarket changeNpcType", new object[] { npcType });
            }

            /// <summary>
            /// With no stored password, access is granted without reading the package. Otherwise
            /// the entered string goes through NormalizePassword and is compared ordinally, so
            /// letter case matters.
            /// </summary>
            private static void CheckPasswordRequest(long sender, ZDO npc, ZPackage package)
            {
                string password = npc.GetString(KeyPassword, "");
                if (string.IsNullOrWhiteSpace(password))
                {
                    SendFeedback(sender, npc.m_uid, true, "Доступ открыт.");
                    return;
                }

                string entered = package.ReadString();
                bool ok = string.Equals(password, NormalizePassword(entered), StringComparison.Ordinal);
                SendFeedback(sender, npc.m_uid, ok, ok ? "Доступ открыт." : "Неверный пароль.");
            }

            /// <summary>
            /// True when the sender's user id appears in the comma- or space-separated owner list
            /// stored under KeyOwner.
            /// </summary>
            private static bool IsOwner(long sender, ZDO npc)
            {
                string owners = npc.GetString(KeyOwner, "");
                string playerUserId = GetSenderUserId(sender);
                return OwnerListContains(owners, playerUserId);
            }

            /// <summary>
            /// Both sides drop a leading "Steam_" and spaces and are compared case-insensitively.
            /// Owners "Steam_123, 456" with user id "123" give true; a blank user id never matches.
            /// </summary>
            private static bool OwnerListContains(string owners, string userId)
            {
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return false;
                }

                string normalizedUserId = NormalizeOwnerId(userId);
                return SplitOwnerIds(owners).Any(owner => string.Equals(owner, normalizedUserId, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Lazy iterator. It splits on commas, semicolons and whitespace, normalizes each part,
            /// and skips parts that end up empty, such as a bare "Steam_".
            /// </summary>
            private static IEnumerable<string> SplitOwnerIds(string owners)
            {
                if (string.IsNullOrWhiteSpace(owners))
                {
                    yield break;
                }

                foreach (string part in owners.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string normalized = NormalizeOwnerId(part);
                    if (!string.IsNullOrWhiteSpace(normalized))
                    {
                        yield return normalized;
                    }
                }
            }

            /// <summary>
            /// Returns the trimmed socket host name, or empty when the peer or socket is missing.
            /// The same value serves as owner id in every check here.
            /// </summary>
            private static string GetSenderUserId(long sender)
            {
                ZNetPeer peer = ZNet.instance?.GetPeer(sender);
                if (peer?.m_socket != null)
                {
                    return peer.m_socket.GetHostName()?.Trim();
                }

                return "";
            }

            /// <summary>
            /// Name used only in log lines; an unknown peer or blank name gives the fixed
            /// placeholder.
            /// </summary>
            private static string GetSenderPlayerLabel(long sender)
            {
                string playerName = ZNet.instance?.GetPeer(sender)?.m_playerName;
                if (!string.IsNullOrWhiteSpace(playerName))
                {
                    return playerName.Trim();
                }

                return "неизвестно";
            }

            /// <summary>
            /// Outside a running ZNet nobody is admin. On the server, sender 0 or the server's own
            /// peer id counts as admin. Any other sender needs a host name that ZNet.IsAdmin
            /// accepts.
            /// </summary>
            private static bool IsAdminSender(long sender)
            {
                if (ZNet.instance == null)
                {
                    return false;
                }

                if (ZNet.instance.IsServer() && (sender == 0L || sender == ZRoutedRpc.instance?.GetServerPeerID()))
                {
                    return true;
                }

                string userId = ZNet.instance.GetPeer(sender)?.m_socket?.GetHostName();
                return !string.IsNullOrWhiteSpace(userId) && ZNet.instance.IsAdmin(userId);
            }

            /// <summary>
            /// Trims, removes one leading "Steam_" prefix in any case, and trims again: "
            /// Steam_7656 " becomes "7656".
            /// </summary>
            private static string NormalizeOwnerId(string owner)
            {
                owner = (owner ?? "").Trim();
                if (owner.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase))
                {
                    owner = owner.Substring("Steam_".Length);
                }

                return owner.Trim();
            }

            private static string NormalizeOwnerList(string owners)
            {
                // Splits, normalizes and removes case-insensitive duplicates, keeping first
                // occurrences: "Steam_1; 1 ,2" gives "1,2".
                return string.Join(",", SplitOwnerIds(owners).Distinct(StringComparer.OrdinalIgnoreCase));
            }

            /// <summary>
            /// An explicit file input always wins. If it cannot be resolved, the normalized input
            /// itself is returned rather than empty. Without a file, the UID is tried in order: its
            /// generated file, the generated file for the UID minus a numeric suffix, a header
            /// search for the UID, then a header search for that base UID.
            /// </summary>
            private static string ResolveDialogueFilePath(string file, string dialogue)
            {
                file = NormalizeDialogueFileInput(file);
                if (!string.IsNullOrWhiteSpace(file))
                {
                    string resolvedFile = ResolveDialogueFileInput(file);
                    if (!string.IsNullOrWhiteSpace(resolvedFile))
                    {
                        return resolvedFile;
                    }
                    return file;
                }

                string uid = SanitizeDialogueUid(dialogue);
                if (string.IsNullOrWhiteSpace(uid))
                {
                    return "";
                }

                string generated = GetGeneratedDialogueFilePath(uid);
                if (File.Exists(generated))
                {
                    return generated;
                }

                // Drops one trailing underscore plus digits: "shop_12" becomes "shop". When
                // nothing is removed, both base-UID lookups are skipped.
                string baseUid = Regex.Replace(uid, @"_\d+$", "");
                if (!string.Equals(baseUid, uid, StringComparison.Ordinal))
                {
                    generated = GetGeneratedDialogueFilePath(baseUid);
                    if (File.Exists(generated))
                    {
                        return generated;
                    }
                }

                string byUid = FindDialogueFileByUid(uid);
                if (!string.IsNullOrWhiteSpace(byUid))
                {
                    return byUid;
                }

                if (!string.Equals(baseUid, uid, StringComparison.Ordinal))
                {
                    byUid = FindDialogueFileByUid(baseUid);
                    if (!string.IsNullOrWhiteSpace(byUid))
                    {
                        return byUid;
                    }
                }

                return "";
            }

            /// <summary>
            /// Strips surrounding whitespace and quote marks and turns both slash kinds into the
            /// platform separator, so "'sub\\a.cfg'" becomes "sub/a.cfg" on Linux.
            /// </summary>
            private static string NormalizeDialogueFileInput(string file)
            {
                file = (file ?? "").Trim().Trim('"', '\'');
                return file.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            }

            /// <summary>
            /// Tries the path as given first. A rooted path that does not exist stops there with
            /// empty. Relative input is then tried under the dialogue folder, then by bare file
            /// name anywhere in it, then as a UID from the name without extension, and last as a
            /// UID from the whole input.
            /// </summary>
            private static string ResolveDialogueFileInput(string file)
            {
                string direct = GetExistingFullPath(file);
                if (!string.IsNullOrWhiteSpace(direct))
                {
                    return direct;
                }

                if (IsRootedPath(file))
                {
                    return "";
                }

                string relative = ResolveRelativeDialogueFile(file);
                if (!string.IsNullOrWhiteSpace(relative))
                {
                    return relative;
                }

                string byFileName = FindDialogueFileByName(file);
                if (!string.IsNullOrWhiteSpace(byFileName))
                {
                    return byFileName;
                }

                string uid = SanitizeDialogueUid(Path.GetFileNameWithoutExtension(file));
                string byUid = FindDialogueFileByUid(uid);
                if (!string.IsNullOrWhiteSpace(byUid))
                {
                    return byUid;
                }

                return FindDialogueFileByUid(SanitizeDialogueUid(file));
            }

            /// <summary>
            /// Any exception from File.Exists or Path.GetFullPath, such as invalid path characters,
            /// turns into empty.
            /// </summary>
            private static string GetExistingFullPath(string file)
            {
                try
                {
                    return File.Exists(file) ? Path.GetFullPath(file) : "";
                }
                catch
                {
                    return "";
                }
            }

            private static bool IsRootedPath(string path)
            {
                // Also counts a drive-letter form like "C:\" or "C:/" as rooted on platforms where
                // Path.IsPathRooted would not.
                return Path.IsPathRooted(path) || Regex.IsMatch(path ?? "", @"^[a-zA-Z]:[\\/]");
            }

            /// <summary>
            /// Tries the folder plus the input, then the same with ".cfg" appended when there is no
            /// extension. Last it scans every .cfg and compares relative paths with forward slashes
            /// and no case, which also finds files whose case differs on case-sensitive file
            /// systems.
            /// </summary>
            private static string ResolveRelativeDialogueFile(string file)
            {
                string baseFolder = GetMarketplaceDialoguesFolder();
                string candidate = GetExistingFullPath(Path.Combine(baseFolder, file));
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }

                if (string.IsNullOrWhiteSpace(Path.GetExtension(file)))
                {
                    candidate = GetExistingFullPath(Path.Combine(baseFolder, file + ".cfg"));
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        return candidate;
                    }
                }

                string normalizedWanted = NormalizePathForCompare(EnsureCfgExtension(file));
                foreach (string cfg in EnumerateDialogueCfgFiles())
                {
                    string rel = GetRelativeToDialogueFolder(cfg);
                    if (string.Equals(NormalizePathForCompare(rel), normalizedWanted, StringComparison.OrdinalIgnoreCase))
                    {
                        return cfg;
                    }
                }

                return "";
            }

            /// <summary>
            /// Compares only file names with ".cfg" ensured; the first match in enumeration order
            /// wins, so files with the same name in different subfolders are not told apart.
            /// </summary>
            private static string FindDialogueFileByName(string file)
            {
                string wantedName = Path.GetFileName(EnsureCfgExtension(file));
                foreach (string cfg in EnumerateDialogueCfgFiles())
                {
                    if (string.Equals(Path.GetFileName(cfg), wantedName, StringComparison.OrdinalIgnoreCase))
                    {
                        return cfg;
                    }
                }

                return "";
            }

            /// <summary>
            /// The UID is sanitized again here, so callers may pass raw text. Each .cfg is read
            /// until a matching header is found, so a miss reads every dialogue file.
            /// </summary>
            private static string FindDialogueFileByUid(string uid)
            {
                uid = SanitizeDialogueUid(uid);
                if (string.IsNullOrWhiteSpace(uid))
                {
                    return "";
                }

                foreach (string cfg in EnumerateDialogueCfgFiles())
                {
                    if (DialogueFileContainsUid(cfg, uid))
                    {
                        return cfg;
                    }
                }

                return "";
            }

            /// <summary>
            /// Only lines that start with a bracketed header count. Spaces are removed and anything
            /// from the first '=' is cut, so "[ shop_1 = x]" yields "shop_1", compared
            /// case-insensitively. Read errors are logged and count as no match.
            /// </summary>
            private static bool DialogueFileContainsUid(string file, string uid)
            {
                try
                {
                    foreach (string rawLine in File.ReadLines(file))
                    {
                        Match headerMatch = Regex.Match(rawLine, @"^\s*\[([^\]]+)\]");
                        if (!headerMatch.Success)
                        {
                            continue;
                        }

                        string header = headerMatch.Groups[1].Value.Replace(" ", "");
                        int equals = header.IndexOf('=');
                        if (equals >= 0)
                        {
                            header = header.Substring(0, equals);
                        }

                        if (string.Equals(header, uid, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось прочитать файл диалога: файл={file}, ошибка={ex.Message}");
                }

                return false;
            }

            /// <summary>
            /// Searches subfolders too. ToList forces the whole listing inside the try, so listing
            /// errors are caught here. A missing folder or a failure gives an empty sequence.
            /// </summary>
            private static IEnumerable<string> EnumerateDialogueCfgFiles()
            {
                string folder = GetMarketplaceDialoguesFolder();
                if (!Directory.Exists(folder))
                {
                    return Enumerable.Empty<string>();
                }

                try
                {
                    return Directory.EnumerateFiles(folder, "*.cfg", SearchOption.AllDirectories).ToList();
                }
                catch (Exception ex)
                {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось прочитать папку диалогов Marketplace: папка={folder}, ошибка={ex.Message}");
                    return Enumerable.Empty<string>();
                }
            }

            private static string GetMarketplaceDialoguesFolder()
            {
                // Fixed location under the BepInEx config path; every search above is limited to
                // .cfg files below it.
                return Path.Combine(Paths.ConfigPath, "Marketplace", "Configs", "Dialogues");
            }

            private static string EnsureCfgExtension(string file)
            {
                return string.IsNullOrWhiteSpace(Path.GetExtension(file)) ? file + ".cfg" : file;
            }

            /// <summary>
            /// Gives the path relative to the dialogue folder, or just the file name when it lies
            /// outside. With root ".../Dialogues", ".../Dialogues/sub/a.cfg" gives "sub/a.cfg".
            /// </summary>
            private static string GetRelativeToDialogueFolder(string file)
            {
                string root = SafeFullPath(GetMarketplaceDialoguesFolder()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string full = SafeFullPath(file);
                string rootWithSeparator = root + Path.DirectorySeparatorChar;
                if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFileName(full);
                }

                return full.Substring(rootWithSeparator.Length);
            }

            /// <summary>
            /// Falls back to the raw path, or empty for null, when Path.GetFullPath throws.
            /// </summary>
            private static string SafeFullPath(string path)
            {
                try
                {
                    return Path.GetFullPath(path);
                }
                catch
                {
                    return path ?? "";
                }
            }

            private static string NormalizePathForCompare(string path)
            {
                // Only for comparison: backslashes become forward slashes and outer slashes are
                // trimmed.
                return (path ?? "").Replace('\\', '/').Trim('/');
            }

            /// <summary>
            /// Parses "head|key=value|..." and skips the first segment. Each pair splits at its
            /// first '=', so values may contain '='. Segments without '=' are ignored, keys ignore
            /// case, and a later duplicate overwrites an earlier one. "npc|name=Bob|scale=1.2"
            /// gives name and scale.
            /// </summary>
            private static Dictionary<string, string> ParseOptions(string item)
            {
                Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                String[] parts = item.Split('|');
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] pair = parts[i].Split(new[] { '=' }, 2);
                    if (pair.Length == 2)
                    {
                        result[pair[0].Trim()] = pair[1].Trim();
                    }
                }

                return result;
            }

            private static string GetOption(Dictionary<string, string> options, string key, string fallback)
            {
                string value;
                // A key that is present but blank also returns the fallback.
                return options.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
            }

            private static float GetOptionFloat(Dictionary<string, string> options, string key, float fallback)
            {
                string value;
                float parsed;
                // A comma is read as the decimal point, so "1,5" gives 1.5; a missing or
                // unparseable value gives the fallback.
                return options.TryGetValue(key, out value) && float.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
            }

            /// <summary>
            /// Blank input gives empty. Line breaks become spaces, angle brackets are removed, and
            /// the result is cut to 32 characters.
            /// </summary>
            private static string SanitizeName(string name)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    return "";
                }

                name = name.Replace("\r", " ").Replace("\n", " ").Trim();
                name = name.Replace("<", "").Replace(">", "");
                return name.Length <= 32 ? name : name.Substring(0, 32);
            }

            private static string GetStoredNpcName(string name)
            {
                // A blank name is stored as HiddenNameMarker; any other name is kept as it is.
                return string.IsNullOrWhiteSpace(name) ? HiddenNameMarker : name;
            }

            /// <summary>
            /// Removes line breaks, trims, lowercases invariantly and cuts to 64 characters; blank
            /// input gives empty.
            /// </summary>
            private static string SanitizeKey(string key)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return "";
                }

                key = key.Replace("\r", "").Replace("\n", "").Trim().ToLowerInvariant();
                return key.Length <= 64 ? key : key.Substring(0, 64);
            }

            private static string ValidateModel(string model)
            {
                string fallbackModel = _defaultModel?.Value ?? DefaultModel;
                model = SanitizeModelOverride(model);
                if (string.IsNullOrWhiteSpace(model))
                {
                    return "";
                }
                // "Player_Female@humanoid" is looked up as DefaultModel, but the original string
                // is what gets returned when that prefab exists.
                string baseModel = model.Replace("@humanoid", "");
                if (baseModel.Equals("Player_Female", StringComparison.OrdinalIgnoreCase))
                {
                    baseModel = DefaultModel;
                }

                if (ZNetScene.instance.GetPrefab(baseModel) != null)
                {
                    return model;
                }

                fallbackModel = fallbackModel.Replace("\r", "").Replace("\n", "").Trim();
                if (fallbackModel.Equals("Marketplace", StringComparison.OrdinalIgnoreCase) ||
                    fallbackModel.Equals("KGnpcModelOverride", StringComparison.OrdinalIgnoreCase) ||
                    fallbackModel.Equals("Default", StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }

                string fallbackBase = fallbackModel.Replace("@humanoid", "");
                if (fallbackBase.Equals("Player_Female", StringComparison.OrdinalIgnoreCase))
                {
                    fallbackBase = DefaultModel;
                }

                return ZNetScene.instance.GetPrefab(fallbackBase) != null ? fallbackModel : DefaultModel;
            }

            /// <summary>
            /// After removing line breaks and cutting to 64 characters, the reserved words
            /// Marketplace, KGnpcModelOverride and Default, in any case, become empty.
            /// </summary>
            private static string SanitizeModelOverride(string model)
            {
                if (string.IsNullOrWhiteSpace(model))
                {
                    return "";
                }

                model = model.Replace("\r", "").Replace("\n", "").Trim();
                if (model.Length > 64)
                {
                    model = model.Substring(0, 64);
                }

                if (model.Equals("Marketplace", StringComparison.OrdinalIgnoreCase) ||
                    model.Equals("KGnpcModelOverride", StringComparison.OrdinalIgnoreCase) ||
                    model.Equals("Default", StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }

                return model;
            }

            /// <summary>
            /// Accepts a comma decimal point. Text that does not parse returns the configured
            /// default scale, and that value is not passed through the clamp.
            /// </summary>
            private static float ClampScale(string value)
            {
                float scale;
                if (!float.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out scale))
                {
                    return _defaultScale?.Value ?? DefaultScale;
                }

                return ClampScale(scale);
            }

            /// <summary>
            /// Config entries override the constants when present. If max is below min, min wins:
            /// with min 0.5 and max 0.3 every scale becomes 0.5.
            /// </summary>
            private static float ClampScale(float scale)
            {
                float min = _minScale?.Value ?? MinScale;
                float max = _maxScale?.Value ?? MaxScale;
                if (max < min)
                {
                    max = min;
                }

                return Mathf.Clamp(scale, min, max);
            }

            private static string NormalizePassword(string password)
            {
                return (password ?? "").Replace("\r", "").Replace("\n", "").Trim();
            }

            /// <summary>
            /// Keys are copied to a list first because CompletePlacement removes entries while the
            /// loop runs. Each entry whose ExpiresAtUtc has passed completes with false and is
            /// logged.
            /// </summary>
            private static void CleanupExpiredPlacements()
            {
                if (PendingPlacements.Count == 0)
                {
                    return;
                }

                DateTime now = DateTime.UtcNow;
                foreach (string key in PendingPlacements.Where(pair => pair.Value.ExpiresAtUtc <= now).Select(pair => pair.Key).ToList())
                {
                    PendingPlacement placement = PendingPlacements[key];
                    CompletePlacement(key, placement, false);
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Заявка на установку NPC устарела: игрок={placement.PlayerName}, steamid={placement.OwnerId}, заявка={key}, диалог={placement.DialogueUid}");
                }
            }

            /// <summary>
            /// Same pattern as expiry, but the test is that FindPeer no longer finds the owner id;
            /// those entries complete with false.
            /// </summary>
            private static void CleanupDisconnectedPlacements()
            {
                if (PendingPlacements.Count == 0)
                {
                    return;
                }

                foreach (string key in PendingPlacements.Where(pair => FindPeer(pair.Value.OwnerId) == null).Select(pair => pair.Key).ToList())
                {
                    PendingPlacement placement = PendingPlacements[key];
                    CompletePlacement(key, placement, false);
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Заявка на установку NPC отменена: игрок отключился от сервера, игрок={placement.PlayerName}, steamid={placement.OwnerId}, заявка={key}, диалог={placement.DialogueUid}");
                }
            }

            /// <summary>
            /// Resends the start message to owners who have not confirmed, at most once per
            /// PlacementStartRetrySeconds since the last send, and only when their character ZDO
            /// exists. Confirmation is the only step that resets the expiry.
            /// </summary>
            private static void ResendUnconfirmedPlacementStarts()
            {
                if (PendingPlacements.Count == 0)
                {
                    return;
                }

                DateTime now = DateTime.UtcNow;
                foreach (PendingPlacement placement in PendingPlacements.Values.ToList())
                {
                    if (placement.PlacementStartConfirmed ||
                        (now - placement.LastPlacementStartSentUtc).TotalSeconds < PlacementStartRetrySeconds)
                    {
                        continue;
                    }

                    ZNetPeer peer = FindPeer(placement.OwnerId);
                    if (IsPeerReadyForPlacement(peer))
                    {
                        SendPlacementStart(peer, placement);
                    }
                }
            }

            private static bool IsPeerReadyForPlacement(ZNetPeer peer)
            {
                return peer != null && peer.m_characterID != ZDOID.None && ZDOMan.instance?.GetZDO(peer.m_characterID) != null;
            }

            /// <summary>
            /// Package order is token, seconds, name, with a null name sent as empty. Send time and
            /// count are updated after the RPC. The chat instruction goes out only with the first
            /// send.
            /// </summary>
            private static void SendPlacementStart(ZNetPeer peer, PendingPlacement placement)
            {
                if (peer == null || ZRoutedRpc.instance == null)
                {
                    return;
                }

                // Taken before the counter is incremented, so the first call counts as a first
                // send and every later one as a resend.
                bool resend = placement.PlacementStartSendCount > 0;
                ZPackage package = new ZPackage();
                package.Write(placement.Token);
                package.Write(placement.PlacementSeconds);
                package.Write(placement.Name ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcPlacementStart, package);
                placement.LastPlacementStartSentUtc = DateTime.UtcNow;
                placement.PlacementStartSendCount++;
                if (!resend)
                {
                    SendIngameMessage(peer, $"Вы купили личного NPC. Наведите прицел на место установки и ждите {placement.PlacementSeconds} секунд. Таймер будет по центру экрана.");
                }
                var eventKind = resend ? "Таймер установки повторно отправлен игроку" : "Таймер установки отправлен игроку";
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] {eventKind}: игрок={peer.m_playerName}, steamid={peer.m_socket?.GetHostName()}, заявка={placement.Token}, попытка={placement.PlacementStartSendCount}, секунд={placement.PlacementSeconds}");
            }


        }
    }
}
