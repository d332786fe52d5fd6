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
            watcher = new Thread(CloseWarnings) { IsBackground = true };
            watcher.Start();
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
                    box.Close();
                }));
                Thread.Sleep(100);
            }
        }

        public void Dispose() {
            Volatile.Write(ref open, false);
            watcher.Join();
            if (Form != null) Form.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.Delete(Root, true);
        }
    }
}
