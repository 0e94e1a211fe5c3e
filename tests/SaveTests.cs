using System;
using System.IO;
using System.Linq;
using System.Text;
using LorvoZa.Platforms.WinGDK;
using Xunit;

#if !UNITY_EDITOR
namespace WinGDK.Tests
{
    /// <summary>Game saves through XFileSystem, XFileStream and XPlayerPrefs, on the booted package.</summary>
    [Collection("Player")]
    public sealed class SaveTests
    {
        private readonly PlayerFixture _player;

        public SaveTests(PlayerFixture player) { _player = player; }

        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        private static string Load(string container, string blob) => Encoding.UTF8.GetString(XFileSystem.LoadBlob(container, blob) ?? new byte[0]);

        [Fact]
        public void BlobsAreSavedLoadedAndDeletedPerContainer()
        {
            XFileSystem.SaveBlob("SlotsA", "save1", Bytes("first"));
            XFileSystem.SaveBlob("SlotsB", "save1", Bytes("second"));
            XFileSystem.SaveBlob("SlotsA", "save1", Bytes("first again"));

            Assert.True(XFileSystem.ExistsContainer("SlotsA"));
            Assert.True(XFileSystem.ExistsBlob("SlotsB", "save1"));
            Assert.Equal("first again", Load("SlotsA", "save1"));
            Assert.Equal("second", Load("SlotsB", "save1"));
            Assert.Equal(new[] { "save1" }, XFileSystem.GetBlobs("SlotsA").Select(b => b.Name));

            Assert.True(XFileSystem.DeleteBlob("SlotsA", "save1"));
            Assert.False(XFileSystem.DeleteBlob("SlotsA", "save1"));
            Assert.False(XFileSystem.ExistsBlob("SlotsA", "save1"));
            Assert.Equal("second", Load("SlotsB", "save1"));

            // A container is found by its whole name, not by a name it begins.
            Assert.False(XFileSystem.ExistsContainer("Slots"));
            Assert.False(XFileSystem.DeleteContainer("Slots"));
            Assert.True(XFileSystem.DeleteContainer("SlotsB"));
            Assert.False(XFileSystem.ExistsContainer("SlotsB"));
        }

        [Fact]
        public void TrySaveBlobGivesTheMeaningOfTheRuntimeCode()
        {
            Assert.Equal(XSaveResult.Success, XFileSystem.TrySaveBlob("TrySaves", "slot 1 (copy)", Bytes("x")));
            Assert.Equal(XSaveResult.InvalidContainerName, XFileSystem.TrySaveBlob("Bad Container!", "slot", Bytes("x")));
            Assert.False(XFileSystem.ExistsContainer("Bad Container!"));
        }

        [Fact]
        public void FileStreamWritesOnDisposeAndHonoursTheFileModes()
        {
            using (var stream = new XFileStream("Streams", "log.txt", FileMode.Create))
                stream.Write(Bytes("hello"), 0, 5);
            using (var stream = new XFileStream("Streams", "log.txt", FileMode.Append))
                stream.Write(Bytes(" world"), 0, 6);
            using (var reader = new StreamReader(new XFileStream("Streams", "log.txt", FileMode.Open, FileAccess.Read)))
                Assert.Equal("hello world", reader.ReadToEnd());

            Assert.Throws<FileNotFoundException>(() => new XFileStream("Streams", "missing.txt", FileMode.Open));
            Assert.Throws<IOException>(() => new XFileStream("Streams", "log.txt", FileMode.CreateNew));
            Assert.False(XFileSystem.ExistsBlob("Streams", "missing.txt"));
        }

        [Fact]
        public void PlayerPrefsSetGetOverwriteAndClear()
        {
            XPlayerPrefs.SetValue("volume", "7");
            XPlayerPrefs.SetValue("name", "Ada");
            XPlayerPrefs.SetValue("volume", "3");

            Assert.True(XPlayerPrefs.TryGetValue("volume", out var volume));
            Assert.Equal("3", volume);
            Assert.True(XPlayerPrefs.TryGetValue("name", out var name));
            Assert.Equal("Ada", name);
            Assert.False(XPlayerPrefs.TryGetValue("missing", out _));

            XPlayerPrefs.Clear();
            Assert.False(XPlayerPrefs.TryGetValue("name", out _));
        }

        [Fact]
        public void ExportImportAndPurgeWithConfirmation()
        {
            XFileSystem.SaveBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, "profile", Bytes("root"));
            XFileSystem.SaveBlob("Exported", "slot 1.sav", Bytes("one"));
            XFileSystem.SaveBlob("Exported", "empty", new byte[0]);

            XFileSystem.Export();
            var export = Path.Combine(_player.PersistentDataPath, "WinGDK", "Storage", "Export");
            Assert.Equal("root", File.ReadAllText(Path.Combine(export, "profile")));
            Assert.Equal("one", File.ReadAllText(Path.Combine(export, "Exported", "slot 1.sav")));
            Assert.Equal(0, new FileInfo(Path.Combine(export, "Exported", "empty")).Length);

            // The first purge only asks for confirmation; the second one deletes everything.
            XFileSystem.Purge(true);
            Assert.True(XFileSystem.ExistsBlob("Exported", "slot 1.sav"));
            XFileSystem.Purge(true);
            Assert.False(XFileSystem.ExistsContainer("Exported"));
            Assert.False(XFileSystem.ExistsContainer(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME));
            Assert.Empty(XFileSystem.GetBlobs("Exported"));

            // An export copied in as an import goes back into the same containers.
            var import = Path.Combine(_player.PersistentDataPath, "WinGDK", "Storage", "Import");
            Directory.CreateDirectory(Path.Combine(import, "Exported"));
            File.Copy(Path.Combine(export, "profile"), Path.Combine(import, "profile"), true);
            File.Copy(Path.Combine(export, "Exported", "slot 1.sav"), Path.Combine(import, "Exported", "slot 1.sav"), true);
            XFileSystem.Import();
            Assert.Equal("root", Load(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, "profile"));
            Assert.Equal("one", Load("Exported", "slot 1.sav"));
        }
    }
}
#endif
