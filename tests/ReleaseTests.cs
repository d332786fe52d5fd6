/*
 * Tests release loading, capture and sync on folders under a per-instance temporary root. xUnit
 * builds a new instance for each test and disposes it afterwards, so no two tests share a root.
 * Message writes a release.json that the folder alone supplies and returns the text Load throws
 * for it. The tests cover entry validation, which files count as mods when capturing, objects
 * stored by content, and conflicts that stop Sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Maincrampf.Tests {
    public class ReleaseTests : IDisposable {
        readonly string root = Path.Combine(Path.GetTempPath(), "maincrampf-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// 64 lowercase hex characters, the shape of a SHA-256 entry; only that shape matters to
        /// these tests.
        /// </summary>
        const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Guarded because a test that fails before writing anything leaves no root folder.
        /// </summary>
        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        string Message(params Mod[] mods) {
            string local = Path.Combine(root, "local");
            Files.Write(Path.Combine(local, "release.json"), new Pack { Version = "1", Mods = mods });
            // An empty address is passed, as throughout these tests, where the release comes from
            // the local folder alone.
            return Assert.Throws<InvalidDataException>(() => Release.Load("", local)).Message;
        }

        [Fact]
        public void UnsafeNamesAndHashesAndPacksWithoutRequiredModsAreRefused() {
            const string bad = "В списке сборки есть некорректная запись.";
            // A backslash in the name counts as a path separator, so the entry is refused.
            Assert.Equal(bad, Message(new Mod { Name = "mods\\escape.jar", Sha256 = Hash }));
            // Names that differ only by case count as duplicates.
            Assert.Equal(bad, Message(new Mod { Name = "Same.jar", Sha256 = Hash }, new Mod { Name = "same.JAR", Sha256 = Hash }));
            // com1 is a reserved Windows device name, even with an extension.
            Assert.Equal(bad, Message(new Mod { Name = "com1.jar", Sha256 = Hash }));
            // Only the .jar extension is allowed.
            Assert.Equal(bad, Message(new Mod { Name = "mod.zip", Sha256 = Hash }));
            // Still 64 characters long, but the last character "g" is not hex.
            Assert.Equal(bad, Message(new Mod { Name = "mod.jar", Sha256 = Hash.Substring(1) + "g" }));
            // A pack whose only mod carries an Option has no required mods.
            Assert.Equal("В сборке должны быть обязательные игровые моды.", Message(new Mod { Name = "embeddium-1.jar", Sha256 = Hash, Option = "Embeddium" }));
        }

        [Fact]
        public void CaptureNeedsActiveJarsMatchedExactlyAndStoresEqualContentOnce() {
            string client = Path.Combine(root, "client"), release = Path.Combine(root, "release");
            Directory.CreateDirectory(client);
            Assert.Equal("В выбранной папке нет каталога mods.", Assert.Throws<IOException>(() => Release.Capture(client, release)).Message);
            Directory.CreateDirectory(Path.Combine(client, "mods"));
            File.WriteAllText(Path.Combine(client, "mods", "off.jar.disabled"), "off");
            File.WriteAllText(Path.Combine(client, "mods", "other.jarx"), "other");
            // Neither .jar.disabled nor .jarx counts; the extension must be exactly .jar.
            Assert.Equal("В каталоге mods нет активных JAR.", Assert.Throws<IOException>(() => Release.Capture(client, release)).Message);
            // The helper writes each file's own name as its content, so a.jar and b.jar differ at
            // first.
            Pack pack = LauncherWindow.Capture(client, release, "a.jar", "b.jar");
            Assert.Equal(new[] { "a.jar", "b.jar" }, pack.Mods.Select(mod => mod.Name).OrderBy(name => name));
            // b.jar now has the same bytes as a.jar, so both entries share one hash.
            File.WriteAllText(Path.Combine(client, "mods", "b.jar"), "a.jar");
            pack = Release.Capture(client, release);
            Assert.Single(pack.Mods.Select(mod => mod.Sha256).Distinct());
            // Two objects remain: the shared content stored once, plus the first capture's object
            // for the old b.jar, which recapturing leaves in place.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(release, "objects")).Length);
        }

        [Fact]
        public void SyncRefusesConflictsAndRewritesOnlyTheStateWhenNothingChanged() {
            string release = Path.Combine(root, "release"), game = Path.Combine(root, "game"), mods = Path.Combine(game, "mods");
            LauncherWindow.Capture(Path.Combine(root, "client"), release, "required.jar");
            var options = new Dictionary<string, bool>();
            // A file the player put there under a managed name is neither replaced nor removed.
            Directory.CreateDirectory(mods);
            File.WriteAllText(Path.Combine(mods, "required.jar"), "the player's own");
            // With no state file yet, a jar already in mods under a managed name is reported
            // rather than overwritten.
            Assert.StartsWith("Найден вручную добавленный файл", Assert.Throws<IOException>(() => Release.Load("", release).Sync(game, options, _ => { })).Message);
            Assert.Equal("the player's own", File.ReadAllText(Path.Combine(mods, "required.jar")));
            File.Delete(Path.Combine(mods, "required.jar"));
            // Once the player's file is gone, Sync succeeds and writes its state file into mods.
            Release.Load("", release).Sync(game, options, _ => { });
            string backup = Path.Combine(game, ".maincrampf-mods-backup");
            // A backup folder left in the game folder blocks Sync until it is removed.
            Directory.CreateDirectory(backup);
            Assert.StartsWith("Найдена неожиданная папка резервной копии", Assert.Throws<IOException>(() => Release.Load("", release).Sync(game, options, _ => { })).Message);
            Directory.Delete(backup);
            // A new version with the same files only rewrites the state file.
            Pack pack = Files.Read<Pack>(Path.Combine(release, "release.json"));
            pack.Version = "next";
            Files.Write(Path.Combine(release, "release.json"), pack);
            var progress = new List<string>();
            Release.Load("", release).Sync(game, options, progress.Add);
            // Only the final message is reported, so no file was copied or replaced.
            Assert.Equal(new[] { "Все файлы сборки проверены." }, progress);
            // The state file in mods records the new version string.
            Assert.Equal("next", Files.Read<Pack>(Path.Combine(mods, ".maincrampf-state.json")).Version);
        }
    }
}
