/*
 * Tests for how the launcher builds its TLauncher game profile and where it puts it. Each test
 * runs inside LauncherWindow.Run, serves jars and creates the files that TLauncher would leave
 * behind. It then drives the "Проверить файлы" button and inspects the files written under
 * window.Config or the configured game directory.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Maincrampf.Tests {
    public class TLauncherTests {
        /// <summary>
        /// This is the name of the version folder and of its JSON file, and the exact text of the
        /// instance marker file.
        /// </summary>
        const string Profile = "Maincrampf - Forge 47.4.28";

        /// <summary>Leaves what HasTLauncherRuntime looks for: the starter settings and its jar.</summary>
        static void InstallTLauncher(LauncherWindow window) {
            // The starter folder under window.Config/.tlauncher holds a JSON file and a jar, which
            // together count as an installed TLauncher.
            string starter = Path.Combine(window.Config, ".tlauncher", "starter");
            Directory.CreateDirectory(starter);
            File.WriteAllText(Path.Combine(starter, "starter.json"), "{}");
            // The jar can stay empty because its content is never read here.
            File.WriteAllText(Path.Combine(starter, "original-TLauncher-2.0.jar"), "");
        }

        [Fact]
        public void CheckFilesBuildsTheProfileFromTheTemplatesAndSyncsMods() {
            LauncherWindow.Run(window => {
                window.Serve("required.jar", "embeddium-1.jar");
                window.Open();
                // Before InstallTLauncher runs, the click is refused and returns the warning text
                // instead of building anything.
                Assert.Equal("Для проверки профиля сначала установи TLauncher кнопкой «Играть».", window.Click("Проверить файлы"));
                InstallTLauncher(window);
                window.Click("Проверить файлы");
                string profile = Path.Combine(window.Config, ".minecraft", "versions", Profile);
                // The version JSON must match the template under AppFolder/TLauncherProfile
                // exactly.
                Assert.Equal(File.ReadAllText(Path.Combine(window.AppFolder, "TLauncherProfile", Profile + ".json")), File.ReadAllText(Path.Combine(profile, Profile + ".json")));
                var additional = Files.Read<Dictionary<string, object>>(Path.Combine(profile, "TLauncherAdditional.json"));
                // The memory setting comes from PerformanceDefaults.Detect rather than from a
                // fixed number.
                Assert.Equal(PerformanceDefaults.Detect().MemoryMiB, ((Dictionary<string, object>)additional["modpack"])["memory"]);
                Assert.Equal(Profile, File.ReadAllText(Path.Combine(profile, ".maincrampf-instance")));
                // Each served jar's content equals its own file name, which is why this file reads
                // "embeddium-1.jar".
                Assert.Equal("embeddium-1.jar", File.ReadAllText(Path.Combine(profile, "mods", "embeddium-1.jar")));
                // A second check reuses the profile and keeps the player's options.
                File.WriteAllText(Path.Combine(profile, "options.txt"), "personal");
                window.Click("Проверить файлы");
                Assert.Equal("personal", File.ReadAllText(Path.Combine(profile, "options.txt")));
                // A marker naming a different pack makes the next check refuse to touch the
                // folder.
                File.WriteAllText(Path.Combine(profile, ".maincrampf-instance"), "Other pack");
                Assert.Equal("В TLauncher уже есть чужой или неполный профиль «" + Profile + "».", window.Click("Проверить файлы"));
                // The two refusals, before the install and against the foreign profile, are the
                // only warnings recorded.
                Assert.Equal(2, window.Warnings.Count);
            });
        }

        [Fact]
        public void GameFolderIsTheFirstAbsoluteGamedirInTLauncherProperties() {
            LauncherWindow.Run(window => {
                window.Serve("required.jar");
                InstallTLauncher(window);
                string properties = Path.Combine(window.Config, ".tlauncher", "tlauncher-2.0.properties");
                // The first path holds a space and a colon, so it only matches if the escapes on
                // the next line are decoded.
                string spaced = Path.Combine(window.Root, "tl games:1"), plain = Path.Combine(window.Root, "plain");
                // A relative value is skipped; ':' separates too, and \uXXXX and backslash escapes are decoded.
                File.WriteAllText(properties, "minecraft.gamedir=relative/games\n  minecraft.gamedir : " + spaced.Replace(" ", "\\u0020").Replace(":", "\\:") + "\nminecraft.gamedir=" + plain + "\n");
                window.Open();
                window.Click("Проверить файлы");
                // The escaped entry wins over the later plain one because it is the first absolute
                // gamedir.
                Assert.True(File.Exists(Path.Combine(spaced, "versions", Profile, "mods", "required.jar")));
                // The properties file is read again on every check, so the next click follows the
                // new value.
                File.WriteAllText(properties, "minecraft.gamedir=" + plain + "\n");
                window.Click("Проверить файлы");
                Assert.True(File.Exists(Path.Combine(plain, "versions", Profile, "mods", "required.jar")));
                Assert.Empty(window.Warnings);
            });
        }
    }
}
