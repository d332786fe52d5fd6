/*
 * Tests for the launcher window's controls and for how their choices reach settings.json. Each
 * test opens the form, changes a control and reads the saved files. Then it disposes the form and
 * opens it again to check that the state is restored.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Maincrampf.Tests {
    public class WindowTests {
        [Fact]
        public void ImportCapturesTheChosenClientAndShowsItsOptions() {
            LauncherWindow.Run(window => {
                // The folder dialog opens on ApplicationData/.minecraft, which the test accepts.
                string client = Path.Combine(window.Config, ".minecraft");
                Directory.CreateDirectory(Path.Combine(client, "mods"));
                File.WriteAllText(Path.Combine(client, "mods", "required.jar"), "required");
                File.WriteAllText(Path.Combine(client, "mods", "embeddium-1.jar"), "optional");
                window.Open();
                // The manifest URL is typed but never saved; the settings assertion below expects
                // an empty manifest.
                window.Get<TextBox>("manifest").Text = "https://example.invalid/release.json";
                Assert.StartsWith("Сборка ", window.Click("Импорт из клиента"));
                // Both jars in the chosen client's mods folder become entries in the captured
                // release.
                Assert.Equal(2, Files.Read<Pack>(Path.Combine(window.AppFolder, "release", "release.json")).Mods.Length);
                // Only the optional jar appears as a choice; required.jar gets no checkbox.
                Assert.Equal(new object[] { "Embeddium" }, window.Get<CheckedListBox>("choices").Items.Cast<object>());
                Assert.Equal("", Files.Read<Preferences>(Path.Combine(window.AppFolder, "settings.json")).Manifest);
            });
        }

        [Fact]
        public void OptionClicksAreSavedAtOnceAndRestoredWhileNewOptionsTakeTheirDefaults() {
            LauncherWindow.Run(window => {
                // Capture prepares a client and a release with one required and two optional mods
                // before the window opens.
                LauncherWindow.Capture(Path.Combine(window.Root, "client"), Path.Combine(window.AppFolder, "release"), "required.jar", "DistantHorizons-1.jar", "embeddium-1.jar");
                window.Open();
                CheckedListBox choices = window.Get<CheckedListBox>("choices");
                Assert.Equal(new object[] { "Distant Horizons", "Embeddium" }, choices.Items.Cast<object>());
                // With no saved preferences, Distant Horizons starts unchecked and Embeddium
                // checked.
                Assert.Equal(new[] { false, true }, new[] { choices.GetItemChecked(0), choices.GetItemChecked(1) });
                choices.SetItemChecked(0, true);
                // A single checkbox click writes settings.json at once, without closing the form.
                Assert.True(Files.Read<Preferences>(Path.Combine(window.AppFolder, "settings.json")).Options["Distant Horizons"]);
                window.Form.Dispose();
                window.Open();
                Assert.True(window.Get<CheckedListBox>("choices").GetItemChecked(0));
            });
        }

        [Fact]
        public void BackendChoiceIsSavedAndRestoredInPublishedMode() {
            LauncherWindow.Run(window => {
                window.Serve("required.jar");
                window.Open();
                // Once Serve has been called the exe box still exists but is not placed on the
                // form.
                Assert.False(window.Form.Controls.Contains(window.Get<TextBox>("exe")));
                ComboBox backend = window.Get<ComboBox>("backend");
                Assert.Equal("TLauncher", backend.SelectedItem);
                // Index 1 is "Prism", and the selection is saved as soon as it changes.
                backend.SelectedIndex = 1;
                Assert.Equal("Prism", Files.Read<Preferences>(Path.Combine(window.AppFolder, "settings.json")).Launcher);
                window.Form.Dispose();
                window.Open();
                Assert.Equal(1, window.Get<ComboBox>("backend").SelectedIndex);
            });
        }
    }
}
