/*
 * Runs a fixed-size Windows Forms window that keeps one managed game profile in step with a
 * release mod list and then starts the game. In published mode, PackDefaults.Read returns a
 * non-empty manifest address and the user picks TLauncher or Prism. In local mode the user picks
 * Prism paths and a manifest address, or captures a release from an existing client. Every button
 * runs through Execute, which disables the controls and catches failures. Play then prepares the
 * profile folder, reloads the release, syncs the chosen mods and starts either Prism or a
 * PowerShell bridge script. Settings are written to settings.json after each change, so choices
 * survive restarts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Maincrampf {
    /// <summary>
    /// Settings, the loaded release and the last launched process are kept in fields and reused
    /// between button clicks. All long work runs inside Execute, which runs one job at a time.
    /// </summary>
    internal sealed class Launcher : Form {
        private const string Server = "mc.server.example:20027";
        private const string Instance = "maincrampf-managed";
        private const string Forge = "47.4.28";
        private const string TLauncherInstance = "Maincrampf - Forge 47.4.28";
        private static readonly Color Ink = Color.FromArgb(228, 235, 244);
        private static readonly Color Slate = Color.FromArgb(27, 36, 48);
        private static readonly Color Accent = Color.FromArgb(127, 229, 160);
        private readonly string appFolder;
        private readonly string defaultRoot;
        private readonly Label status = new Label();
        /// <summary>
        /// In published mode these text boxes are never added to the form, but Remember and Play
        /// still read them. manifest then holds the published address and exe and root hold what
        /// was saved or detected.
        /// </summary>
        private readonly TextBox exe = new TextBox(), root = new TextBox(), manifest = new TextBox();
        private readonly CheckedListBox choices = new CheckedListBox();
        private readonly ComboBox backend = new ComboBox();
        private readonly ProgressBar bar = new ProgressBar();
        /// <summary>
        /// Every interactive control is added here when it is created, so Execute can disable and
        /// re-enable them all together.
        /// </summary>
        private readonly List<Control> actions = new List<Control>();
        /// <summary>
        /// Detected once per window and reused for the memory limit, game options and TLauncher
        /// metadata written into new profiles.
        /// </summary>
        private readonly PerformanceDefaults performance = PerformanceDefaults.Detect();
        private string settingsFile { get { return Path.Combine(appFolder, "settings.json"); } }
        private string localRelease { get { return Path.Combine(appFolder, "release"); } }
        /// <summary>
        /// A non-empty value switches the whole window to published mode. This covers the layout,
        /// the backend choice, the automatic Prism install and whether TLauncher can be used.
        /// </summary>
        private readonly string publishedManifest;
        private Preferences settings;
        private Release release;
        /// <summary>
        /// Set while ShowOptions fills the list, so the ItemCheck handler does not save each item
        /// as it is added.
        /// </summary>
        private bool showingOptions;
        /// <summary>
        /// The last process started by Play. Play refuses a new run while it is alive and disposes
        /// it before replacing it.
        /// </summary>
        private Process gameLaunch;

        public Launcher() {
            appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Maincrampf");
            defaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrismLauncher");
            Text = "Maincrampf";
            publishedManifest = PackDefaults.Read(appFolder);
            bool published = publishedManifest.Length > 0;
            ClientSize = new Size(618, published ? 482 : 590);
            MinimumSize = MaximumSize = Size;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(18, 24, 34);
            ForeColor = Ink;
            Font = new Font("Segoe UI", 10F);
            // Files.Read returning null is treated as a broken settings file, and construction
            // stops with an exception instead of silently resetting preferences.
            settings = File.Exists(settingsFile) ? Files.Read<Preferences>(settingsFile) : new Preferences();
            if (settings == null) throw new InvalidDataException("Не удалось прочитать настройки лаунчера.");
            if (settings.Options == null) settings.Options = new Dictionary<string, bool>();
            // A saved executable path is used only while the file still exists; otherwise the
            // usual install folders are searched.
            exe.Text = File.Exists(settings.PrismExe) ? settings.PrismExe : FindPrism();
            // The saved data folder is kept only if the executable was not replaced by detection
            // and the folder still exists. Otherwise it is derived from the executable.
            root.Text = exe.Text == settings.PrismExe && Directory.Exists(settings.PrismRoot) ? settings.PrismRoot : DetectRoot(exe.Text);
            manifest.Text = published ? publishedManifest : settings.Manifest;

            LabelAt("Maincrampf", 22, 20, 570, 44, new Font("Segoe UI", 24F, FontStyle.Bold));
            LabelAt("Minecraft 1.20.1  •  Forge 47.4.28  •  mc.server.example:20027", 24, 68, 574, 26, Font);
            if (!published) {
                Field("Prism Launcher", exe, 104, BrowseExe);
                Field("Папка данных Prism", root, 168, BrowseRoot);
                LabelAt("HTTPS-адрес сборки  ·  пусто для локального профиля", 24, 231, 570, 22, Font);
                Input(manifest, 24, 255, 570);
                ButtonAt("Загрузить список", 24, 290, 174, 34, async delegate { await RefreshRelease(); });
                ButtonAt("Импорт из клиента", 206, 290, 188, 34, async delegate { await ImportRelease(); });
            } else {
                LabelAt("Запуск через", 24, 108, 125, 26, Font);
                backend.SetBounds(149, 105, 260, 30);
                backend.DropDownStyle = ComboBoxStyle.DropDownList;
                backend.Items.AddRange(new object[] { "TLauncher", "Prism Launcher (Microsoft)" });
                // Any saved value other than "Prism", including a missing one, selects TLauncher
                // at index 0.
                backend.SelectedIndex = settings.Launcher == "Prism" ? 1 : 0;
                backend.SelectedIndexChanged += delegate {
                    settings.Launcher = backend.SelectedIndex == 0 ? "TLauncher" : "Prism";
                    Files.Write(settingsFile, settings);
                };
                Controls.Add(backend);
                actions.Add(backend);
            }

            // Published mode drops the path fields, so the option list moves up and gets taller.
            // The result is actionTop = 155+29+179 = 363 published and 339+29+101 = 469 local, and
            // the buttons sit at actionTop+69.
            int optionsTop = published ? 155 : 339;
            int optionsHeight = published ? 179 : 101;
            LabelAt("Опциональные моды", 24, optionsTop, 570, 24, new Font(Font, FontStyle.Bold));
            choices.SetBounds(24, optionsTop + 29, 570, optionsHeight);
            choices.BackColor = Slate;
            choices.ForeColor = Ink;
            choices.BorderStyle = BorderStyle.None;
            choices.CheckOnClick = true;
            // ItemCheck fires before the checked state changes, so args.NewValue is saved instead
            // of reading the item's current state.
            choices.ItemCheck += delegate(object sender, ItemCheckEventArgs args) {
                if (showingOptions) return;
                settings.Options[(string)choices.Items[args.Index]] = args.NewValue == CheckState.Checked;
                Files.Write(settingsFile, settings);
            };
            Controls.Add(choices);
            actions.Add(choices);

            int actionTop = optionsTop + 29 + optionsHeight;
            bar.SetBounds(24, actionTop + 11, 570, 6);
            bar.Style = ProgressBarStyle.Marquee;
            bar.Visible = false;
            Controls.Add(bar);
            status.SetBounds(24, actionTop + 24, 570, 42);
            status.AutoEllipsis = true;
            Controls.Add(status);
            ButtonAt("Проверить файлы", 24, actionTop + 69, 170, 34, async delegate { await Play(false); });
            ButtonAt("Открыть папку", 201, actionTop + 69, 150, 34, delegate { Directory.CreateDirectory(appFolder); Process.Start("explorer.exe", Quote(appFolder)); });
            Button play = ButtonAt("Играть", 432, actionTop + 63, 162, 45, async delegate { await Play(true); });
            play.BackColor = Accent;
            play.ForeColor = Color.FromArgb(8, 29, 18);
            play.Font = new Font(Font, FontStyle.Bold);
            AcceptButton = play;
            ShowStatus(published ? "Загружаю список сборки…" : "Импортируй профиль, с которым уже заходили на сервер.");
            // Loads automatically only when there is an address or a previously captured local
            // release.json; otherwise the user has to import first.
            Shown += async delegate { if (manifest.Text.Length > 0 || File.Exists(Path.Combine(localRelease, "release.json"))) await RefreshRelease(); };
            // The progress bar is visible only while Execute runs, so closing the window is
            // refused until the current job finishes.
            FormClosing += delegate(object sender, FormClosingEventArgs args) { if (bar.Visible) args.Cancel = true; };
        }

        /// <summary>
        /// Checks the per-user install, both Program Files folders and a copy under the app folder,
        /// in that order. It returns the first that exists or an empty string, which later fails
        /// File.Exists checks.
        /// </summary>
        private string FindPrism() {
            string[] candidates = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PrismLauncher", "prismlauncher.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PrismLauncher", "prismlauncher.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "PrismLauncher", "prismlauncher.exe"),
                Path.Combine(appFolder, "Prism", "prismlauncher.exe")
            };
            return candidates.FirstOrDefault(File.Exists) ?? "";
        }

        /// <summary>
        /// A portable install keeps its data beside the executable. A portable.txt file or an
        /// instances folder next to it makes that folder the root; otherwise the per-user default
        /// is used.
        /// </summary>
        private string DetectRoot(string executable) {
            if (File.Exists(executable)) {
                string folder = Path.GetDirectoryName(executable);
                if (File.Exists(Path.Combine(folder, "portable.txt")) || Directory.Exists(Path.Combine(folder, "instances"))) return folder;
            }
            return defaultRoot;
        }

        private void LabelAt(string label, int x, int y, int width, int height, Font font) {
            Label value = new Label { Text = label, Font = font };
            value.SetBounds(x, y, width, height);
            Controls.Add(value);
        }

        private void Input(TextBox field, int x, int y, int width) {
            field.SetBounds(x, y, width, 26);
            field.BackColor = Slate;
            field.ForeColor = Ink;
            field.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(field);
            actions.Add(field);
        }

        private void Field(string label, TextBox field, int y, EventHandler browse) {
            LabelAt(label, 24, y, 570, 23, Font);
            Input(field, 24, y + 24, 475);
            ButtonAt("Выбрать", 506, y + 22, 88, 29, browse);
        }

        private Button ButtonAt(string label, int x, int y, int width, int height, EventHandler click) {
            Button value = new Button { Text = label, FlatStyle = FlatStyle.Flat, BackColor = Slate, ForeColor = Ink };
            value.FlatAppearance.BorderSize = 0;
            value.SetBounds(x, y, width, height);
            value.Click += click;
            Controls.Add(value);
            actions.Add(value);
            return value;
        }

        private void BrowseExe(object sender, EventArgs args) {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Prism Launcher|prismlauncher.exe", CheckFileExists = true }) {
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    exe.Text = dialog.FileName;
                    // The data folder is re-derived only if the user has not already chosen a
                    // custom one.
                    if (string.IsNullOrWhiteSpace(root.Text) || root.Text == defaultRoot) root.Text = DetectRoot(exe.Text);
                }
            }
        }

        private void BrowseRoot(object sender, EventArgs args) {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Выбери папку данных Prism, в которой лежит instances." }) {
                if (dialog.ShowDialog(this) == DialogResult.OK) root.Text = dialog.SelectedPath;
            }
        }

        private void ShowStatus(string message) {
            status.Text = message;
        }

        /// <summary>
        /// Safe to call from worker threads, such as the Sync callback, because it posts to the UI
        /// thread. It does nothing once the window is disposed or before its handle exists.
        /// </summary>
        private void Report(string message) {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action<string>(ShowStatus), message);
        }

        /// <summary>
        /// Copies the on-screen state into settings and saves it. Paths lose surrounding spaces and
        /// quotes so pasted quoted paths still pass File.Exists.
        /// </summary>
        private void Remember() {
            for (int i = 0; i < choices.Items.Count; i++) {
                settings.Options[(string)choices.Items[i]] = choices.GetItemChecked(i);
            }
            settings.PrismExe = exe.Text.Trim().Trim('"');
            settings.PrismRoot = root.Text.Trim().Trim('"');
            settings.Manifest = manifest.Text.Trim();
            Files.Write(settingsFile, settings);
        }

        private async Task RefreshRelease() {
            await Execute(async delegate {
                Remember();
                // Copied into a local before Task.Run so the worker never reads settings while the
                // UI thread may change it.
                string address = settings.Manifest;
                ShowStatus("Загружаю список сборки…");
                release = await Task.Run(delegate { return Release.Load(address, localRelease); });
                ShowOptions();
            });
        }

        private async Task ImportRelease() {
            string source;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Выбери папку рабочего Minecraft-клиента, внутри которой есть mods.", SelectedPath = Directory.Exists(Path.Combine(root.Text, "instances")) ? Path.Combine(root.Text, "instances") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft") }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                source = dialog.SelectedPath;
                // Accepts either a game folder or an instance folder that holds its game files in
                // .minecraft.
                if (!Directory.Exists(Path.Combine(source, "mods")) && Directory.Exists(Path.Combine(source, ".minecraft", "mods"))) source = Path.Combine(source, ".minecraft");
            }
            // A folder with the state file in mods is a profile this launcher manages, which may
            // have optional mods turned off. Capturing it would lose them, so it is refused.
            if (Directory.Exists(Path.Combine(source, "mods")) && File.Exists(Path.Combine(source, "mods", ".maincrampf-state.json"))) { MessageBox.Show(this, "Для импорта выбери исходный клиент. Профиль Maincrampf может содержать отключённые дополнения."); return; }
            await Execute(async delegate {
                ShowStatus("Сохраняю версии модов из выбранного клиента…");
                await Task.Run(delegate { Release.Capture(source, localRelease); });
                // Clearing the address before Remember saves the window in local mode, so the
                // following Load with an empty address reads the just-captured release.
                manifest.Clear();
                Remember();
                release = await Task.Run(delegate { return Release.Load("", localRelease); });
                ShowOptions();
            });
        }

        private void ShowOptions() {
            showingOptions = true;
            try {
                choices.Items.Clear();
                // Sorted by name so the list order is stable. Each box shows the saved choice or
                // the performance default.
                foreach (string option in release.OptionGroups.OrderBy(delegate(string name) { return name; })) choices.Items.Add(option, OptionEnabled(option));
            } finally { showingOptions = false; }
            ShowStatus("Сборка " + release.Contents.Version + "  ·  Обязательных файлов " + release.Contents.Mods.Count(delegate(Mod mod) { return mod.Required; }));
        }

        private bool OptionEnabled(string option) {
            bool value;
            // A saved choice always wins. Only options never seen before fall back to
            // PerformanceDefaults.EnableByDefault.
            return settings.Options.TryGetValue(option, out value) ? value : PerformanceDefaults.EnableByDefault(option);
        }

        /// <summary>
        /// Runs one UI job at a time. A second call while the bar is visible returns at once
        /// without running. Any exception from the job ends up here as a status line and warning
        /// box, so callers never see it.
        /// </summary>
        private async Task Execute(Func<Task> action) {
            if (bar.Visible) return;
            foreach (Control control in actions) control.Enabled = false;
            bar.Visible = true;
            try {
                await action();
            } catch (Exception failure) {
                ShowStatus(failure.Message);
                MessageBox.Show(this, failure.Message, "Maincrampf", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                bar.Visible = false;
                foreach (Control control in actions) control.Enabled = true;
            }
        }

        private void ValidatePrism() {
            // Only an absolute path to an existing file named prismlauncher.exe is accepted. This
            // keeps Play from starting some other program with the launch arguments.
            if (!Path.IsPathRooted(settings.PrismExe) || !File.Exists(settings.PrismExe) || !Path.GetFileName(settings.PrismExe).Equals("prismlauncher.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("Укажи установленный prismlauncher.exe.");
            if (!Path.IsPathRooted(settings.PrismRoot)) throw new IOException("Укажи существующую папку данных Prism.");
            // The data folder may not exist yet on a fresh install, so it is created, not
            // required.
            Directory.CreateDirectory(settings.PrismRoot);
        }

        private string TLauncherRoot() {
            string userData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string properties = Path.Combine(userData, ".tlauncher", "tlauncher-2.0.properties");
            foreach (string line in ReadTLauncherProperties(properties).Split('\n')) {
                // Reads the game directory key in Java properties form, where either '=' or ':'
                // may separate key and value.
                Match match = Regex.Match(line, @"^\s*minecraft\.gamedir\s*[=:]\s*(.+?)\s*$");
                if (!match.Success) continue;
                string stored = Regex.Replace(match.Groups[1].Value, @"\\(u[0-9a-fA-F]{4}|.)", delegate(Match value) {
                    string escaped = value.Groups[1].Value;
                    return escaped.Length == 5 ? ((char)Convert.ToInt32(escaped.Substring(1), 16)).ToString() : escaped;
                });
                // The first rooted value wins. Relative or unparsable values are skipped, and the
                // default .minecraft folder is used when none fit.
                if (Path.IsPathRooted(stored)) return Path.GetFullPath(stored);
            }
            return Path.Combine(userData, ".minecraft");
        }

        /// <summary>
        /// The file may be open in another process, so it is opened with shared read, write and
        /// delete access. A missing file or folder gives an empty string, which makes TLauncherRoot
        /// use its default.
        /// </summary>
        private static string ReadTLauncherProperties(string path) {
            for (int attempt = 0; ; attempt++) {
                try {
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
                } catch (FileNotFoundException) { return ""; } catch (DirectoryNotFoundException) { return ""; } catch (IOException failure) {
                    int code = failure.HResult & 0xFFFF;
                    // Only the low-word codes 32 and 33 are retried. Attempts 0 to 3 sleep 150,
                    // 300, 450 and 600 ms, and a fifth failure is rethrown.
                    if ((code != 32 && code != 33) || attempt == 4) throw;
                    Thread.Sleep(150 * (attempt + 1));
                }
            }
        }

        private bool HasTLauncherRuntime() {
            string starter = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".tlauncher", "starter");
            // Counts as installed only when both the starter configuration and at least one
            // matching jar exist.
            return File.Exists(Path.Combine(starter, "starter.json")) && Directory.GetFiles(starter, "original-TLauncher-*.jar").Length > 0;
        }

        private string EnsureTLauncherInstance(string gameRoot) {
            string versions = Path.Combine(gameRoot, "versions");
            string target = Path.Combine(versions, TLauncherInstance);
            // The folder is handed to Files.PlainDirectory before it is used or created.
            Files.PlainDirectory(target);
            string profileJson = TLauncherInstance + ".json";
            if (Directory.Exists(target)) {
                string marker = Path.Combine(target, ".maincrampf-instance");
                // An existing folder is reused only if its marker holds exactly this profile name
                // and both JSON files are present. Anything else is left untouched and reported.
                if (!File.Exists(marker) || File.ReadAllText(marker) != TLauncherInstance || !File.Exists(Path.Combine(target, profileJson)) || !File.Exists(Path.Combine(target, "TLauncherAdditional.json"))) throw new IOException("В TLauncher уже есть чужой или неполный профиль «" + TLauncherInstance + "».");
                return target;
            }
            Directory.CreateDirectory(versions);
            // The profile is built in a uniquely named temporary folder and then moved into place
            // in one step, so a failure part-way never leaves a half-built profile under the real
            // name.
            string fresh = Path.Combine(versions, ".maincrampf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(fresh);
            try {
                string profiles = Path.Combine(appFolder, "TLauncherProfile");
                File.Copy(Path.Combine(profiles, profileJson), Path.Combine(fresh, profileJson));
                performance.WriteTLauncherMetadata(Path.Combine(profiles, "TLauncherAdditional.json"), Path.Combine(fresh, "TLauncherAdditional.json"));
                performance.WriteGameOptions(fresh);
                File.WriteAllText(Path.Combine(fresh, ".maincrampf-instance"), TLauncherInstance);
                Directory.Move(fresh, target);
            } finally { if (Directory.Exists(fresh)) Directory.Delete(fresh, true); }
            return target;
        }

        private ProcessStartInfo Script(string name, string arguments) {
            string path = Path.Combine(appFolder, name);
            // Scripts ship in the app folder. A missing script gives a readable error instead of a
            // PowerShell failure.
            if (!File.Exists(path)) throw new IOException("В установке Maincrampf отсутствует " + name + ". Переустанови лаунчер.");
            // PowerShell is taken from the system directory, not found through PATH, and its
            // module path is limited to the system modules folder.
            string powershellFolder = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0");
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(powershellFolder, "powershell.exe"), "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(path) + " " + arguments) { WorkingDirectory = appFolder, UseShellExecute = false, CreateNoWindow = true };
            info.EnvironmentVariables["PSModulePath"] = Path.Combine(powershellFolder, "Modules");
            return info;
        }

        private static void RunScript(ProcessStartInfo info) {
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
            using (Process process = Process.Start(info)) {
                // Both streams are drained at the same time before waiting for exit. Otherwise a
                // script that fills one pipe could block forever while this thread waits.
                Task<string> output = process.StandardOutput.ReadToEndAsync(), failure = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                Task.WaitAll(output, failure);
                // A non-zero exit becomes an IOException carrying stderr, or stdout when stderr is
                // blank, so the script's own message reaches the warning box.
                if (process.ExitCode != 0) throw new IOException(string.IsNullOrWhiteSpace(failure.Result) ? output.Result.Trim() : failure.Result.Trim());
            }
        }

        private string EnsureInstance() {
            string instances = "instances", config = Path.Combine(settings.PrismRoot, "prismlauncher.cfg");
            if (File.Exists(config)) {
                foreach (string line in File.ReadLines(config)) {
                    // "InstanceDir=" is 12 characters, so the length check skips empty values, and
                    // the last matching line wins. An absolute value makes Path.Combine below
                    // ignore the data folder.
                    if (line.StartsWith("InstanceDir=", StringComparison.OrdinalIgnoreCase) && line.Length > 12) instances = line.Substring(12).Trim('"');
                }
            }
            string target = Path.Combine(settings.PrismRoot, instances, Instance);
            Files.PlainDirectory(target);
            string marker = Path.Combine(target, ".maincrampf-instance");
            if (Directory.Exists(target)) {
                // Unlike the TLauncher check, only the marker's presence is checked here, together
                // with the two files the profile needs.
                if (!File.Exists(marker) || !File.Exists(Path.Combine(target, "mmc-pack.json")) || !File.Exists(Path.Combine(target, "instance.cfg"))) throw new IOException("Уже есть чужой или неполный профиль с именем " + Instance + ".");
            } else {
                string parent = Path.GetDirectoryName(target);
                Directory.CreateDirectory(parent);
                string fresh = Path.Combine(parent, ".maincrampf-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(fresh);
                try {
                    File.WriteAllText(Path.Combine(fresh, ".maincrampf-instance"), Instance);
                    // The maximum heap comes from the detected performance defaults, while the
                    // minimum is fixed at 1024 MiB.
                    File.WriteAllText(Path.Combine(fresh, "instance.cfg"), "[General]\r\nInstanceType=OneSix\r\nname=Maincrampf\r\niconKey=default\r\nOverrideConsole=true\r\nShowConsole=false\r\nAutoCloseConsole=true\r\nOverrideMemory=true\r\nMinMemAlloc=1024\r\nMaxMemAlloc=" + performance.MemoryMiB + "\r\nAutomaticJava=true\r\n");
                    // Pins the game, Forge and graphics library components to the versions the
                    // release is built for, so the launcher does not pick its own.
                    Files.Write(Path.Combine(fresh, "mmc-pack.json"), new {
                        formatVersion = 1,
                        components = new object[] {
                    new { uid = "org.lwjgl3", version = "3.3.1", cachedName = "LWJGL 3", cachedVersion = "3.3.1", dependencyOnly = true, cachedVolatile = true },
                    new { uid = "net.minecraft", version = "1.20.1", cachedName = "Minecraft", cachedVersion = "1.20.1", important = true, cachedRequires = new[] { new { uid = "org.lwjgl3", suggests = "3.3.1" } } },
                    new { uid = "net.minecraftforge", version = Forge, cachedName = "Forge", cachedVersion = Forge, cachedRequires = new[] { new Dictionary<string, string> { { "uid", "net.minecraft" }, { "equals", "1.20.1" } } } }
                        }
                    });
                    string minecraft = Path.Combine(fresh, "minecraft");
                    Directory.CreateDirectory(minecraft);
                    performance.WriteGameOptions(minecraft);
                    Directory.Move(fresh, target);
                } finally { if (Directory.Exists(fresh)) Directory.Delete(fresh, true); }
            }
            string dotMinecraft = Path.Combine(target, ".minecraft"), gameRoot = Path.Combine(target, "minecraft");
            // Uses .minecraft only when the profile already has it and has no minecraft folder;
            // new profiles always get minecraft.
            return Directory.Exists(dotMinecraft) && !Directory.Exists(gameRoot) ? dotMinecraft : gameRoot;
        }

        private async Task Play(bool launch) {
            await Execute(async delegate {
                Remember();
                // Blocks a second run while the previously started process is still alive.
                if (gameLaunch != null && !gameLaunch.HasExited) throw new IOException("Прежний запуск Maincrampf ещё не завершён.");
                // Checks every running Java process for either profile name in its command line,
                // because syncing mods under a running game is refused.
                if (Process.GetProcessesByName("javaw").Concat(Process.GetProcessesByName("java")).Any(IsMaincrampfGame)) throw new IOException("Закрой запущенный Maincrampf перед обновлением.");
                // TLauncher is possible only in published mode, since the backend box is never
                // shown otherwise.
                bool useTLauncher = publishedManifest.Length > 0 && backend.SelectedIndex == 0;
                string gameRoot = null;
                string game;
                bool firstRun = false;
                if (useTLauncher) {
                    gameRoot = await Task.Run(TLauncherRoot);
                    if (!HasTLauncherRuntime()) {
                        // "Check files" never installs anything; only the play button may run the
                        // setup script.
                        if (!launch) throw new IOException("Для проверки профиля сначала установи TLauncher кнопкой «Играть».");
                        ShowStatus("Устанавливаю TLauncher и необходимые компоненты Windows. Подтверди запрос, если он появится.");
                        string setupArguments = "-Mode Install -GameRoot " + Quote(gameRoot);
                        await Task.Run(delegate { RunScript(Script("TLauncherBridge.ps1", setupArguments)); });
                        // The game directory is read again because the setup may write the
                        // properties file that was missing before.
                        gameRoot = await Task.Run(TLauncherRoot);
                        firstRun = true;
                    }
                    game = EnsureTLauncherInstance(gameRoot);
                } else {
                    // Prism is installed automatically only in published mode. In local mode a
                    // missing executable fails in ValidatePrism.
                    if (!File.Exists(settings.PrismExe) && publishedManifest.Length > 0) {
                        ShowStatus("Скачиваю Prism Launcher…");
                        await Task.Run(delegate { RunScript(Script("Install-Prism.ps1", "")); });
                        exe.Text = FindPrism();
                        root.Text = DetectRoot(exe.Text);
                        Remember();
                    }
                    ValidatePrism();
                    game = EnsureInstance();
                }
                string address = settings.Manifest;
                ShowStatus("Проверяю версии модов…");
                release = await Task.Run(delegate { return Release.Load(address, localRelease); });
                bool hasNewOptions = release.OptionGroups.Any(delegate(string option) { return !settings.Options.ContainsKey(option); });
                // When the release brings an option the user has never answered, a play run stops
                // so the new boxes can be reviewed. A check run goes on using the defaults.
                if (hasNewOptions && launch) {
                    ShowOptions();
                    ShowStatus("Появились необязательные моды. Проверь галочки и снова нажми «Играть».");
                    return;
                }
                // Every option gets a value, either the saved choice or its default, so Sync
                // receives a full selection.
                Dictionary<string, bool> selection = release.OptionGroups.ToDictionary(delegate (string name) { return name; }, OptionEnabled);
                await Task.Run(delegate { release.Sync(game, selection, Report); });
                // Refreshes the list after syncing, so newly answered options appear with their
                // current state.
                ShowOptions();
                if (!launch) return;
                ProcessStartInfo start;
                if (useTLauncher) {
                    ShowStatus("Проверяю Forge 47.4.28…");
                    string arguments = " -GameRoot " + Quote(gameRoot);
                    // The prepare step runs to completion before the launch step is started, and
                    // its failure stops the launch.
                    await Task.Run(delegate { RunScript(Script("TLauncherBridge.ps1", "-Mode Prepare" + arguments)); });
                    // The launch step is started but not waited for, so gameLaunch tracks the
                    // PowerShell bridge, not the game itself.
                    start = Script("TLauncherBridge.ps1", "-Mode Launch" + arguments + (firstRun ? " -FirstRun" : ""));
                } else start = new ProcessStartInfo(settings.PrismExe, "--dir " + Quote(settings.PrismRoot) + " --launch " + Instance + " --server " + Server) { WorkingDirectory = Path.GetDirectoryName(settings.PrismExe), UseShellExecute = false };
                // The previous process has exited, as checked at the start of the run, so only its
                // handle is released here.
                if (gameLaunch != null) gameLaunch.Dispose();
                gameLaunch = Process.Start(start);
                ShowStatus(firstRun ? "Выбери ник в TLauncher и нажми кнопку запуска игры." : useTLauncher ? "Запускаю Minecraft через TLauncher…" : "Запускаю Minecraft. Для первого запуска может понадобиться вход в Microsoft.");
            });
        }

        /// <summary>
        /// Reads the process command line through WMI and looks for either profile name. A query
        /// failure counts as not this game, and the Process object passed in is always disposed.
        /// </summary>
        private static bool IsMaincrampfGame(Process process) {
            try {
                using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + process.Id)) using (ManagementObjectCollection found = search.Get()) foreach (ManagementObject item in found) using (item) {
                    string command = item["CommandLine"] as string;
                    if (command != null && (command.IndexOf(Instance, StringComparison.OrdinalIgnoreCase) >= 0 || command.IndexOf(TLauncherInstance, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
                }
            } catch (ManagementException) { } catch (InvalidOperationException) { } finally { process.Dispose(); }
            return false;
        }

        /// <summary>
        /// A trailing backslash is removed because, in Windows command-line parsing, a backslash
        /// just before the closing quote would escape the quote and merge the following arguments.
        /// </summary>
        private static string Quote(string path) {
            return "\"" + path.TrimEnd('\\') + "\"";
        }
    }
}
