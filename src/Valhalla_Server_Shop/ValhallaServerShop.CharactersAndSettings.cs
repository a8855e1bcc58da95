/*
 * Serves shop work that must read or change game state on the Unity main thread: it builds skill
 * catalog entries and writes their icons as PNG files with SHA-256 sidecars, lists and resets
 * stored characters, and appends log lines to BepInEx files under a lock. Other threads hand work
 * over by enqueueing a Pending* object into a ConcurrentQueue and blocking on its
 * ManualResetEventSlim with a timeout. ProcessCharacterRequests and PrivateNpcShop.Update drain
 * their queues, fill in the result and set Done. A reset whose waiter times out is marked
 * abandoned through an Interlocked State field, so the main thread drops it when dequeued. The
 * nested PrivateNpcShop binds its config section, turns client log text into Russian, and reloads
 * the config from disk after a debounced file-watcher event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Collections.Concurrent;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ServerCharacters;
using Environment = System.Environment;
using kg.Marketplace;

namespace Valhalla_Server_Shop
{
    public partial class ValhallaServerShop : BaseUnityPlugin
    {
        /// <summary>
        /// One catalogue entry per skill of the Player prefab, keyed skill_&lt;SkillType&gt; as
        /// TryActions and RaiseSkill take it, named through the two catalogue localizations, with
        /// its icon exported under the same key.
        /// </summary>
        private static List<PrefabCatalogItem> GetSkillCatalog()
        {
            // Any missing link in the chain (no ZNetScene yet, no Player prefab, no Skills
            // component) yields null, and the catalog is then an empty list rather than an error.
            var skills = ZNetScene.instance?.GetPrefab("Player")?.GetComponent<Skills>()?.m_skills;
            if (skills == null) return new List<PrefabCatalogItem>();
            // Runs before any name is looked up in _englishLocalization or _russianLocalization
            // below.
            EnsureCatalogLocalizations();
            // Null entries in m_skills are dropped, and each remaining skill also exports its icon
            // as a side effect, so building the catalog writes icon files.
            return skills.Where(skill => skill != null).Select(skill =>
            {
                // The key keeps the enum's casing while the raw name lowercases it: a skill type
                // printing as Swords gives key skill_Swords and lookup token $skill_swords.
                string key = "skill_" + skill.m_skill;
                string rawName = "$skill_" + skill.m_skill.ToString().ToLowerInvariant();
                // The bare enum name goes in as the third argument here, and the English result in
                // turn goes in as that argument for the Russian lookup at the return.
                string englishName = LocalizeCatalogName(_englishLocalization, rawName, skill.m_skill.ToString());
                // Export runs before the item is returned, and ExportSkillIcon catches its own
                // failures, so a bad icon never drops the skill from the catalog.
                ExportSkillIcon(key, skill.m_icon);
                return new PrefabCatalogItem { prefab = key, nameRu = LocalizeCatalogName(_russianLocalization, rawName, englishName), nameEn = englishName };
            }).ToList();
        }

        private static void ExportSkillIcon(string key, Sprite sprite)
        {
            // A skill without an icon writes nothing and is neither recorded nor warned about.
            if (sprite == null || sprite.texture == null) return;
            var instanceId = sprite.GetInstanceID();
            // ExportedSkillSprites holds the sprite instance id last written per key; the same
            // sprite again is skipped, while a different sprite under the same key is exported
            // again and replaces the file.
            if (ExportedSkillSprites.TryGetValue(key, out var exported) && exported == instanceId) return;
            Texture2D tex = null;
            try
            {
                // GetPixels needs CPU-side pixel data; this throw lands in the catch below, which
                // logs it once per key.
                if (!sprite.texture.isReadable) throw new InvalidOperationException("Skill texture is not CPU-readable; export requires a graphics-enabled client.");
                // textureRect is the sprite's region inside its texture, which can be larger than
                // the icon; the float rect is truncated to ints for the copy.
                var rect = sprite.textureRect;
                var width = (int)rect.width;
                var height = (int)rect.height;
                // Each side is bounded to 1..2048 pixels before anything is allocated, so a 0x0 or
                // oversized rect fails here instead of inside Texture2D.
                if (width < 1 || height < 1 || width > 2048 || height > 2048) throw new InvalidOperationException("Unsupported skill sprite dimensions.");
                // The scratch texture has no mipmaps; it exists only to be encoded and is
                // destroyed in the finally block.
                tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tex.SetPixels(sprite.texture.GetPixels((int)rect.x, (int)rect.y, width, height));
                // Apply commits the SetPixels data to the texture before it is encoded.
                tex.Apply();
                // EncodeToPNG is found by reflection in the ImageConversion module; if that module
                // or method is not loaded, encoder stays null and the next line throws.
                var encoder = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("EncodeToPNG", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D) }, null);
                // A result of 8 bytes or fewer cannot hold more than the PNG signature, and
                // anything over 262144 bytes (256 KiB) is refused.
                if (!(encoder?.Invoke(null, new object[] { tex }) is byte[] png) || png.Length <= 8 || png.Length > 262144) throw new InvalidOperationException("PNG encoder unavailable or icon exceeds 256 KiB.");
                var dir = Path.Combine(Paths.BepInExRootPath, "DiscordInventoryIcons");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, key + ".png");
                // The whole PNG goes to a .tmp file first and is then moved to the final name, so
                // key.png is only replaced by a fully written file.
                File.WriteAllBytes(path + ".tmp", png);
                // The two-argument File.Move throws when the target exists, so the previous icon
                // is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
                // The sidecar holds the SHA-256 of the PNG bytes as 64 lowercase hex characters,
                // with the dashes BitConverter inserts removed.
                using (var sha = System.Security.Cryptography.SHA256.Create()) File.WriteAllText(Path.Combine(dir, key + ".sha256"), BitConverter.ToString(sha.ComputeHash(png)).Replace("-", "").ToLowerInvariant());
                // The id is recorded only after both files are written, so a failed export is
                // tried again the next time the catalog is built.
                ExportedSkillSprites[key] = instanceId;
            }
            catch (Exception ex)
            {
                // HashSet.Add returns false for a key already warned about, so a key that keeps
                // failing logs one line per process.
                if (SkillExportWarnings.Add(key)) Write($"[SkillCatalog] {key}: {ex.Message}");
            }
            finally { if (tex != null) Destroy(tex); }
        }
        /// <summary>
        /// Whether this folder exists is reported as the first item of a successful character
        /// listing.
        /// </summary>
        private static string CharacterArchive => Path.Combine(Paths.BepInExRootPath, "CharacterResetArchive");
        private static string CharacterRoot => ServerCharacters.Utils.CharacterSavePath;
        private static object GetCharacters()
        {
            // The caller blocks up to 10 seconds for ProcessCharacterRequests to fill Response; on
            // timeout the request stays queued and is still answered later, but that answer goes
            // unread.
            var request = new PendingCharacters();
            CharacterRequests.Enqueue(request);
            // The Response is typed as object because its two shapes differ: Tuple<bool, Character[]>
            // on success and Tuple<bool, object[]> on failure or timeout.
            return request.Done.Wait(TimeSpan.FromSeconds(10)) ? request.Response : new Tuple<bool, object[]>(false, Array.Empty<object>());
        }
        /// <summary>
        /// Resets are drained before listings, so a listing dequeued in the same call already sees
        /// the files changed by a reset in that call.
        /// </summary>
        private static void ProcessCharacterRequests()
        {
            // CompareExchange moves State from 0 to 1 only if the waiter has not already set 2
            // after timing out; an abandoned reset is dequeued and dropped without running and
            // without Done being set.
            while (ResetRequests.TryDequeue(out var resetRequest))
                if (Interlocked.CompareExchange(ref resetRequest.State, 1, 0) == 0)
                {
                    // Done is set in finally, so the waiting thread wakes even if ResetCharacter
                    // throws.
                    try { resetRequest.Result = ResetCharacter(resetRequest.Request); }
                    finally { resetRequest.Done.Set(); }
                }
            while (CharacterRequests.TryDequeue(out var request))
            {
                try
                {
                    // Success shape: the first item tells whether the archive folder exists, and
                    // the second is the character list read from CharacterRoot.
                    request.Response = new Tuple<bool, CharacterResetFiles.Character[]>(Directory.Exists(CharacterArchive), CharacterResetFiles.List(CharacterRoot));
                }
                catch (Exception ex)
                {
                    Write("[CharacterReset] Catalog unavailable: " + ex.Message);
                    // Same failure shape that GetCharacters returns on timeout, so callers deal
                    // with one failure form.
                    request.Response = new Tuple<bool, object[]>(false, Array.Empty<object>());
                }
                finally { request.Done.Set(); }
            }
        }
        /// <summary>
        /// Blocks up to 120 seconds for the main thread to carry out the reset.
        /// </summary>
        private static bool ResetCharacterOnMainThread(ShopRequest request)
        {
            var pending = new PendingReset { Request = request };
            ResetRequests.Enqueue(pending);
            if (pending.Done.Wait(TimeSpan.FromSeconds(120))) return pending.Result;
            // Marks the request abandoned only if the main thread has not yet claimed it (State
            // still 0); if it already holds State 1, the reset runs to completion even though this
            // call returns false.
            Interlocked.CompareExchange(ref pending.State, 2, 0);
            return false;
        }
        private static bool ResetCharacter(ShopRequest request)
        {
            // The reset runs only on the main thread. The request must target this server, must
            // not be a gift, must be bought by the player it resets, must pass
            // CharacterResetFiles.IsOwnerSteamId, and must contain exactly one item with a
            // count of 1.
            if (Thread.CurrentThread.ManagedThreadId != _mainThreadId || request.ServerId != StoreServerId || request.IsGift || request.BuyerSteamId != request.Player || !CharacterResetFiles.IsOwnerSteamId(request.Player) || request.Items.Count != 1 || request.Items[0].Count != 1) return false;
            // Refuses while the player may be connected: a peer whose socket host name ends with
            // the player's Steam ID counts as that player, and a peer with no socket or a blank
            // host name also blocks because it cannot be ruled out.
            if (ZNet.instance == null || ZNet.instance.m_peers.Any(p => p.m_socket == null || String.IsNullOrWhiteSpace(p.m_socket.GetHostName()) || p.m_socket.GetHostName().EndsWith(request.Player, StringComparison.Ordinal))) return false;
            try
            {
                // The flag CharacterResetFiles.Reset returns becomes this method's result; an
                // exception from it is logged as a refusal and gives false.
                bool restarting = CharacterResetFiles.Reset(CharacterRoot, CharacterArchive, request.DeliveryId, request.Player, request.CharacterKey, request.CharacterFingerprint, DateTime.UtcNow);
                // Cached profiles are dropped under both id forms, Steam_<id> and the bare id; the
                // keys are copied with ToArray so the collection is not changed while it is being
                // enumerated.
                foreach (var key in ServerCharacters.Utils.Cache.profiles.Keys.Where(x => x.id == "Steam_" + request.Player || x.id == request.Player).ToArray()) ServerCharacters.Utils.Cache.profiles.Remove(key);
                Write("[CharacterReset] Archived selected fch/fch.old; delivery=" + request.DeliveryId + " steam=" + request.Player);
                return restarting;
            }
            catch (Exception ex) { Write("[CharacterReset] Refused delivery=" + request.DeliveryId + ": " + ex.Message); return false; }
        }
        private int WargmPort = 6050;
        private int ValhallaStorePort = 6051;
        /// <summary>
        /// ResetCharacter refuses any request whose ServerId differs from this value.
        /// </summary>
        private static long StoreServerId = 1;
        private static readonly string LogFilePath = Path.Combine(Paths.BepInExRootPath, "Wargm_server_log.txt");
        private static readonly string PrivateNpcLogFilePath = Path.Combine(Paths.BepInExRootPath, "PrivateNpc.log");
        private static readonly object LogWriteLock = new object();

        /// <summary>
        /// Appends one line to Wargm_server_log.txt, and a [PrivateNpc] line to PrivateNpc.log as
        /// well. Listener threads and the game thread both write, so the files are written under
        /// LogWriteLock. A log that cannot be written never fails the caller.
        /// </summary>
        private static void Write(string line)
        {
            // One lock covers both files, so lines from different threads never interleave within
            // either log.
            lock (LogWriteLock)
            {
                try
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                    // A [PrivateNpc] line is appended to the second file only after the main log
                    // write has succeeded.
                    if (line.Contains("[PrivateNpc]")) File.AppendAllText(PrivateNpcLogFilePath, line + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        /// <summary>
        /// One hand-off queue per request kind, from other threads to main-thread processing; each
        /// element carries its own Done event.
        /// </summary>
        private static readonly ConcurrentQueue<PendingShopAction> PendingShopActions = new ConcurrentQueue<PendingShopAction>();
        private static readonly ConcurrentQueue<PendingRosterRequest> PendingRosterRequests = new ConcurrentQueue<PendingRosterRequest>();
        private static readonly ConcurrentQueue<PendingEntitlementsRequest> PendingEntitlementsRequests = new ConcurrentQueue<PendingEntitlementsRequest>();
        private static readonly ConcurrentQueue<PendingPrefabCatalogRequest> PendingPrefabCatalogRequests = new ConcurrentQueue<PendingPrefabCatalogRequest>();
        private static readonly ConcurrentQueue<PendingGiftNotification> PendingGiftNotifications = new ConcurrentQueue<PendingGiftNotification>();
        /// <summary>
        /// CompletedDeliveries is a plain HashSet keyed by delivery id, so every access has to hold
        /// CompletedDeliveriesLock.
        /// </summary>
        private static readonly object CompletedDeliveriesLock = new object();
        private static readonly HashSet<long> CompletedDeliveries = new HashSet<long>();
        /// <summary>
        /// Keyed by delivery id; each value is a Lazy&lt;bool&gt;, whose work runs only when its
        /// Value is first read.
        /// </summary>
        private static readonly ConcurrentDictionary<long, Lazy<bool>> ActiveDeliveries = new ConcurrentDictionary<long, Lazy<bool>>();
        private static readonly ConcurrentDictionary<long, bool> ConfirmedNonDeliveries = new ConcurrentDictionary<long, bool>();
        /// <summary>How many of a delivery's items were carried out before one of them failed.</summary>
        private static readonly ConcurrentDictionary<long, int> DeliveryProgress = new ConcurrentDictionary<long, int>();

        private class Items
        {
            public string Player { get; set; }
            public string Item { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Delivery request body; ResetCharacter checks ServerId, IsGift, BuyerSteamId, Player and
        /// Items before acting.
        /// </summary>
        private sealed class ShopRequest
        {
            public string Type { get; set; }
            /// <summary>
            /// Default 1 equals StoreServerId's initial value, so while StoreServerId stays 1, a
            /// request that never sets ServerId passes ResetCharacter's server check.
            /// </summary>
            public long ServerId { get; set; } = 1;
            public long DeliveryId { get; set; }
            public string BuyerSteamId { get; set; }
            public string CharacterKey { get; set; }
            public string CharacterFingerprint { get; set; }
            public string Player { get; set; }
            /// <summary>
            /// Starts empty rather than null, so Items.Count reads 0 instead of throwing, and such
            /// a request fails ResetCharacter's one-item check.
            /// </summary>
            public List<ShopDeliveryItem> Items { get; set; } = new List<ShopDeliveryItem>();
            public bool IsGift { get; set; }
            public string GiftMessage { get; set; }
        }

        private sealed class ShopDeliveryItem
        {
            public string Item { get; set; }
            public int Count { get; set; }
        }

        private sealed class OnlinePlayer
        {
            public string SteamId { get; set; }
            public string Name { get; set; }
        }
        /// <summary>
        /// The lists start empty, so a snapshot that is never filled reports no Steam IDs rather
        /// than null lists, and ok stays false.
        /// </summary>
        private sealed class EntitlementSnapshot
        {
            public bool ok { get; set; }
            public string error { get; set; }
            public List<string> battlePassSteamIds { get; set; } = new List<string>();
            public List<string> vipSteamIds { get; set; } = new List<string>();
            public List<string> bannedSteamIds { get; set; } = new List<string>();
        }
        private sealed class PrefabCatalogItem
        {
            public string prefab { get; set; }
            public string nameRu { get; set; }
            public string nameEn { get; set; }
        }
        private sealed class PrefabCatalogResponse
        {
            public bool ok { get; set; }
            public string error { get; set; }
            public string generation { get; set; }
            public List<PrefabCatalogItem> items { get; set; } = new List<PrefabCatalogItem>();
        }

        private static readonly object PrefabCatalogLock = new object();
        private static List<PrefabCatalogItem> _prefabCatalog = new List<PrefabCatalogItem>();
        /// <summary>
        /// Starts at -1, a value that no list Count can equal.
        /// </summary>
        private static int _cachedCatalogItemCount = -1;
        private static string _prefabCatalogGeneration = "";
        /// <summary>
        /// Maps a skill key to the Unity instance id of the sprite last exported under it;
        /// ExportSkillIcon reads and writes this and SkillExportWarnings.
        /// </summary>
        private static readonly Dictionary<string, int> ExportedSkillSprites = new Dictionary<string, int>();
        private static readonly HashSet<string> SkillExportWarnings = new HashSet<string>();
        private static readonly ConcurrentQueue<PendingCharacters> CharacterRequests = new ConcurrentQueue<PendingCharacters>();
        private static readonly ConcurrentQueue<PendingReset> ResetRequests = new ConcurrentQueue<PendingReset>();

        private struct ActionResult
        {
            public bool Success { get; set; }
            public bool ShouldSendMessage { get; set; }
            public string Player { get; set; }
            public string ActionType { get; set; }
        }

        private sealed class PendingShopAction
        {
            public string Player;
            public string Prefab;
            public int Count;
            public bool ShowMessage;
            public ActionResult Result;
            public ManualResetEventSlim Done = new ManualResetEventSlim(false);
            /// <summary>As PendingReset.State: 0 waiting, 1 taken by the main thread, 2 abandoned.</summary>
            public int State;
        }

        private sealed class PendingRosterRequest
        {
            /// <summary>
            /// Players, and Snapshot and Response in the request types below, start non-null, so
            /// reading them never hits null before the main thread fills them.
            /// </summary>
            public ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public List<OnlinePlayer> Players = new List<OnlinePlayer>();
        }

        private sealed class PendingEntitlementsRequest
        {
            public ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public EntitlementSnapshot Snapshot = new EntitlementSnapshot();
        }
        private sealed class PendingPrefabCatalogRequest
        {
            public ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public PrefabCatalogResponse Response = new PrefabCatalogResponse();
        }

        private sealed class PendingGiftNotification
        {
            public string Player;
            public string Message;
            public bool Success;
            public ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }

        /// <summary>
        /// Response stays null until ProcessCharacterRequests fills it; GetCharacters reads it only
        /// after Done is set.
        /// </summary>
        private sealed class PendingCharacters
        {
            public object Response;
            public ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }

        private sealed class PendingReset
        {
            public ShopRequest Request;
            public ManualResetEventSlim Done = new ManualResetEventSlim(false);
            /// <summary>
            /// 0 waiting, 1 claimed by ProcessCharacterRequests, 2 abandoned by
            /// ResetCharacterOnMainThread after its timeout; whichever side first moves it off 0
            /// with CompareExchange wins.
            /// </summary>
            public int State;
            public bool Result;
        }
        private static partial class PrivateNpcShop
        {
            private const string RpcRequest = "Valhalla PrivateNpc Request";
            private const string RpcFeedback = "Valhalla PrivateNpc Feedback";
            private const string RpcPlacementStart = "Valhalla PrivateNpc Placement Start";
            private const string RpcPresentation = "Valhalla PrivateNpc Presentation";
            private const string MarketplaceNpcPrefab = "MarketPlaceNPC";
            private const int MarketplaceNpcTypeBuffer = 8;
            private const int MarketplaceNpcTypeMax = 11;
            private const string HiddenNameMarker = "<br>";
            private const string KeyIsPrivateNpc = "ValhallaPrivateNpc";
            private const string KeyOwner = "ValhallaPrivateNpcOwner";
            private const string KeyPassword = "ValhallaPrivateNpcPassword";
            private const string KeyEmptyName = "ValhallaPrivateNpcEmptyName";
            private const string KeyDialogueUid = "ValhallaPrivateNpcDialogueUid";
            private const string KeyDialogueFile = "ValhallaPrivateNpcDialogueFile";
            /// <summary>
            /// Built-in defaults handed to config.Bind in Initialize; once bound, the value stored
            /// in the config file takes precedence.
            /// </summary>
            private const string DefaultProfile = "default";
            private const string DefaultName = "Личный баффер";
            private const string DefaultModel = "Player";
            private const string DefaultPassword = "1111";
            private const string DefaultDialogueSubfolder = "WargmPrivateNpc";
            private const string DefaultTemplateFile = "buffer.template";
            private const float DefaultScale = 1.0f;
            /// <summary>
            /// Defaults for the Min Scale and Max Scale entries, the range allowed from the player
            /// UI: 0.70 to 1.50, with 1.0 as the default scale.
            /// </summary>
            private const float MinScale = 0.70f;
            private const float MaxScale = 1.50f;
            private const int DefaultPlacementSeconds = 60;
            private const float DefaultMaxPlacementDistance = 12f;
            private const float DefaultMoveStep = 0.5f;
            private const float DefaultVerticalMoveStep = 0.25f;
            private const float DefaultMaxMoveDistanceFromPlayer = 20f;
            private const double PlacementStartDeliveryTimeoutSeconds = 50.0;
            private const double PlacementStartRetrySeconds = 2.0;
            private const double PlacementCompletionGraceSeconds = 5.0;
            private const double PlacementWaitSignalGraceSeconds = 3.0;
            /// <summary>
            /// Quiet time after the last watcher event before a reload is attempted.
            /// </summary>
            private const double ConfigReloadDebounceSeconds = 1.0;
            /// <summary>
            /// Set in Initialize to the id of the thread that called it.
            /// </summary>
            private static int _mainThreadId;
            private static bool _rpcRegistered;
            private static ConfigFile _config;
            private static FileSystemWatcher _configWatcher;
            private static DateTime _configLastWriteUtc = DateTime.MinValue;
            /// <summary>
            /// _configReloadRequested and _configReloadAfterUtc are shared with the watcher's event
            /// thread and are only read or written under ConfigReloadLock.
            /// </summary>
            private static bool _configReloadRequested;
            private static DateTime _configReloadAfterUtc = DateTime.MinValue;
            private static ConfigEntry<string> _defaultProfile;
            private static ConfigEntry<string> _defaultName;
            private static ConfigEntry<string> _defaultModel;
            private static ConfigEntry<string> _defaultPassword;
            private static ConfigEntry<string> _dialogueSubfolder;
            private static ConfigEntry<string> _dialogueTemplateFile;
            private static ConfigEntry<float> _defaultScale;
            private static ConfigEntry<float> _minScale;
            private static ConfigEntry<float> _maxScale;
            private static ConfigEntry<int> _placementSeconds;
            private static ConfigEntry<float> _maxPlacementDistance;
            private static ConfigEntry<float> _moveStep;
            private static ConfigEntry<float> _verticalMoveStep;
            private static ConfigEntry<float> _maxMoveDistanceFromPlayer;
            /// <summary>
            /// Russian label for a request type; any type not listed falls back to its enum name.
            /// </summary>
            private static string RequestTypeToRussian(RequestType type)
            {
                switch (type)
                {
                    case RequestType.ApplySettings: return "применение настроек";
                    case RequestType.Rotate: return "поворот NPC";
                    case RequestType.CheckPassword: return "проверка пароля";
                    case RequestType.PlaceNpc: return "установка NPC";
                    case RequestType.LogAction: return "действие клиента";
                    case RequestType.Move: return "перемещение NPC";
                    case RequestType.LinkExisting: return "привязка существующего NPC";
                    case RequestType.UpdateOwners: return "обновление владельцев NPC";
                    case RequestType.RemoveOwner: return "удаление владельца NPC";
                    case RequestType.SetPosition: return "перемещение NPC по координатам";
                    case RequestType.GetPresentation: return "получение текста и типа NPC";
                    case RequestType.UpdatePresentation: return "изменение текста и типа NPC";
                    default: return type.ToString();
                }
            }

            /// <summary>
            /// Known client action names become Russian phrases; a blank action gets a fixed
            /// placeholder and an unknown one passes through unchanged.
            /// </summary>
            private static string TranslateClientAction(string action)
            {
                switch (action)
                {
                    case "OpenDialogue": return "открыл диалог";
                    case "OpenSettings": return "открыл настройки";
                    case "OpenFashion": return "открыл меню внешнего вида";
                    case "SelectDialogueOption": return "выбрал пункт диалога";
                    case "CloseSettingsSummary": return "закрыл настройки NPC";
                    case "OpenPasswordPrompt": return "открыл окно ввода пароля";
                    case "PlacementSent": return "отправил точку установки";
                    case "PlacementTimerReceived": return "получил таймер установки";
                    default:
                        return string.IsNullOrWhiteSpace(action) ? "действие не указано" : action;
                }
            }

            /// <summary>
            /// Plain substring swaps applied in order over the whole string, values included:
            /// raycast=True seconds=60 becomes попалЛучом=да секунд=60.
            /// </summary>
            private static string TranslateClientDetails(string details)
            {
                if (string.IsNullOrWhiteSpace(details))
                {
                    return "";
                }

                return details
                    .Replace("name=", "имя=")
                    .Replace("model=", "модель=")
                    .Replace("scale=", "размер=")
                    .Replace("token=", "заявка=")
                    .Replace("point=", "точка=")
                    .Replace("raycast=", "попалЛучом=")
                    .Replace("seconds=", "секунд=")
                    .Replace("dialogue=", "диалог=")
                    .Replace("option=", "пункт=")
                    .Replace("changes=", "изменения=")
                    .Replace("True", "да")
                    .Replace("False", "нет")
                    .Replace("true", "да")
                    .Replace("false", "нет");
            }
            /// <summary>
            /// Records the calling thread in _mainThreadId, so it has to be called on the main
            /// thread; then binds every entry of the Private NPC section.
            /// </summary>
            public static void Initialize(ConfigFile config)
            {
                _mainThreadId = Thread.CurrentThread.ManagedThreadId;
                _config = config;
                _defaultProfile = config.Bind("Private NPC", "Default Buffer Profile", DefaultProfile, "Marketplace BufferProfiles profile for new private NPCs.");
                _defaultName = config.Bind("Private NPC", "Default Name", DefaultName, "Initial visible name for new private NPCs.");
                _defaultModel = config.Bind("Private NPC", "Default Model", DefaultModel, "Initial model prefab for new private NPCs.");
                _defaultPassword = config.Bind("Private NPC", "Default Password", DefaultPassword, "Initial dialogue password for new private NPCs.");
                _dialogueSubfolder = config.Bind("Private NPC", "Generated Dialogue Subfolder", DefaultDialogueSubfolder, "Subfolder inside Marketplace/Configs/Dialogues for generated Wargm private NPC dialogues.");
                _dialogueTemplateFile = config.Bind("Private NPC", "Dialogue Template File", GetDefaultTemplateFilePath(), "Template file used to generate Marketplace dialogue sections for new private NPCs.");
                // A template path still set to an old default is replaced with the current default
                // path, both at startup and again after each reload.
                if (IsOldDefaultTemplatePath(_dialogueTemplateFile.Value))
                {
                    _dialogueTemplateFile.Value = GetDefaultTemplateFilePath();
                }
                _defaultScale = config.Bind("Private NPC", "Default Scale", DefaultScale, "Initial model scale for new private NPCs.");
                _minScale = config.Bind("Private NPC", "Min Scale", MinScale, "Minimum scale allowed from player UI.");
                _maxScale = config.Bind("Private NPC", "Max Scale", MaxScale, "Maximum scale allowed from player UI.");
                _placementSeconds = config.Bind("Private NPC", "Placement Countdown Seconds", DefaultPlacementSeconds, "Seconds given to aim at the private NPC placement point after purchase.");
                _maxPlacementDistance = config.Bind("Private NPC", "Max Placement Distance", DefaultMaxPlacementDistance, "Maximum distance from player to the selected private NPC placement point.");
                _moveStep = config.Bind("Private NPC", "Move Step", DefaultMoveStep, "Horizontal movement distance per private NPC UI click.");
                _verticalMoveStep = config.Bind("Private NPC", "Vertical Move Step", DefaultVerticalMoveStep, "Vertical movement distance per private NPC UI click.");
                _maxMoveDistanceFromPlayer = config.Bind("Private NPC", "Max Move Distance From Player", DefaultMaxMoveDistanceFromPlayer, "Maximum allowed distance from player after moving a private NPC.");
                // Runs after the template path is settled, so it works on the final path.
                EnsureDialogueTemplateFile();
                UpdateDialogueTemplateComments();
                // Taken after the binds and any rewrite above, so changes Initialize itself made
                // to the file do not later look like an outside edit to
                // TryReloadConfigIfRequested.
                RememberConfigTimestamp();
                // The watcher starts last; file changes before this point are not observed.
                StartConfigWatcher();
            }

            /// <summary>
            /// Order per call: pending config reload, RPC registration, placement cleanup and
            /// resends, then queued purchases, so purchases run against the latest config.
            /// </summary>
            public static void Update()
            {
                TryReloadConfigIfRequested();
                TryRegisterRpc();
                CleanupDisconnectedPlacements();
                ResendUnconfirmedPlacementStarts();
                CleanupExpiredPlacements();
                while (PendingPurchases.TryDequeue(out var pending))
                {
                    try
                    {
                        // A null placement counts as a failed purchase.
                        pending.Placement = BuyPrivateNpcOnMainThread(pending.Player, pending.Item, pending.Count);
                        pending.Result = pending.Placement != null;
                    }
                    catch (Exception ex)
                    {
                        pending.Result = false;
                        Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Ошибка обработки покупки: {ex}");
                    }
                    finally
                    {
                        // Set in finally, so the buying thread is released whether the purchase
                        // succeeded, failed or threw.
                        pending.Done.Set();
                    }
                }
            }

            private static void RememberConfigTimestamp()
            {
                try
                {
                    var path = _config?.ConfigFilePath;
                    // A blank or missing path stores DateTime.MinValue; on an exception the
                    // previous value is kept and the failure is logged.
                    _configLastWriteUtc = !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                        ? File.GetLastWriteTimeUtc(path)
                        : DateTime.MinValue;
                }
                catch (Exception ex)
                {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось запомнить время изменения конфига: {ex.Message}");
                }
            }

            private static void StartConfigWatcher()
            {
                try
                {
                    var path = _config?.ConfigFilePath;
                    // Without a usable path or an existing directory no watcher is created, and
                    // edits to the file are then not picked up automatically.
                    var directory = string.IsNullOrWhiteSpace(path) ? "" : Path.GetDirectoryName(path);
                    var fileName = string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileName(path);
                    if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName) || !Directory.Exists(directory))
                    {
                        return;
                    }

                    // Any earlier watcher is disposed first, so a second call does not leave two
                    // watchers raising events.
                    _configWatcher?.Dispose();
                    // Watches only the config file's name in its own directory, without
                    // subdirectories.
                    _configWatcher = new FileSystemWatcher(directory, fileName)
                    {
                        IncludeSubdirectories = false,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                    };
                    _configWatcher.Changed += OnConfigWatcherChanged;
                    // Created and Renamed are handled as well as Changed, because a save can
                    // replace the file instead of writing it in place.
                    _configWatcher.Created += OnConfigWatcherChanged;
                    _configWatcher.Renamed += OnConfigWatcherChanged;
                    _configWatcher.EnableRaisingEvents = true;
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Автоперечитка конфига включена: {path}");
                }
                catch (Exception ex)
                {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось включить автоперечитку конфига: {ex.Message}");
                }
            }

            /// <summary>
            /// FileSystemWatcher raises events on thread-pool threads, so this only records the
            /// request under the lock and leaves the reload to TryReloadConfigIfRequested.
            /// </summary>
            private static void OnConfigWatcherChanged(object sender, FileSystemEventArgs args)
            {
                lock (ConfigReloadLock)
                {
                    _configReloadRequested = true;
                    // Each event pushes the deadline back: events at 0.0, 0.3 and 0.8 seconds give
                    // a single reload no earlier than 1.8 seconds.
                    _configReloadAfterUtc = DateTime.UtcNow.AddSeconds(ConfigReloadDebounceSeconds);
                }
            }

            private static void TryReloadConfigIfRequested()
            {
                if (_config == null)
                {
                    return;
                }

                lock (ConfigReloadLock)
                {
                    if (!_configReloadRequested || DateTime.UtcNow < _configReloadAfterUtc)
                    {
                        return;
                    }

                    // The flag is cleared under the lock before the disk work, so an event
                    // arriving during the reload sets it again and is not lost.
                    _configReloadRequested = false;
                }

                try
                {
                    var path = _config.ConfigFilePath;
                    // A vanished file ends the attempt without re-arming; a later watcher event
                    // starts a new one.
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    {
                        return;
                    }

                    var currentWriteUtc = File.GetLastWriteTimeUtc(path);
                    // An event for a file that still has the remembered write time does not
                    // reload.
                    if (currentWriteUtc == _configLastWriteUtc)
                    {
                        return;
                    }

                    // Reload refreshes every bound entry from disk.
                    _config.Reload();
                    if (IsOldDefaultTemplatePath(_dialogueTemplateFile.Value))
                    {
                        _dialogueTemplateFile.Value = GetDefaultTemplateFilePath();
                    }
                    EnsureDialogueTemplateFile();
                    UpdateDialogueTemplateComments();
                    // The stamp is read again after the steps above, which can rewrite the file
                    // themselves, so those writes do not trigger another reload.
                    _configLastWriteUtc = File.GetLastWriteTimeUtc(path);
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Конфиг Valhalla Server Shop перечитан с диска: {path}");
                }
                catch (Exception ex)
                {
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось перечитать конфиг Valhalla Server Shop: {ex.Message}");
                    // A failed reload is retried by re-arming the request 2 seconds out instead of
                    // the usual 1-second debounce.
                    lock (ConfigReloadLock)
                    {
                        _configReloadRequested = true;
                        _configReloadAfterUtc = DateTime.UtcNow.AddSeconds(2.0);
                    }
                }
            }

            /// <summary>
            /// Overload that discards the out value of the four-argument TryBuyPrivateNpc.
            /// </summary>
            public static bool TryBuyPrivateNpc(string player, string item, int count)
            {
                return TryBuyPrivateNpc(player, item, count, out _);
            }
        }
    }
}
