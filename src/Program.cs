/*
 * Chooses launcher performance defaults from installed memory and logical processor count, then
 * writes them to a new game options file and a launcher metadata file. Program's entry point first
 * handles the --self-test and --shortcut switches, each exiting with 0 or 1. Otherwise it opens
 * the launcher window under a per-session mutex so only one copy runs. Shortcut creation goes
 * through the Windows Script Host shell object.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Maincrampf {
internal sealed class PerformanceDefaults {
    public readonly int MemoryMiB;
    public readonly int RenderDistance;
    readonly bool reducedGraphics;
    struct MemoryStatus {
        public uint Length, Load;
        public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile,
            TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }
    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    /// <summary>
    /// Total physical bytes divided by 1048576 gives MiB. If the call fails the value is 0, which
    /// gives reduced graphics, 4096 MiB and render distance 8.
    /// </summary>
    public static PerformanceDefaults Detect() {
        // The API requires Length to be set to the struct size before the call.
        MemoryStatus status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
        ulong memoryMiB = GlobalMemoryStatusEx(ref status) ? status.TotalPhysical / 1048576UL : 0UL;
        return new PerformanceDefaults(memoryMiB, Environment.ProcessorCount);
    }
    /// <summary>
    /// For example, 16384 MiB with 12 processors gives full graphics, 6144 MiB and distance 12,
    /// while 12288 MiB with 8 processors gives full graphics, 4096 MiB and distance 10.
    /// </summary>
    internal PerformanceDefaults(ulong memoryMiB, int logicalProcessors) {
        reducedGraphics = memoryMiB < 10240UL || logicalProcessors < 8;
        MemoryMiB = memoryMiB >= 15360UL ? 6144 : 4096;
        RenderDistance = reducedGraphics ? 8 : MemoryMiB == 6144 && logicalProcessors >= 12 ? 12 : 10;
    }
    /// <summary>
    /// Every option except Distant Horizons, compared ignoring case, is on by default.
    /// </summary>
    public static bool EnableByDefault(string option) { return !string.Equals(option, "Distant Horizons", StringComparison.OrdinalIgnoreCase); }
    public void WriteGameOptions(string newGameFolder) {
        // CreateNew throws if options.txt already exists, so an existing options file is never
        // overwritten.
        using (StreamWriter w = new StreamWriter(new FileStream(Path.Combine(newGameFolder, "options.txt"), FileMode.CreateNew))) {
            w.WriteLine("version:3465");
            w.WriteLine("renderDistance:" + RenderDistance);
            w.WriteLine("graphicsMode:" + (reducedGraphics ? "0" : "1"));
            w.WriteLine("particles:" + (reducedGraphics ? "1" : "0"));
            w.WriteLine("entityDistanceScaling:" + (reducedGraphics ? "0.75" : "1.0"));
        }
    }
    public void WriteTLauncherMetadata(string template, string destination) {
        var document = Files.Read<System.Collections.Generic.Dictionary<string, object>>(template);
        // Throws if the template has no modpack entry or that entry is not a dictionary.
        var modpack = (System.Collections.Generic.Dictionary<string, object>)document["modpack"];
        modpack["memory"] = MemoryMiB;
        File.WriteAllText(destination, Files.Json(document));
    }
}
internal static class Program {
    [STAThread] static int Main(string[] args) {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        System.Net.ServicePointManager.DefaultConnectionLimit = 6;
        if (args.Length == 1 && args[0] == "--self-test") {
            try { SelfTest.Run(); return 0; }
            catch (Exception error) { File.WriteAllText("self-test-error.txt", error.ToString()); return 1; }
        }
        if (args.Length == 1 && args[0] == "--shortcut") {
            try { CreateShortcut(); return 0; }
            catch (Exception error) { MessageBox.Show(error.Message, "Maincrampf"); return 1; }
        }
        bool created;
        // The Local prefix scopes the mutex to the current session. A second launch finds it
        // already exists and exits quietly with 0.
        using (var singleLaunch = new System.Threading.Mutex(true, @"Local\MaincrampfLauncher", out created)) {
            if (!created) return 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Application.Run(new Launcher()); }
            catch (Exception error) { MessageBox.Show(error.Message, "Maincrampf", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        }
        return 0;
    }
    static void CreateShortcut() {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        dynamic link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Maincrampf.lnk"));
        string executable = Assembly.GetExecutingAssembly().Location;
        link.TargetPath = executable;
        link.WorkingDirectory = Path.GetDirectoryName(executable);
        link.Description = "Запустить Maincrampf";
        link.Save();
        Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
    }
}
}
