/*
 * Drives the launcher window with the Prism executable from the stubs folder and a Prism data
 * folder under the test root. Each test prepares a captured release and settings.json, opens the
 * window, and clicks buttons by their captions. It then checks what was built on disk, the warning
 * texts collected, and the process the window started. Buttons are found by their Russian
 * captions, so renaming a caption in the launcher means changing these tests as well.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Maincrampf.Tests {
    public class PrismTests {
        /// <summary>Captures a client with these mods into the app folder's release and saves the stand-in Prism in settings.json.</summary>
        static string Prepare(LauncherWindow window, params string[] mods) {
            // Lives under the window's Root, so LauncherWindow.Dispose deletes it with everything
            // else.
            string prism = Path.Combine(window.Root, "prism");
            Directory.CreateDirectory(prism);
            LauncherWindow.Capture(Path.Combine(window.Root, "client"), Path.Combine(window.AppFolder, "release"), mods);
            // Each test calls Prepare before Open, so these paths are on disk before the window is
            // created.
            Files.Write(Path.Combine(window.AppFolder, "settings.json"), new Preferences { PrismExe = LauncherWindow.Stub("prismlauncher.exe"), PrismRoot = prism });
            return prism;
        }

        [Fact]
        public void PlayBuildsTheInstanceSyncsModsAndStartsPrism() {
            LauncherWindow.Run(window => {
                // Embeddium is an optional mod, and EnableByDefault turns on every option except
                // Distant Horizons, so both jars are expected in the instance below.
                string prism = Prepare(window, "required.jar", "embeddium-1.jar");
                window.Open();
                // Click returns only after the progress bar hides, so the checks below see the
                // finished job.
                window.Click("Играть");
                Assert.Empty(window.Warnings);
                string instance = Path.Combine(prism, "instances", "maincrampf-managed");
                // The marker holds the instance name; a folder without it is treated as a foreign
                // profile in the config test below.
                Assert.Equal("maincrampf-managed", File.ReadAllText(Path.Combine(instance, ".maincrampf-instance")));
                // Compared with Detect on the machine running the test, so it holds for any memory
                // size: 16384 MiB expects 6144, 8192 MiB expects 4096.
                Assert.Contains("MaxMemAlloc=" + PerformanceDefaults.Detect().MemoryMiB, File.ReadAllText(Path.Combine(instance, "instance.cfg")));
                string pack = File.ReadAllText(Path.Combine(instance, "mmc-pack.json"));
                // Matched as compact JSON with no spaces, so a change in serializer formatting
                // breaks these checks.
                Assert.Contains("\"uid\":\"net.minecraft\",\"version\":\"1.20.1\"", pack);
                Assert.Contains("\"uid\":\"net.minecraftforge\",\"version\":\"47.4.28\"", pack);
                Assert.True(File.Exists(Path.Combine(instance, "minecraft", "options.txt")));
                // Sorted because Directory.GetFiles does not guarantee an order.
                Assert.Equal(new[] { "embeddium-1.jar", "required.jar" }, Directory.GetFiles(Path.Combine(instance, "minecraft", "mods"), "*.jar").Select(Path.GetFileName).OrderBy(name => name));
                // The started process is read from the private gameLaunch field by reflection;
                // disposing it releases the handle after the exit check.
                using (Process started = window.Get<Process>("gameLaunch")) {
                    Assert.Equal("--dir \"" + prism + "\" --launch maincrampf-managed --server mc.server.example:20027", started.StartInfo.Arguments);
                    started.WaitForExit();
                    Assert.Equal(0, started.ExitCode);
                }
            });
        }

        [Fact]
        public void PrismPathsAreRefusedUnlessAbsoluteAndNamedPrismLauncher() {
            LauncherWindow.Run(window => {
                Prepare(window, "required.jar");
                string other = Path.Combine(window.Root, "other.exe");
                File.WriteAllText(other, "");
                window.Open();
                // The text box is edited after Open, so the checks apply to the field's current
                // value and not only to what settings.json held.
                window.Get<TextBox>("exe").Text = other;
                Assert.Equal("Укажи установленный prismlauncher.exe.", window.Click("Проверить файлы"));
                window.Get<TextBox>("exe").Text = LauncherWindow.Stub("prismlauncher.exe");
                // The executable is now valid, but the relative path "prism" must be refused as
                // the data folder.
                window.Get<TextBox>("root").Text = "prism";
                Assert.Equal("Укажи существующую папку данных Prism.", window.Click("Проверить файлы"));
                // Each refusal also shows a warning box, which the watcher thread closed and
                // recorded, so there are exactly two.
                Assert.Equal(2, window.Warnings.Count);
            });
        }

        [Fact]
        public void InstanceFolderFollowsPrismConfigAndForeignProfileIsRefused() {
            LauncherWindow.Run(window => {
                string prism = Prepare(window, "required.jar");
                // InstanceDir=games moves instances under games, so the first check builds there
                // and leaves the foreign folder alone.
                File.WriteAllText(Path.Combine(prism, "prismlauncher.cfg"), "[General]\nInstanceDir=games\n");
                string foreign = Path.Combine(prism, "instances", "maincrampf-managed");
                Directory.CreateDirectory(foreign);
                // A user's own instance of that name has Prism's files but no Maincrampf marker.
                File.WriteAllText(Path.Combine(foreign, "mmc-pack.json"), "{}");
                File.WriteAllText(Path.Combine(foreign, "instance.cfg"), "");
                window.Open();
                window.Click("Проверить файлы");
                Assert.True(File.Exists(Path.Combine(prism, "games", "maincrampf-managed", "minecraft", "mods", "required.jar")));
                // Without the config the instance folder goes back to instances, where the
                // unmarked profile already sits.
                File.Delete(Path.Combine(prism, "prismlauncher.cfg"));
                Assert.Equal("Уже есть чужой или неполный профиль с именем maincrampf-managed.", window.Click("Проверить файлы"));
                // Only the two files written above remain, so the refused check neither added nor
                // removed anything.
                Assert.Equal(2, Directory.GetFileSystemEntries(foreign).Length);
            });
        }

        [Fact]
        public void NewOptionStopsPlayBeforeSyncOrStart() {
            LauncherWindow.Run(window => {
                string prism = Prepare(window, "required.jar");
                window.Open();
                // Recapturing the same client folder after Open adds entityculling-1.jar beside
                // required.jar, so the release now has an option the window has not shown yet.
                LauncherWindow.Capture(Path.Combine(window.Root, "client"), Path.Combine(window.AppFolder, "release"), "entityculling-1.jar");
                Assert.StartsWith("Появились необязательные моды.", window.Click("Играть"));
                Assert.Equal(new object[] { "Entity Culling" }, window.Get<CheckedListBox>("choices").Items.Cast<object>());
                // No mods folder means the sync never ran, and a null gameLaunch means no process
                // was started.
                Assert.False(Directory.Exists(Path.Combine(prism, "instances", "maincrampf-managed", "minecraft", "mods")));
                Assert.Null(window.Get<Process>("gameLaunch"));
            });
        }
    }
}
