using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maincrampf.Tests {
    /// <summary>
    /// Opens the launcher window as the program does, with Mono's app folder (XDG_DATA_HOME) and
    /// ApplicationData (XDG_CONFIG_HOME) inside a new temporary folder, and clicks its buttons,
    /// closing the warning boxes and keeping their text.
    /// </summary>
    internal sealed class LauncherWindow : IDisposable {
        public readonly string Root, AppFolder, Config;
        public Launcher Form;
        public HttpsServer Server;
        public readonly List<string> Warnings = new List<string>();
        bool open = true;
        readonly Thread watcher;

        public LauncherWindow() {
            Root = Path.Combine(Path.GetTempPath(), "maincrampf-tests-" + Guid.NewGuid().ToString("N"));
            AppFolder = Path.Combine(Root, "data", "Maincrampf");
            Config = Path.Combine(Root, "config");
            Directory.CreateDirectory(AppFolder);
            Directory.CreateDirectory(Config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            // The templates that ship beside the exe, as the install puts them in the app folder.
            string templates = Path.Combine(AppFolder, "TLauncherProfile");
            Directory.CreateDirectory(templates);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TLauncherProfile"))) File.Copy(file, Path.Combine(templates, Path.GetFileName(file)));
            watcher = new Thread(CloseWarnings) { IsBackground = true };
            watcher.Start();
        }

        /// <summary>Captures a client folder holding these mods into release.</summary>
        public static Pack Capture(string client, string release, params string[] mods) {
            Directory.CreateDirectory(Path.Combine(client, "mods"));
            foreach (string mod in mods) File.WriteAllText(Path.Combine(client, "mods", mod), mod);
            return Release.Capture(client, release);
        }

        /// <summary>Publishes a release of these mods over HTTPS and names its address in release-url.txt.</summary>
        public void Serve(params string[] mods) {
            Server = new HttpsServer(Path.Combine(Root, "site"));
            Capture(Path.Combine(Root, "client"), Path.Combine(Server.Folder, "pack"), mods);
            File.WriteAllText(Path.Combine(AppFolder, "release-url.txt"), Server.Address + "pack/release.json");
        }

        public static string Stub(string name) { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", name)); }

        /// <summary>
        /// Mono's Windows Forms synchronization context posts to the thread that first made it, so
        /// every window of the test run lives on this one thread, as under Application.Run.
        /// </summary>
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static LauncherWindow() {
            var thread = new Thread(delegate() {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action item in work.GetConsumingEnumerable()) item();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action<LauncherWindow> body) {
            Exception failure = null;
            using (var finished = new ManualResetEventSlim()) {
                work.Add(delegate {
                    try { using (var window = new LauncherWindow()) body(window); } catch (Exception error) { failure = error; } finally { finished.Set(); }
                });
                finished.Wait();
            }
            if (failure != null) throw new Xunit.Sdk.XunitException(failure.ToString());
        }

        public void Open() {
            Form = new Launcher();
            bool shown = false;
            Form.Shown += delegate { shown = true; };
            Form.Show();
            Wait(() => shown && !Bar.Visible);
        }

        public T Get<T>(string field) { return (T)typeof(Launcher).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
        ProgressBar Bar { get { return Get<ProgressBar>("bar"); } }
        public string Status { get { return Get<Label>("status").Text; } }

        /// <summary>Clicks the button with this text and waits until its job ends; returns the status line.</summary>
        public string Click(string text) {
            Form.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
            Wait(() => !Bar.Visible);
            return Status;
        }

        void Wait(Func<bool> done) {
            var clock = Stopwatch.StartNew();
            while (!done()) {
                if (clock.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException("The window did not finish its job: " + Status);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// A warning box runs its own modal loop, even inside a click, so this thread has each one
        /// closed from within that loop and keeps its text.
        /// </summary>
        void CloseWarnings() {
            while (Volatile.Read(ref open)) {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form != Form).ToArray()) box.BeginInvoke(new Action(delegate {
                    if (box.IsDisposed || !box.Visible) return;
                    Warnings.Add(string.Join(" ", box.Controls.Cast<Control>().Select(control => control.Text)));
                    if (box.AcceptButton != null) box.AcceptButton.PerformClick(); else box.Close();
                }));
                Thread.Sleep(100);
            }
        }

        public void Dispose() {
            Volatile.Write(ref open, false);
            watcher.Join();
            if (Form != null) Form.Dispose();
            if (Server != null) Server.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.Delete(Root, true);
        }
    }
}
