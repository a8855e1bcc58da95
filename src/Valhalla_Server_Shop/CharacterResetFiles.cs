/*
 * Lists players' character saves and archives a chosen one, with its .old copy, into a folder per
 * delivery. List derives a key (SHA-256 of the file name) and a fingerprint (the name plus both
 * files' hashes). Reset goes ahead only if List still yields that pair, records it in
 * receipt.json, checks both files and then moves them. A repeated Reset for the same delivery
 * reuses the receipt, so an interrupted move can resume.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Valhalla_Server_Shop
{
    public static class CharacterResetFiles
    {
        /// <summary>
        /// Exactly 17 digits starting with a fixed seven-digit prefix; null gives false.
        /// </summary>
        public static bool IsOwnerSteamId(string value) => value != null && value.Length == 17 && value.StartsWith("7656119", StringComparison.Ordinal) && value.All(char.IsDigit);

        private static string Hash(byte[] bytes)
        {
            // Lowercase hex SHA-256, always 64 characters, which is the length Reset requires of
            // key and fingerprint.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        private static string HashText(string text) => Hash(Encoding.UTF8.GetBytes(text));

        private static void RefuseLinks(string path)
        {
            // Walks from the full path up through every parent, checking only parts that exist, so
            // a link anywhere above the file is refused too.
            var current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if (File.Exists(current) || Directory.Exists(current))
                {
                    var attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Character path contains a link; manual review required.");
                }
                current = Path.GetDirectoryName(current);
            }
        }

        private static string FileHash(string path)
        {
            // A missing file hashes to the empty string; an existing one of 0 bytes or over 16 MiB
            // throws.
            RefuseLinks(path); if (!File.Exists(path)) return "";
            var info = new FileInfo(path); if (info.Length < 1 || info.Length > 16777216) throw new IOException("Unsupported character size.");
            return Hash(File.ReadAllBytes(path));
        }

        private static string Fingerprint(string file, string current, string old) => HashText(file + "\n" + current + "\n" + old);

        public static Character[] List(string root)
        {
            RefuseLinks(root);
            // Examines at most 5000 names.
            return Directory.EnumerateFiles(root, "Steam_*.fch", SearchOption.TopDirectoryOnly).Take(5000).Select(path => {
                var file = Path.GetFileName(path);
                // 28 = 'Steam_' 6 + 17 digits + '_' 1 + '.fch' 4, so the name part must be
                // non-empty: 'Steam_' + 17 digits + '_Bob.fch' has 31 characters and Substring(24,
                // 3) gives 'Bob'.
                if (file.Length <= 28 || !file.StartsWith("Steam_", StringComparison.Ordinal)) return null;
                var steam = file.Substring(6, 17);
                if (!IsOwnerSteamId(steam) || file[23] != '_') return null;
                // A save that cannot be hashed (empty, too large, behind a link) is left out of the
                // list alone, so the other players' saves are still listed.
                string fingerprint; try { fingerprint = Fingerprint(file, FileHash(path), FileHash(path + ".old")); } catch (IOException) { return null; }
                return new Character { steamId = steam, key = HashText(file), name = file.Substring(24, file.Length - 28), fingerprint = fingerprint };
            }).Where(x => x != null).ToArray();
        }

        /// <summary>
        /// Writes a flushed .tmp file first and then swaps it in, keeping the prior receipt as
        /// .previous, so receipt.json is replaced only by complete content.
        /// </summary>
        private static void WriteReceipt(string path, Receipt receipt)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(receipt));
            using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".previous"); else File.Move(path + ".tmp", path);
        }

        public static bool Reset(string root, string archive, long deliveryId, string owner, string key, string fingerprint, DateTime utcNow)
        {
            if (deliveryId < 1 || !IsOwnerSteamId(owner) || key?.Length != 64 || fingerprint?.Length != 64) throw new InvalidOperationException("Invalid reset identity.");
            // The archive root must already exist; only the per-delivery folder is created here.
            RefuseLinks(root); RefuseLinks(archive); if (!Directory.Exists(archive)) throw new IOException("Protected character archive is not provisioned.");
            var dir = Path.Combine(archive, deliveryId.ToString(CultureInfo.InvariantCulture)); RefuseLinks(dir); Directory.CreateDirectory(dir);
            var receiptPath = Path.Combine(dir, "receipt.json"); Receipt receipt;
            if (File.Exists(receiptPath))
            {
                receipt = JsonConvert.DeserializeObject<Receipt>(File.ReadAllText(receiptPath));
                if (receipt == null || receipt.deliveryId != deliveryId || receipt.owner != owner || receipt.key != key || receipt.fingerprint != fingerprint) throw new IOException("Reset receipt identity mismatch.");
                // A completed delivery returns true without touching any file.
                if (receipt.complete) return true;
            }
            else
            {
                // SingleOrDefault throws if several listed saves match.
                var listed = List(root).SingleOrDefault(x => x.steamId == owner && x.key == key && x.fingerprint == fingerprint);
                if (listed == null) throw new IOException("Character changed or is not owned by the buyer. Refresh selection.");
                // Recovers the actual file name, since the caller passes only its hash.
                var file = Directory.EnumerateFiles(root, "Steam_" + owner + "_*.fch").Select(Path.GetFileName).Single(x => HashText(x) == key);
                receipt = new Receipt { deliveryId = deliveryId, owner = owner, key = key, fingerprint = fingerprint, file = file, currentHash = FileHash(Path.Combine(root, file)), oldHash = FileHash(Path.Combine(root, file) + ".old") };
                // A save written since the listing above is refused before its receipt is kept.
                if (Fingerprint(receipt.file, receipt.currentHash, receipt.oldHash) != fingerprint) throw new IOException("Character changed or is not owned by the buyer. Refresh selection.");
                WriteReceipt(receiptPath, receipt);
            }
            // Also guards a receipt read from disk: the name must be a bare owner file whose hash
            // and fingerprint still match.
            if (Path.GetFileName(receipt.file) != receipt.file || !receipt.file.StartsWith("Steam_" + owner + "_", StringComparison.Ordinal) || !receipt.file.EndsWith(".fch", StringComparison.Ordinal) || HashText(receipt.file) != key || Fingerprint(receipt.file, receipt.currentHash, receipt.oldHash) != fingerprint) throw new IOException("Unsafe character receipt.");
            var pairs = new[] { new { suffix = "", hash = receipt.currentHash }, new { suffix = ".old", hash = receipt.oldHash } };
            // This loop only checks and moves nothing; an empty expected hash means that file did
            // not exist when the receipt was made.
            foreach (var pair in pairs)
            {
                var source = Path.Combine(root, receipt.file + pair.suffix); var target = Path.Combine(dir, receipt.file + pair.suffix); var expected = pair.hash ?? "";
                RefuseLinks(source); RefuseLinks(target);
                // Such a file must still be absent in both places.
                if (expected == "") { if (File.Exists(source) || File.Exists(target)) throw new IOException("Unexpected old save appeared."); continue; }
                // An unmoved save must match its hash, have no archive copy yet and be at least 60
                // seconds old; otherwise an earlier attempt moved it, and the archived copy must
                // match.
                if (File.Exists(source)) { if (File.Exists(target) || FileHash(source) != expected) throw new IOException("Character changed during reset."); if (File.GetLastWriteTimeUtc(source) > utcNow.AddSeconds(-60)) throw new IOException("Wait at least one minute after leaving the game."); }
                else if (FileHash(target) != expected) throw new IOException("Missing archived character save.");
            }
            foreach (var pair in pairs)
            {
                var source = Path.Combine(root, receipt.file + pair.suffix); var target = Path.Combine(dir, receipt.file + pair.suffix);
                // Skips files absent at receipt time and ones a resumed call already moved.
                if (pair.hash != "" && File.Exists(source)) File.Move(source, target);
            }
            // Completion is recorded only after both moves.
            receipt.complete = true; WriteReceipt(receiptPath, receipt); return true;
        }
        public sealed class Character { public string steamId, key, name, fingerprint; } private sealed class Receipt { public long deliveryId; public string owner, key, fingerprint, file, currentHash, oldHash; public bool complete; }
    }
}
