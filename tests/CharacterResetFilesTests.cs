/*
 * Tests CharacterResetFiles.Reset directly on a temporary folder, without the world fixture. Each
 * test gets a fresh root with one save, Steam_<owner>_Frey.fch, dated ten minutes back. List must
 * return exactly that save, and its key and fingerprint are passed to Reset. The tests check which
 * inputs are refused with which exception, that a refused run leaves a receipt the same delivery
 * can finish from, and that a receipt binds a delivery id to one fingerprint.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Valhalla_Server_Shop.Tests
{
    /// <summary>The refusals of CharacterResetFiles.Reset, which the valh_playerdelete delivery rests on.</summary>
    public sealed class CharacterResetFilesTests : IDisposable
    {
        private const string Owner = "76561190000000021";
        /// <summary>
        /// A new GUID per test instance keeps runs from sharing files. Dispose deletes the whole
        /// root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "vss-reset-" + Guid.NewGuid().ToString("N"));
        private readonly string _saves, _archive, _save;

        public CharacterResetFilesTests()
        {
            _saves = Path.Combine(_root, "characters");
            _archive = Path.Combine(_root, "archive");
            Directory.CreateDirectory(_saves);
            _save = Path.Combine(_saves, "Steam_" + Owner + "_Frey.fch");
            File.WriteAllText(_save, "profile");
            // Ten minutes back puts the save outside the recent-write guard whenever Reset is
            // passed the current time.
            File.SetLastWriteTimeUtc(_save, DateTime.UtcNow.AddMinutes(-10));
        }

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Single throws unless List finds exactly the one save, so a change in how List filters
        /// file names fails here first.
        /// </summary>
        private CharacterResetFiles.Character Listed => CharacterResetFiles.List(_saves).Single();

        [Fact]
        public void RefusesABadIdentityAndAMissingArchive()
        {
            var c = Listed;
            // Delivery id 0, an owner id unlike the save's, and a short key each throw
            // InvalidOperationException while the archive is still missing. These checks therefore
            // come before the archive check, which only the fourth, valid call reaches.
            Assert.Throws<InvalidOperationException>(() => CharacterResetFiles.Reset(_saves, _archive, 0, Owner, c.key, c.fingerprint, DateTime.UtcNow));
            Assert.Throws<InvalidOperationException>(() => CharacterResetFiles.Reset(_saves, _archive, 1, "12345678901234567", c.key, c.fingerprint, DateTime.UtcNow));
            Assert.Throws<InvalidOperationException>(() => CharacterResetFiles.Reset(_saves, _archive, 1, Owner, "short", c.fingerprint, DateTime.UtcNow));
            var missing = Assert.Throws<IOException>(() => CharacterResetFiles.Reset(_saves, _archive, 1, Owner, c.key, c.fingerprint, DateTime.UtcNow));
            Assert.Contains("not provisioned", missing.Message);
        }

        [Fact]
        public void RefusesASaveWrittenWithinTheLastMinuteAndResumesLater()
        {
            Directory.CreateDirectory(_archive);
            var c = Listed;
            // Now is set 590 s back and the save was written 600 s back, so at that moment the
            // save is only 10 s old. That is inside the one-minute guard, so Reset refuses and the
            // save stays in place.
            var recent = Assert.Throws<IOException>(() => CharacterResetFiles.Reset(_saves, _archive, 7, Owner, c.key, c.fingerprint, DateTime.UtcNow.AddSeconds(-590)));
            Assert.Contains("one minute", recent.Message);
            Assert.True(File.Exists(_save));
            // The receipt written by the refused run lets the same delivery finish afterwards.
            Assert.True(CharacterResetFiles.Reset(_saves, _archive, 7, Owner, c.key, c.fingerprint, DateTime.UtcNow));
            Assert.False(File.Exists(_save));
            // Once delivery 7 is complete, a new file under the same name is left alone and the
            // call still returns true, which the completed receipt answers.
            File.WriteAllText(_save, "a new character under the same name");
            Assert.True(CharacterResetFiles.Reset(_saves, _archive, 7, Owner, c.key, c.fingerprint, DateTime.UtcNow));
            Assert.True(File.Exists(_save));
        }

        [Fact]
        public void RefusesAReceiptOfAnotherIdentity()
        {
            Directory.CreateDirectory(_archive);
            var c = Listed;
            // The first call completes delivery 8. A second call for it with a different
            // fingerprint must fail on the receipt instead of succeeding.
            Assert.True(CharacterResetFiles.Reset(_saves, _archive, 8, Owner, c.key, c.fingerprint, DateTime.UtcNow));
            var other = new string('0', 64);
            var mismatch = Assert.Throws<IOException>(() => CharacterResetFiles.Reset(_saves, _archive, 8, Owner, c.key, other, DateTime.UtcNow));
            Assert.Contains("mismatch", mismatch.Message);
        }
    }
}
