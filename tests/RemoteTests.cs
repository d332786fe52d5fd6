/*
 * Loads releases from HttpsServer in two ways. One test goes through the window, following a
 * redirect and fetching an optional mod from its own Url. The other calls Release.Load directly
 * with plain-http addresses, a redirect to http, an oversized list and a damaged object, and
 * checks what is refused. Both tests capture the client so that each jar's content is its own file
 * name, which the checks on the synced files rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Maincrampf.Tests {
    public class RemoteTests {
        [Fact]
        public void AddressFieldLoadsTheListAfterRedirectAndObjectsSyncFromItsFolderOrModUrl() {
            LauncherWindow.Run(window => {
                window.Serve("required.jar", "embeddium-1.jar");
                // Removing the file leaves the address typed into the field below as the only
                // source for the list.
                File.Delete(Path.Combine(window.AppFolder, "release-url.txt"));
                HttpsServer server = window.Server;
                string pack = Path.Combine(server.Folder, "pack");
                // The optional mod is served only from its own Url, outside pack/objects.
                Pack published = Files.Read<Pack>(Path.Combine(pack, "release.json"));
                Mod mirrored = published.Mods.Single(mod => mod.Name == "embeddium-1.jar");
                Directory.CreateDirectory(Path.Combine(server.Folder, "mirror"));
                // Objects are named by their hash plus .jar; after the move, only the mod's Url
                // can supply this content.
                File.Move(Path.Combine(pack, "objects", mirrored.Sha256 + ".jar"), Path.Combine(server.Folder, "mirror", "embeddium.jar"));
                mirrored.Url = server.Address + "mirror/embeddium.jar";
                Files.Write(Path.Combine(pack, "release.json"), published);
                // A relative Location; the key has no leading slash because Answer strips it
                // before the lookup.
                server.Redirects["moved/release.json"] = "/pack/release.json";
                window.Open();
                window.Get<TextBox>("manifest").Text = server.Address + "moved/release.json";
                // The status counts one required file; the optional mod appears in the list
                // instead.
                Assert.Equal("Сборка " + published.Version + "  ·  Обязательных файлов 1", window.Click("Загрузить список"));
                Assert.Equal(new object[] { "Embeddium" }, window.Get<CheckedListBox>("choices").Items.Cast<object>());
                // The typed address is saved, not the one the redirect led to.
                Assert.Equal(server.Address + "moved/release.json", Files.Read<Preferences>(Path.Combine(window.AppFolder, "settings.json")).Manifest);
                string game = Path.Combine(window.Root, "game");
                // Syncs the loaded release directly through the private field; with an empty
                // option map the Embeddium jar is still expected, as EnableByDefault allows it.
                window.Get<Release>("release").Sync(game, new Dictionary<string, bool>(), _ => { });
                Assert.Equal("required.jar", File.ReadAllText(Path.Combine(game, "mods", "required.jar")));
                // The content is the file name Capture wrote, so this jar arrived from the mirror
                // Url.
                Assert.Equal("embeddium-1.jar", File.ReadAllText(Path.Combine(game, "mods", "embeddium-1.jar")));
            });
        }

        [Fact]
        public void UnsafeOrDamagedDownloadsAreRefused() {
            // No window here, so the test makes its own root; it is deleted in finally, inside the
            // using block, before the server is disposed.
            string root = Path.Combine(Path.GetTempPath(), "maincrampf-tests-" + Guid.NewGuid().ToString("N"));
            using (var server = new HttpsServer(Path.Combine(root, "site"))) {
                try {
                    Pack pack = LauncherWindow.Capture(Path.Combine(root, "client"), Path.Combine(server.Folder, "pack"), "required.jar");
                    string list = server.Address + "pack/release.json", local = Path.Combine(root, "local");
                    // A plain-http list address is refused by Load itself.
                    Assert.Throws<InvalidDataException>(() => Release.Load(list.Replace("https:", "http:"), local));
                    server.Redirects["insecure/release.json"] = list.Replace("https:", "http:");
                    Assert.Equal("Скачивание перенаправлено на адрес без HTTPS.", Assert.Throws<IOException>(() => Release.Load(server.Address + "insecure/release.json", local)).Message);
                    // 2 * 1024 * 1024 + 1 = 2097153 bytes, one byte over 2 MiB.
                    File.WriteAllText(Path.Combine(server.Folder, "large.json"), new string(' ', 2 * 1024 * 1024 + 1));
                    Assert.Equal("Файл превышает допустимый размер.", Assert.Throws<IOException>(() => Release.Load(server.Address + "large.json", local)).Message);
                    // Replaces the object under its hash name, so the downloaded bytes no longer
                    // match the hash in the list.
                    File.WriteAllText(Path.Combine(server.Folder, "pack", "objects", pack.Mods[0].Sha256 + ".jar"), "damaged");
                    string game = Path.Combine(root, "game");
                    Assert.StartsWith("Контрольная сумма не совпала", Assert.Throws<InvalidDataException>(() => Release.Load(list, local).Sync(game, new Dictionary<string, bool>(), _ => { })).Message);
                    // No jar is left in mods after the checksum failure.
                    Assert.Empty(Directory.GetFiles(Path.Combine(game, "mods"), "*.jar"));
                    // A mod Url without HTTPS is refused in a downloaded list, though a local one may hold it.
                    pack.Mods[0].Url = list.Replace("https:", "http:");
                    // The same pack is first published over HTTPS and then written to the local
                    // folder, where the http Url is accepted.
                    Files.Write(Path.Combine(server.Folder, "pack", "release.json"), pack);
                    Assert.Equal("В списке сборки есть некорректная запись.", Assert.Throws<InvalidDataException>(() => Release.Load(list, local)).Message);
                    Files.Write(Path.Combine(local, "release.json"), pack);
                    Release.Load("", local);
                } finally { Directory.Delete(root, true); }
            }
        }
    }
}
