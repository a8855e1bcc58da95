/*
 * Generates, edits and reloads the per-player dialogue config files that private NPCs use. A
 * placement is turned into dialogue text by filling placeholders in a template file, or a built-in
 * default when that file is missing or empty, and the result is appended to one file per player.
 * Later edits to the password, the greeting and the private-zone teleport submenu are made by
 * locating sections with regular expressions and rewriting the file in place. The NPC's ZDO
 * supplies the dialogue uid and file path for these edits and records the resolved path again
 * afterwards. After a file changes, the dialogue module is asked through reflection to re-read its
 * data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Valhalla_Server_Shop;

public partial class ValhallaServerShop : BaseUnityPlugin
{
    private static partial class PrivateNpcShop
    {
        /// <summary>
        /// Keeps a requested NPC position within reach of the player and sets clamped when it had
        /// to change it. Example: with the player at (0,0,0), a request of (30,0,40) and a limit of
        /// 10, the offset has length 50, so the result is (6,0,8).
        /// </summary>
        private static Vector3 SanitizePlacementPosition(Vector3 requested, Vector3 playerPosition, out bool clamped)
        {
            clamped = false;
            // A NaN or infinite coordinate cannot be measured against the limit, so the request is
            // replaced with a point 2 units along world forward from the player.
            if (!IsFinite(requested))
            {
                clamped = true;
                requested = playerPosition + Vector3.forward * 2f;
            }
            // The configured limit is raised to at least 2, so the fallback point set above is
            // never clamped further.
            float maxDistance = Mathf.Max(2f, _maxPlacementDistance?.Value ?? DefaultMaxPlacementDistance);
            Vector3 offset = requested - playerPosition;
            if (offset.magnitude > maxDistance)
            {
                requested = playerPosition + offset.normalized * maxDistance;
                clamped = true;
            }
            return requested;
        }

        private static bool IsFinite(Vector3 value)
        {
            if (!float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z))
            {
                return !float.IsInfinity(value.z);
            }
            return false;
        }

        /// <summary>
        /// Each player's NPCs share one file named after the placement's base uid, so a second
        /// NPC's sections are appended after a blank line instead of overwriting the first. Text is
        /// written as UTF-8 without a byte order mark. Returns the path so the caller can store it.
        /// </summary>
        private static string WriteGeneratedDialogueFile(PendingPlacement placement)
        {
            Directory.CreateDirectory(GetGeneratedDialogueFolder());
            string generatedDialogueFilePath = GetGeneratedDialogueFilePath(placement.DialogueFileBaseUid);
            string dialogue = BuildGeneratedDialogue(placement);
            if (File.Exists(generatedDialogueFilePath))
            {
                File.AppendAllText(generatedDialogueFilePath, "\n\n" + dialogue, new UTF8Encoding(false));
            }
            else
            {
                File.WriteAllText(generatedDialogueFilePath, dialogue, new UTF8Encoding(false));
            }
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Файл диалога записан: uid={placement.DialogueUid}, файл={generatedDialogueFilePath}");
            return generatedDialogueFilePath;
        }

        /// <summary>
        /// Fills every template placeholder for one placement. The access and no-access section
        /// names and the custom value key are derived from the sanitized uid, and user text has
        /// line breaks and '|' removed so it cannot start new lines or fields. When the owner has a
        /// private zone, the travel option becomes a transition into a teleport submenu instead of
        /// the direct city teleport.
        /// </summary>
        private static string BuildGeneratedDialogue(PendingPlacement placement)
        {
            string uid = SanitizeDialogueUid(placement.DialogueUid);
            string accessUid = uid + "_access";
            string noAccessUid = uid + "_noaccess";
            string customKey = CreateCustomValueKey(placement.PlayerName, uid);
            string password = SanitizeDialogueCommandValue(placement.Password);
            string playerName = SanitizeDialogueText(placement.PlayerName);
            string npcName = SanitizeDialogueText(placement.Name);
            Vector3 zonePosition;
            bool hasZone = TryGetPrivateZonePosition(placement.OwnerId, out zonePosition);
            string travelOption = hasZone ? BuildZoneTransitionOption(uid, customKey) : GetDefaultCityTeleportOption(customKey);
            string zoneSection = hasZone ? BuildZoneTeleportSection(uid, customKey, zonePosition, GetDefaultCityTeleportOption(customKey)) : "";
            string dialogue = LoadDialogueTemplate().Replace("{{uid}}", uid).Replace("{{access_uid}}", accessUid)
                .Replace("{{noaccess_uid}}", noAccessUid)
                .Replace("{{custom_key}}", customKey)
                .Replace("{{password}}", password)
                .Replace("{{owner}}", placement.OwnerId ?? "")
                .Replace("{{player_name}}", playerName)
                .Replace("{{npc_name}}", npcName)
                .Replace("{{profile}}", placement.Profile ?? "")
                .Replace("{{model}}", placement.Model ?? "")
                .Replace("{{scale}}", placement.Scale.ToString("0.##", CultureInfo.InvariantCulture))
                .Replace("{{travel_option}}", travelOption)
                .Replace("{{private_zone_section}}", zoneSection)
                .Replace("{{generated_at}}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Without a zone the filled template is returned as is, and its private_zone_section
            // placeholder has already been replaced with an empty string.
            if (!hasZone)
            {
                return dialogue;
            }
            // Runs the same merge used for existing files. A custom template that leaves out the
            // placeholders still gets the transition and the submenu, and a submenu already
            // present has its zone option rewritten in place instead of being duplicated.
            return EnsureZoneTeleportInDialogue(dialogue, uid, zonePosition);
        }

        /// <summary>
        /// Pushes a new private-zone position into the dialogue of every private NPC whose owner
        /// list contains this owner. Dialogues are reloaded once after the loop, and only when at
        /// least one file actually changed.
        /// </summary>
        public static void ApplyZoneTeleportToOwnedNpcs(string ownerId, Vector3 zonePosition)
        {
            string owner = NormalizeOwnerId(ownerId);
            if (string.IsNullOrWhiteSpace(owner) || ZDOMan.instance == null)
            {
                return;
            }
            int updated = 0;
            foreach (ZDO npc in EnumeratePrivateNpcZdos())
            {
                if (OwnerListContains(npc.GetString(KeyOwner, ""), owner) && UpdateNpcZoneTeleport(npc, zonePosition))
                {
                    updated++;
                }
            }
            if (updated > 0)
            {
                ReloadMarketplaceDialogues();
            }
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Телепорт в приватную зону применён: steamid={owner}, позиция={zonePosition}, обновленоNPC={updated}");
        }

        /// <summary>
        /// Used for a single NPC. Its owners are checked in stored order, and only the first owner
        /// with a private zone is applied. The loop stops there even when the file needed no
        /// change.
        /// </summary>
        private static void ApplyExistingZoneTeleport(ZDO npc)
        {
            if (npc == null)
            {
                return;
            }
            foreach (string owner in SplitOwnerIds(npc.GetString(KeyOwner, "")))
            {
                if (TryGetPrivateZonePosition(owner, out var position))
                {
                    if (UpdateNpcZoneTeleport(npc, position))
                    {
                        ReloadMarketplaceDialogues();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Reads ZDOMan's private m_objectsByID dictionary through reflection and yields only the
        /// ZDOs flagged as private NPCs. If the field cannot be read, a log line is written and
        /// nothing is yielded.
        /// </summary>
        private static IEnumerable<ZDO> EnumeratePrivateNpcZdos()
        {
            if (!(typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(ZDOMan.instance) is Dictionary<ZDOID, ZDO> objectsById))
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось получить список ZDO для обновления телепорта");
                yield break;
            }
            // The values are copied into a list first, so the dictionary can change while callers
            // are still consuming this lazy sequence.
            foreach (ZDO zdo in objectsById.Values.ToList())
            {
                if (zdo != null && zdo.GetBool(KeyIsPrivateNpc, false))
                {
                    yield return zdo;
                }
            }
        }

        /// <summary>
        /// Adds or refreshes the zone teleport in one NPC's dialogue file. It returns true only
        /// when the file content really changed, which lets callers decide whether to reload.
        /// </summary>
        private static bool UpdateNpcZoneTeleport(ZDO npc, Vector3 zonePosition)
        {
            // The uid comes from this plugin's key and falls back to the "KGnpcDialogue" value
            // when that key is absent.
            string uid = SanitizeDialogueUid(npc.GetString(KeyDialogueUid, npc.GetString("KGnpcDialogue", "")));
            string filePath = ResolveDialogueFilePath(npc.GetString(KeyDialogueFile, ""), uid);
            if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось добавить телепорт: npc={npc?.m_uid}, uid={uid}, файл={filePath}");
                return false;
            }
            try
            {
                string content = File.ReadAllText(filePath);
                string updated = EnsureZoneTeleportInDialogue(content, uid, zonePosition);
                if (updated == content)
                {
                    return false;
                }
                File.WriteAllText(filePath, updated, new UTF8Encoding(false));
                // After a successful rewrite the resolved path is stored back on the ZDO, and the
                // ZDO is force-sent so other peers receive the value.
                npc.Set(KeyDialogueFile, filePath);
                ZDOMan.instance?.ForceSendZDO(npc.m_uid);
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Диалог NPC дополнен телепортом: npc={npc.m_uid}, uid={uid}, файл={filePath}, позиция={zonePosition}");
                return true;
            }
            catch (Exception ex)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Ошибка обновления телепорта: npc={npc.m_uid}, uid={uid}, файл={filePath}, ошибка={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Merges the zone teleport into the section named by uid in two stages. First, the main
        /// section gains a transition to uid_teleport if it lacks one. Second, the uid_teleport
        /// section is created, or its zone option is replaced or inserted. Empty content or an
        /// empty uid returns the content unchanged, and null content becomes "".
        /// </summary>
        private static string EnsureZoneTeleportInDialogue(string content, string uid, Vector3 zonePosition)
        {
            if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(uid))
            {
                return content ?? "";
            }
            // Matches from a "[uid]" header line up to, but not including, the next line that
            // begins with '[' or the end of the text. Multiline and Singleline are both needed so
            // that '^' works per line and ".*?" can cross line breaks.
            string pattern = "^\\[" + Regex.Escape(uid) + "\\]\\s*\\r?\\n.*?(?=^\\[|\\z)";
            Match match = Regex.Match(content, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
            if (!match.Success)
            {
                return content;
            }
            string section = match.Value;
            // The key is taken from the first CustomValueMore or CustomValueLess condition in the
            // section. A section without one falls back to the uid itself.
            string customKey = ReadDialogueCustomKey(section, uid);
            string teleportUid = uid + "_teleport";
            // Finds a "Text:" line that has a "Transition: uid_teleport" field, whether that field
            // ends with '|' or ends the line, so an existing transition is not added again.
            string transitionPattern = "(?im)^Text:.*?\\|[^\\r\\n]*Transition:\\s*" + Regex.Escape(teleportUid) + "(?:\\s*\\||\\s*$)[^\\r\\n]*$";
            Match transitionMatch = Regex.Match(section, transitionPattern);
            string cityOption = GetDefaultCityTeleportOption(customKey);
            if (!transitionMatch.Success)
            {
                // An existing option whose text contains "город" and which runs a Teleport command
                // is treated as the city option: it is moved into the teleport submenu (kept
                // verbatim in cityOption) and replaced in place by the transition, so custom city
                // coordinates survive.
                Match cityMatch = Regex.Match(section, "(?im)^Text:\\s*.*город.*\\|[^\\r\\n]*Command:\\s*Teleport[^\\r\\n]*$");
                if (cityMatch.Success)
                {
                    cityOption = cityMatch.Value.Trim();
                    // The option is replaced at the same index, so the position of the travel
                    // entry in the menu stays the same.
                    section = section.Remove(cityMatch.Index, cityMatch.Length).Insert(cityMatch.Index, BuildZoneTransitionOption(uid, customKey));
                }
                else
                {
                    // Without a city option, the transition is added as the last line of the
                    // section, followed by a blank line so the next header still starts on its own
                    // line.
                    section = section.TrimEnd() + "\n" + BuildZoneTransitionOption(uid, customKey) + "\n\n";
                }
                // The edited section is put back into the full text before the submenu is
                // searched, because the submenu match below runs against this updated content.
                content = content.Remove(match.Index, match.Length).Insert(match.Index, section);
            }
            string teleportPattern = "^\\[" + Regex.Escape(teleportUid) + "\\]\\s*\\r?\\n.*?(?=^\\[|\\z)";
            Match teleportMatch = Regex.Match(content, teleportPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
            string zoneOption = BuildPrivateZoneTeleportOption(customKey, zonePosition);
            if (!teleportMatch.Success)
            {
                // With no submenu present, a complete one is appended. It holds the city option
                // found above (or the default), the zone option and a back link.
                return content.TrimEnd() + "\n\n" + BuildZoneTeleportSection(uid, customKey, zonePosition, cityOption);
            }
            string teleportSection = teleportMatch.Value;
            // An existing zone option is recognised by its fixed text and replaced as a whole
            // line, so moving the zone updates the coordinates instead of adding a second entry.
            Match zoneOptionMatch = Regex.Match(teleportSection, "(?im)^Text:\\s*Отправь меня в мои владения!.*$");
            if (zoneOptionMatch.Success)
            {
                teleportSection = teleportSection.Remove(zoneOptionMatch.Index, zoneOptionMatch.Length).Insert(zoneOptionMatch.Index, zoneOption);
            }
            else
            {
                Match backMatch = Regex.Match(teleportSection, "(?im)^Text:\\s*Назад\\s*\\|.*$");
                // A missing zone option goes just before the "Назад" back line when there is one,
                // otherwise at the end of the section's text.
                int insertAt = backMatch.Success ? backMatch.Index : teleportSection.TrimEnd().Length;
                teleportSection = teleportSection.Insert(insertAt, zoneOption + "\n");
            }
            return content.Remove(teleportMatch.Index, teleportMatch.Length).Insert(teleportMatch.Index, teleportSection);
        }

        private static string ReadDialogueCustomKey(string section, string fallback)
        {
            // Captures the key field of the condition, stopping at a comma, '|' or line end.
            // Example: "Condition: CustomValueMore, Fox, 1" yields "Fox".
            Match match = Regex.Match(section ?? "", "Condition:\\s*CustomValue(?:More|Less)\\s*,\\s*([^,|\\r\\n]+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return SanitizeDialogueCommandValue(fallback);
            }
            return SanitizeDialogueCommandValue(match.Groups[1].Value);
        }

        /// <summary>
        /// The option is gated on the access key and opens the uid_teleport submenu built below.
        /// </summary>
        private static string BuildZoneTransitionOption(string uid, string customKey)
        {
            return "Text: Отправь меня туда, не знаю куда | Condition: CustomValueMore, " + customKey + ", 1 | Transition: " + uid + "_teleport | Icon: teleport | AlwaysVisible: true | Color: 255, 128, 0";
        }

        private static string GetDefaultCityTeleportOption(string customKey)
        {
            // Default direct teleport to fixed coordinates. It is also used as the city entry
            // whenever a submenu is built without a city option taken from the file.
            return "Text: Отправь меня в город! | Condition: CustomValueMore, " + customKey + ", 1 | Command: Teleport, -2542, 36, 1448 | AlwaysVisible: true | Color: 255, 128, 0 | Icon: map";
        }

        private static string BuildPrivateZoneTeleportOption(string customKey, Vector3 position)
        {
            // Coordinates use invariant culture with at most two decimals, so a comma decimal
            // separator can never split the command's comma-separated arguments. Example: 12.345
            // becomes "12.35", and 3 becomes "3".
            string x = position.x.ToString("0.##", CultureInfo.InvariantCulture);
            string y = position.y.ToString("0.##", CultureInfo.InvariantCulture);
            string z = position.z.ToString("0.##", CultureInfo.InvariantCulture);
            return "Text: Отправь меня в мои владения! | Condition: CustomValueMore, " + customKey + ", 1 | Command: Teleport, " + x + ", " + y + ", " + z + " | AlwaysVisible: true | Color: 255, 128, 0 | Icon: map";
        }

        private static string BuildZoneTeleportSection(string uid, string customKey, Vector3 position, string cityOption)
        {
            // The submenu lists, in this order, the city option, the zone option and a back link
            // to the main section. Its text starts with a newline-terminated header line, so it
            // can be appended directly after other sections.
            return "[" + uid + "_teleport]\nКуда конкретно?\n" + (string.IsNullOrWhiteSpace(cityOption) ? GetDefaultCityTeleportOption(customKey) : cityOption.Trim()) + "\n" + BuildPrivateZoneTeleportOption(customKey, position) + "\nText: Назад | Transition: " + uid + " | AlwaysVisible: true | Icon: back\n";
        }

        /// <summary>
        /// Returns the first line after the NPC's "[uid]" header, which in the generated layout is
        /// the greeting. A missing file, an empty uid, an absent header or a read error all return
        /// "".
        /// </summary>
        private static string ReadDialogueGreeting(ZDO npc)
        {
            string uid = SanitizeDialogueUid(npc.GetString(KeyDialogueUid, npc.GetString("KGnpcDialogue", "")));
            string path = ResolveDialogueFilePath(npc.GetString(KeyDialogueFile, ""), uid);
            if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return "";
            }
            try
            {
                Match match = Regex.Match(File.ReadAllText(path), "(?m)^[ \\t]*\\[" + Regex.Escape(uid) + "\\][ \\t]*\\r?\\n([^\\r\\n]*)", RegexOptions.IgnoreCase);
                return match.Success ? match.Groups[1].Value.Trim() : "";
            }
            catch (Exception ex)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось прочитать приветствие NPC: npc={npc.m_uid}, uid={uid}, файл={path}, ошибка={ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Replaces the line right after the "[uid]" header with the given greeting. The file is
        /// rewritten only when the text differs, but a found header still counts as success and the
        /// resolved path is stored on the ZDO. The caller is expected to pass an already sanitized
        /// greeting.
        /// </summary>
        private static bool TryUpdateDialogueGreeting(ZDO npc, string greeting, out string file)
        {
            string uid = SanitizeDialogueUid(npc.GetString(KeyDialogueUid, npc.GetString("KGnpcDialogue", "")));
            file = ResolveDialogueFilePath(npc.GetString(KeyDialogueFile, ""), uid);
            if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                return false;
            }
            try
            {
                string content = File.ReadAllText(file);
                Match match = Regex.Match(content, "(?m)(^[ \\t]*\\[" + Regex.Escape(uid) + "\\][ \\t]*\\r?\\n)([^\\r\\n]*)", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    return false;
                }
                // Only capture group 2, the greeting line, is replaced. The header in group 1 and
                // everything after it keep their exact positions.
                string updated = content.Remove(match.Groups[2].Index, match.Groups[2].Length).Insert(match.Groups[2].Index, greeting);
                if (updated != content)
                {
                    File.WriteAllText(file, updated, new UTF8Encoding(false));
                }
                npc.Set(KeyDialogueFile, file);
                return true;
            }
            catch (Exception ex)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось обновить приветствие NPC: npc={npc.m_uid}, uid={uid}, файл={file}, ошибка={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reduces a greeting to one line of at most 300 characters. Empty input becomes "...".
        /// </summary>
        private static string SanitizeDialogueGreeting(string value)
        {
            string text = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                text = "...";
            }
            if (text.Length > 300)
            {
                text = text.Substring(0, 300).Trim();
            }
            // A greeting starting with '[' would be matched as a section header by the header
            // regexes in this file, and '#' starts the comment lines of the template, so such
            // greetings get a ". " prefix. Example: "[hi]" becomes ". [hi]".
            if (text.StartsWith("[", StringComparison.Ordinal) || text.StartsWith("#", StringComparison.Ordinal))
            {
                text = ". " + text;
            }
            return text;
        }

        /// <summary>
        /// Unlike the other editors, this one uses the stored file path directly. The dialogue
        /// module is reloaded only when a password field was actually replaced.
        /// </summary>
        private static void UpdateGeneratedDialoguePassword(ZDO npc, string password)
        {
            string file = npc.GetString(KeyDialogueFile, "");
            string uid = SanitizeDialogueUid(npc.GetString(KeyDialogueUid, npc.GetString("KGnpcDialogue", "")));
            if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(uid) || !File.Exists(file))
            {
                return;
            }
            string content = File.ReadAllText(file);
            string escapedUid = Regex.Escape(uid);
            string safePassword = SanitizeDialogueCommandValue(password);
            // Group 1 captures everything up to the password, including the prompt, and group 2
            // captures the trailing access and no-access section names. The password field between
            // them is replaced only in EnterPassword commands that point at this uid's sections.
            string pattern = "(Command:\\s*EnterPassword\\s*,\\s*[^,|]*,\\s*)[^,|]*(\\s*,\\s*" + escapedUid + "_access\\s*,\\s*" + escapedUid + "_noaccess)";
            // A match evaluator is used instead of a replacement string, so a '$' in the password
            // is inserted literally rather than being read as a group reference.
            string updated = Regex.Replace(content, pattern, match => match.Groups[1].Value + safePassword + match.Groups[2].Value, RegexOptions.IgnoreCase);
            if (updated == content)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не найдено место для замены пароля в диалоге: uid={uid}, файл={file}");
                return;
            }
            File.WriteAllText(file, updated, new UTF8Encoding(false));
            ReloadMarketplaceDialogues();
            Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Пароль в файле диалога обновлен: uid={uid}, файл={file}");
        }

        private static void ReloadMarketplaceDialogues()
        {
            try
            {
                // Finds the static, non-public ReadDialoguesData method by name at runtime. When
                // the type or the method cannot be found, nothing is invoked.
                MethodInfo method = Type.GetType("Marketplace.Modules.Dialogues.Dialogues_Main_Server, kg.Marketplace")?.GetMethod("ReadDialoguesData", BindingFlags.Static | BindingFlags.NonPublic);
                if (method != null)
                {
                    method.Invoke(null, null);
                }
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Диалоги Marketplace перезагружены");
            }
            catch (Exception ex)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось перезагрузить диалоги Marketplace: {ex.Message}");
            }
        }

        private static string GetGeneratedDialogueFolder()
        {
            // An empty setting falls back to a fixed folder name. Characters that are invalid in
            // file names are replaced with '_', so the setting cannot add extra path levels.
            string subfolder = SanitizePathSegment(_dialogueSubfolder?.Value ?? "RendavoPrivateNpc");
            return Path.Combine(Paths.ConfigPath, "Marketplace", "Configs", "Dialogues", subfolder);
        }

        private static string GetDefaultTemplateFilePath()
        {
            return Path.Combine(Paths.ConfigPath, "Marketplace", "Configs", "Dialogues", "RendavoPrivateNpc", "buffer.template");
        }

        /// <summary>
        /// Compares normalized forward-slash paths by their ending, ignoring case, so a match does
        /// not depend on the drive or root folder.
        /// </summary>
        private static bool IsOldDefaultTemplatePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            string normalized = path.Replace('\\', '/').Trim();
            return normalized.EndsWith("/Valhalla_Server_Shop/PrivateNpcTemplates/buffer.template", StringComparison.OrdinalIgnoreCase) || normalized.EndsWith("/Marketplace/Configs/Dialogues/buffer.template", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the template file, and its folder, from the built-in default only when the file
        /// is missing. An existing file is never overwritten, and errors are only logged.
        /// </summary>
        private static void EnsureDialogueTemplateFile()
        {
            string dialogueTemplateFilePath = GetDialogueTemplateFilePath();
            try
            {
                string directoryName = Path.GetDirectoryName(dialogueTemplateFilePath);
                if (!string.IsNullOrWhiteSpace(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }
                if (!File.Exists(dialogueTemplateFilePath))
                {
                    File.WriteAllText(dialogueTemplateFilePath, GetDefaultDialogueTemplate(), new UTF8Encoding(false));
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Шаблон диалога создан: {dialogueTemplateFilePath}");
                }
            }
            catch (Exception ex)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось создать шаблон диалога: файл={dialogueTemplateFilePath}, ошибка={ex.Message}");
            }
        }

        /// <summary>
        /// Rewrites known English comment lines of an existing template into Russian and sets the
        /// buff and heal options to AlwaysVisible false. The file is written only when something
        /// changed, so running it again does nothing.
        /// </summary>
        private static void UpdateDialogueTemplateComments()
        {
            string dialogueTemplateFilePath = GetDialogueTemplateFilePath();
            try
            {
                if (!File.Exists(dialogueTemplateFilePath))
                {
                    return;
                }
                string content = File.ReadAllText(dialogueTemplateFilePath);
                string translated = content.Replace("# Available placeholders:", "# Доступные подстановки:").Replace("# Owner: {{owner}}", "# Владелец SteamID: {{owner}}").Replace("# Player: {{player_name}}", "# Игрок: {{player_name}}")
                    .Replace("# Generated: {{generated_at}}", "# Создано: {{generated_at}}")
                    .Replace("# You can edit this file manually. Keep section names [{{uid}}], [{{access_uid}}], [{{noaccess_uid}}] if this NPC already uses them.", "# Этот шаблон можно редактировать вручную. Если NPC уже создан, не меняйте имена секций [{{uid}}], [{{access_uid}}], [{{noaccess_uid}}].")
                    .Replace("Icon: buff | AlwaysVisible: true |", "Icon: buff | AlwaysVisible: false |")
                    .Replace("Icon: heal | AlwaysVisible: true |", "Icon: heal | AlwaysVisible: false |");
                if (translated != content)
                {
                    File.WriteAllText(dialogueTemplateFilePath, translated, new UTF8Encoding(false));
                    Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Комментарии шаблона диалога переведены: {dialogueTemplateFilePath}");
                }
            }
            catch (Exception ex)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось перевести комментарии шаблона диалога: файл={dialogueTemplateFilePath}, ошибка={ex.Message}");
            }
        }

        /// <summary>
        /// Any failure, a missing file or a blank file falls back to the built-in template.
        /// Trailing whitespace is reduced to one newline, so appended sections are separated
        /// consistently.
        /// </summary>
        private static string LoadDialogueTemplate()
        {
            string dialogueTemplateFilePath = GetDialogueTemplateFilePath();
            try
            {
                if (!File.Exists(dialogueTemplateFilePath))
                {
                    EnsureDialogueTemplateFile();
                }
                if (File.Exists(dialogueTemplateFilePath))
                {
                    string template = File.ReadAllText(dialogueTemplateFilePath);
                    if (!string.IsNullOrWhiteSpace(template))
                    {
                        return template.TrimEnd() + "\n";
                    }
                }
            }
            catch (Exception ex)
            {
                Write($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [PrivateNpc] Не удалось прочитать шаблон диалога: файл={dialogueTemplateFilePath}, ошибка={ex.Message}");
            }
            return GetDefaultDialogueTemplate();
        }

        /// <summary>
        /// A non-blank configured path is used after trimming, otherwise the default path under the
        /// config folder.
        /// </summary>
        private static string GetDialogueTemplateFilePath()
        {
            string value = _dialogueTemplateFile?.Value;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
            return GetDefaultTemplateFilePath();
        }

        /// <summary>
        /// Built-in template. The main section shows the password option under a CustomValueLess
        /// condition on the key and the buff, heal and travel options under CustomValueMore. The
        /// access section sets that key to 1. travel_option and private_zone_section appear without
        /// braces in the header comments, so the Replace calls leave those comment lines unchanged.
        /// </summary>
        private static string GetDefaultDialogueTemplate()
        {
            return "##################  -= Rendavo Private NPC =-  ##################\n# Доступные подстановки:\n# {{uid}}\n# {{access_uid}}\n# {{noaccess_uid}}\n# {{custom_key}}\n# {{password}}\n# {{owner}}\n# {{player_name}}\n# {{npc_name}}\n# {{profile}}\n# {{model}}\n# {{scale}}\n# travel_option - пункт перехода в меню телепортации\n# private_zone_section - меню телепортации в приватную зону\n# {{generated_at}}\n# Владелец SteamID: {{owner}}\n# Игрок: {{player_name}}\n# NPC: {{npc_name}}\n# Создано: {{generated_at}}\n# Этот шаблон можно редактировать вручную. Если NPC уже создан, не меняйте имена секций [{{uid}}], [{{access_uid}}], [{{noaccess_uid}}].\n\n[{{uid}}]\nЗдравствуй, мой господин. Чего желаешь?\nText: Хочу получить доступ | Condition: CustomValueLess, {{custom_key}}, 1 | Command: EnterPassword, Пароль?, {{password}}, {{access_uid}}, {{noaccess_uid}} | Icon: professions | AlwaysVisible: false | Color: 255, 128, 0\nText: Благослови меня | Condition: CustomValueMore, {{custom_key}}, 1 | Command: GiveBuff, DamageBuff | Command: GiveBuff, DefenseBuffWeak | Command: GiveBuff, SpeedBuff | Command: GiveBuff, RunStaminaBuff | Command: GiveBuff, HPRegenBuffWeak | Command: GiveBuff, SPRegenBuff | Command: GiveBuff, SkillsBuffWeak | Command: GiveBuff, WeightBuff | Icon: buff | AlwaysVisible: true | Color: 255, 128, 0\nText: Полечи меня | Condition: CustomValueMore, {{custom_key}}, 1 | Command: Heal, 1000 | Icon: heal | AlwaysVisible: true | Color: 255, 128, 0\n{{travel_option}}\n\n[{{access_uid}}]\nПоздравляю! Чтобы получить доступ, просто скажи мне об этом...\nText: Давай доступ | Command: SetCustomValue, {{custom_key}}, 1 | Icon: attention | AlwaysVisible: true | Color: 255, 128, 0\n\n[{{noaccess_uid}}]\nНеверный пароль!\nText: Назад | Transition: {{uid}} | AlwaysVisible: true | Icon: back\n\n{{private_zone_section}}\n";
        }

        private static string GetGeneratedDialogueFilePath(string dialogueFileBaseUid)
        {
            return Path.Combine(GetGeneratedDialogueFolder(), dialogueFileBaseUid + ".cfg");
        }

        /// <summary>
        /// An empty sanitized name becomes "Player". Example: "  red fox! " becomes "red_fox" and
        /// then "Red_fox".
        /// </summary>
        private static string CreateDialogueBaseUid(string playerName)
        {
            string baseUid = SanitizeDialogueUidPart(playerName);
            if (string.IsNullOrWhiteSpace(baseUid))
            {
                baseUid = "Player";
            }
            return CapitalizeFirst(baseUid);
        }

        /// <summary>
        /// Picks a section uid that is not yet a header in the player's file and is not held by a
        /// pending placement for the same file. Example: a file holding [Fox], [Fox_access],
        /// [Fox_noaccess] and [Fox_teleport] makes "Fox" taken, so "Fox_2" is returned.
        /// </summary>
        private static string CreateAvailableDialogueUid(string baseUid)
        {
            string generatedDialogueFilePath = GetGeneratedDialogueFilePath(baseUid);
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(generatedDialogueFilePath))
            {
                // Every bracketed header is collected, the generated _access, _noaccess and
                // _teleport names included. Trimming and a case-insensitive set make "[ fox ]"
                // block "Fox".
                foreach (Match headerMatch in Regex.Matches(File.ReadAllText(generatedDialogueFilePath), "^\\s*\\[([^\\]]+)\\]", RegexOptions.Multiline))
                {
                    taken.Add(headerMatch.Groups[1].Value.Trim());
                }
            }
            foreach (PendingPlacement pending in PendingPlacements.Values)
            {
                if (string.Equals(pending.DialogueFileBaseUid, baseUid, StringComparison.OrdinalIgnoreCase))
                {
                    taken.Add(pending.DialogueUid);
                }
            }
            if (!taken.Contains(baseUid))
            {
                return baseUid;
            }
            for (int i = 2; i < 10000; i++)
            {
                string candidate = $"{baseUid}_{i}";
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
            // Used only if all numbered suffixes from 2 to 9999 are taken. The UTC tick count
            // gives a suffix that is unlikely to exist.
            return $"{baseUid}_{DateTime.UtcNow.Ticks}";
        }

        private static string SanitizePathSegment(string value)
        {
            value = ((!string.IsNullOrWhiteSpace(value)) ? value.Trim() : "RendavoPrivateNpc");
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach (char oldChar in invalidFileNameChars)
            {
                value = value.Replace(oldChar, '_');
            }
            return value;
        }

        /// <summary>
        /// Used for names placed inside option text. Line breaks become spaces, and '|' becomes '/'
        /// so the value cannot start a new field.
        /// </summary>
        private static string SanitizeDialogueText(string value)
        {
            return (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("|", "/")
                .Trim();
        }

        /// <summary>
        /// The key is based on the player name. When the name has no usable characters, the
        /// sanitized uid is used instead. It returns "" only when both are empty.
        /// </summary>
        private static string CreateCustomValueKey(string playerName, string fallback)
        {
            string key = SanitizeDialogueUidPart(playerName);
            if (string.IsNullOrWhiteSpace(key))
            {
                key = SanitizeDialogueUid(fallback);
            }
            if (string.IsNullOrWhiteSpace(key))
            {
                return "";
            }
            return CapitalizeFirst(key);
        }

        private static string SanitizeDialogueUid(string value)
        {
            string uid = SanitizeDialogueUidPart(value);
            if (uid.Length > 64)
            {
                return uid.Substring(0, 64).Trim('_', '-');
            }
            return uid;
        }

        /// <summary>
        /// Only the first character is uppercased, with invariant rules, and the rest is kept.
        /// Example: "fox_2" becomes "Fox_2".
        /// </summary>
        private static string CapitalizeFirst(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            value = value.Trim();
            return char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// Keeps letters, digits, '_' and '-', turns each whitespace character into '_' and drops
        /// everything else. Runs of '_' are then collapsed, '_' and '-' are trimmed from both ends,
        /// and the result is capped at 48 characters. Example: " Red  Fox!! " gives "Red__Fox",
        /// which becomes "Red_Fox".
        /// </summary>
        private static string SanitizeDialogueUidPart(string value)
        {
            value = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            StringBuilder stringBuilder = new StringBuilder();
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    stringBuilder.Append(c);
                }
                else if (c == '_' || c == '-')
                {
                    stringBuilder.Append(c);
                }
                else if (char.IsWhiteSpace(c))
                {
                    stringBuilder.Append('_');
                }
            }
            string part = Regex.Replace(stringBuilder.ToString(), "_{2,}", "_").Trim('_', '-');
            if (part.Length > 48)
            {
                return part.Substring(0, 48).Trim('_', '-');
            }
            return part;
        }
    }
}
