/*
 * Keeps a game's mods folder in line with a validated pack list, either one captured from a local
 * mods folder or one downloaded over HTTPS. Capture hashes each JAR into a hash-named object store
 * and writes release.json. Load reads that list, or a remote one, into a Release whose constructor
 * rejects unsafe names and hashes. Sync builds a complete new folder in a staging directory, using
 * verified local copies or downloads, then swaps it with the live mods folder through a backup
 * folder that the next Sync can recover from. SelfTest runs these steps end to end in a temporary
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Maincrampf
{
    public sealed class Mod
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public string Option { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// An empty or whitespace Option marks a mod as always installed; any other value names the
        /// switchable group it belongs to.
        /// </summary>
        internal bool Required { get { return string.IsNullOrWhiteSpace(Option); } }
    }

    public sealed class Pack
    {
        public string Version { get; set; }
        public Mod[] Mods { get; set; }
    }

    public sealed class Preferences
    {
        public string Launcher { get; set; }
        public string PrismExe { get; set; }
        public string PrismRoot { get; set; }
        public string Manifest { get; set; }
        public Dictionary<string, bool> Options { get; set; }
    }

    internal static class Files
    {
        /// <summary>
        /// A new serializer is made per call; the 2 MiB JSON limit matches the download cap in
        /// Release.Load.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 }; }
        public static T Parse<T>(string json) { return Serializer().Deserialize<T>(json); }
        public static T Read<T>(string path) { return Parse<T>(File.ReadAllText(path)); }
        public static string Json(object data) { return Serializer().Serialize(data); }
        /// <summary>
        /// Writes to a uniquely named temp file beside the target and then replaces or moves it
        /// into place, so readers see either the old file or the complete new one. The finally
        /// block removes the temp file if any step fails.
        /// </summary>
        public static void Write(string path, object data)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, Json(data));
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Returns the SHA-256 as 64 lowercase hex characters, which is the form used for object
        /// file names.
        /// </summary>
        public static string Hash(string path)
        {
            using (FileStream input = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Throws if the folder is a junction or symbolic link, so later moves and recursive
        /// deletes cannot act on a target outside the game folder. A missing folder passes.
        /// </summary>
        public static void PlainDirectory(string path)
        {
            if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Папка является ссылкой: " + path);
        }
    }

    internal static class PackDefaults
    {
        /// <summary>
        /// Returns an empty string when release-url.txt is absent, which Load treats as using the
        /// local release.json. Files over 4096 bytes or without a safe HTTPS address are rejected
        /// rather than ignored.
        /// </summary>
        public static string Read(string appFolder)
        {
            string file = Path.Combine(appFolder, "release-url.txt");
            if (!File.Exists(file)) return "";
            if (new FileInfo(file).Length > 4096) throw new InvalidDataException("Файл release-url.txt слишком большой.");
            string address = File.ReadAllText(file).Trim();
            if (!Release.SafeUri(address)) throw new InvalidDataException("В release-url.txt нужен HTTPS-адрес списка сборки.");
            return address;
        }
    }

    internal sealed class Release
    {
        const string StateFile = ".maincrampf-state.json";
        const string BackupFolder = ".maincrampf-mods-backup";
        static readonly Regex HashPattern = new Regex("^[a-fA-F0-9]{64}$");
        /// <summary>
        /// Matches Windows device names such as CON or COM1, alone or followed by an extension,
        /// which cannot be used as file names.
        /// </summary>
        static readonly Regex ReservedName = new Regex("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\\.)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        readonly Uri endpoint;
        readonly string localObjects;
        public Pack Contents { get; private set; }
        /// <summary>
        /// Distinct group names of the optional mods, used by callers as keys of the options
        /// dictionary passed to Sync.
        /// </summary>
        public IEnumerable<string> OptionGroups { get { return Contents.Mods.Where(mod => !mod.Required).Select(mod => mod.Option).Distinct(); } }

        /// <summary>
        /// localObjects is set only for local packs and endpoint only for downloaded ones; Fetch
        /// uses whichever is present.
        /// </summary>
        Release(Pack pack, Uri endpoint, string localObjects)
        {
            if (pack == null || string.IsNullOrWhiteSpace(pack.Version) || pack.Version.Length > 80 || pack.Mods == null || pack.Mods.Length == 0 || pack.Mods.Length > 800)
                throw new InvalidDataException("Список сборки пуст или повреждён.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in pack.Mods)
            {
                // Each name must be a plain unique .jar file name with no path separators or
                // reserved device name, so joining it with the mods folder cannot leave that
                // folder. For example, "../escape.jar" fails the separator check. Per-mod URLs are
                // checked only for downloaded packs.
                if (mod == null || string.IsNullOrWhiteSpace(mod.Name) || mod.Name.Length > 220 || mod.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || mod.Name.IndexOfAny(new[] { '/', '\\', ':', '<', '>', '"', '|', '?', '*' }) >= 0 || ReservedName.IsMatch(mod.Name) || !mod.Name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || !names.Add(mod.Name) || !HashPattern.IsMatch(mod.Sha256 ?? "") || (mod.Option != null && mod.Option.Length > 100) || (!string.IsNullOrEmpty(mod.Url) && endpoint != null && !SafeUri(mod.Url)))
                    throw new InvalidDataException("В списке сборки есть некорректная запись.");
            }
            if (!pack.Mods.Any(mod => mod.Required)) throw new InvalidDataException("В сборке должны быть обязательные игровые моды.");
            Contents = pack; this.endpoint = endpoint; this.localObjects = localObjects;
        }
        /// <summary>
        /// Accepts only absolute https addresses with no user name, password or fragment.
        /// </summary>
        public static bool SafeUri(string address) { Uri uri; return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0; }
        /// <summary>
        /// Follows redirects by hand so each new address is checked for HTTPS before it is
        /// requested. It allows at most six requests; any status other than 200 or a 3xx with a
        /// Location header throws.
        /// </summary>
        static HttpWebResponse Open(string address)
        {
            if (!SafeUri(address)) throw new InvalidDataException("Для скачивания требуется HTTPS.");
            for (int redirects = 0; redirects < 6; redirects++)
            {
                var request = (HttpWebRequest)WebRequest.Create(address);
                request.AllowAutoRedirect = false; request.UserAgent = "Maincrampf/1.0";
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Reload);
                request.Timeout = 20000; request.ReadWriteTimeout = 20000;
                var response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK) return response;
                // The Location header may be relative, so it is resolved against the current
                // address before checking.
                using (response) { var location = response.Headers["Location"]; int code = (int)response.StatusCode; if (code < 300 || code >= 400 || string.IsNullOrWhiteSpace(location)) throw new IOException("Не удалось скачать файл: HTTP " + code); address = new Uri(new Uri(address), location).AbsoluteUri; if (!SafeUri(address)) throw new IOException("Скачивание перенаправлено на адрес без HTTPS."); }
            }
            throw new IOException("Слишком много перенаправлений при скачивании.");
        }
        /// <summary>
        /// Subtracts each chunk before writing it, so nothing past the limit is written. With a 2
        /// MiB limit, exactly 2,097,152 bytes pass and one more byte throws.
        /// </summary>
        static void CopyLimited(Stream input, Stream output, long limit)
        {
            byte[] buffer = new byte[65536]; long remaining = limit; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) != 0) { remaining -= read; if (remaining < 0) throw new IOException("Файл превышает допустимый размер."); output.Write(buffer, 0, read); }
        }
        /// <summary>
        /// An empty remote address loads release.json and the objects folder from local. Otherwise
        /// the list is downloaded, capped at 2 MiB, with a leading byte-order mark removed, and the
        /// final address after redirects becomes the base for object downloads.
        /// </summary>
        public static Release Load(string remote, string local)
        {
            if (string.IsNullOrWhiteSpace(remote)) return new Release(Files.Read<Pack>(Path.Combine(local, "release.json")), null, Path.Combine(local, "objects"));
            using (var response = Open(remote))
            using (var body = new MemoryStream())
            { CopyLimited(response.GetResponseStream(), body, 2 * 1024 * 1024); var text = Encoding.UTF8.GetString(body.ToArray()); return new Release(Files.Parse<Pack>(text.TrimStart('\uFEFF')), response.ResponseUri, null); }
        }
        /// <summary>
        /// Copies each JAR into objects under its hash, so identical content is stored once and
        /// later captures reuse it.
        /// </summary>
        public static Pack Capture(string source, string local)
        {
            string folder = Path.Combine(source, "mods"); Files.PlainDirectory(folder);
            if (!Directory.Exists(folder)) throw new IOException("В выбранной папке нет каталога mods.");
            // The "*.jar" pattern can also match longer extensions that begin with .jar, so the
            // exact extension is checked again.
            var files = Directory.GetFiles(folder, "*.jar").Where(path => Path.GetExtension(path).Equals(".jar", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (files.Length == 0) throw new IOException("В каталоге mods нет активных JAR.");
            string objects = Path.Combine(local, "objects"); Directory.CreateDirectory(objects);
            var mods = new List<Mod>();
            foreach (string path in files) {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Файл мода является ссылкой: " + Path.GetFileName(path));
                string name = Path.GetFileName(path), hash = Files.Hash(path), target = Path.Combine(objects, hash + ".jar");
                // The object is rewritten only when missing or damaged. The copy goes to a temp
                // file and is re-hashed, so a source changed mid-copy is rejected instead of being
                // stored under the wrong hash.
                if (!File.Exists(target) || Files.Hash(target) != hash) { string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.Copy(path, temp); if (Files.Hash(temp) != hash) throw new IOException("Исходный мод изменился во время копирования: " + name); if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); } finally { if (File.Exists(temp)) File.Delete(temp); } }
                mods.Add(new Mod { Name = name, Sha256 = hash, Option = OptionFor(name) });
            }
            // The capture time becomes the pack version, so each capture gets a new version.
            var pack = new Pack { Version = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Mods = mods.ToArray() };
            // The constructor runs only to apply the same validation as Load before
            // release.json is written.
            new Release(pack, null, objects);
            Files.Write(Path.Combine(local, "release.json"), pack);
            return pack;
        }
        /// <summary>
        /// Files with one of a few known name prefixes become switchable groups; all others return
        /// null and are therefore required.
        /// </summary>
        static string OptionFor(string name) { var value = name.ToLowerInvariant(); if (value.StartsWith("distanthorizons-")) return "Distant Horizons"; if (value.StartsWith("embeddium-")) return "Embeddium"; if (value.StartsWith("immediatelyfast-")) return "ImmediatelyFast"; if (value.StartsWith("entityculling-")) return "Entity Culling"; if (value.StartsWith("badoptimizations-")) return "BadOptimizations"; return null; }
        static bool Matches(string path, string hash) { return File.Exists(path) && Files.Hash(path).Equals(hash, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Copies or downloads into target, then re-hashes it; a mismatch throws and leaves the bad
        /// file for the caller's cleanup.
        /// </summary>
        void Fetch(Mod mod, string target)
        {
            // Downloads use the mod's own URL if given, else objects/<hash>.jar relative to the
            // pack list address, capped at 512 MiB.
            if (endpoint == null) File.Copy(Path.Combine(localObjects, mod.Sha256.ToLowerInvariant() + ".jar"), target);
            else { string address = string.IsNullOrEmpty(mod.Url) ? new Uri(endpoint, "objects/" + mod.Sha256.ToLowerInvariant() + ".jar").AbsoluteUri : mod.Url; using (var response = Open(address)) using (var output = File.Create(target)) CopyLimited(response.GetResponseStream(), output, 512L * 1024 * 1024); }
            if (!Matches(target, mod.Sha256)) throw new InvalidDataException("Контрольная сумма не совпала: " + mod.Name);
        }
        /// <summary>
        /// Names in the previous state file are treated as managed and may be replaced or dropped;
        /// every other entry in mods is kept as a manually added file. Progress is reported from
        /// worker threads during downloads.
        /// </summary>
        public void Sync(string gameFolder, Dictionary<string, bool> options, Action<string> progress)
        {
            string mods = Path.Combine(gameFolder, "mods"), backup = Path.Combine(gameFolder, BackupFolder);
            Files.PlainDirectory(gameFolder); Files.PlainDirectory(mods);
            // A backup folder that holds the state file is left by an interrupted swap. If mods is
            // missing the swap stopped between its two moves, so the backup is restored; otherwise
            // the swap finished and the backup is stale.
            if (Directory.Exists(backup)) { Files.PlainDirectory(backup); if (!File.Exists(Path.Combine(backup, StateFile))) throw new IOException("Найдена неожиданная папка резервной копии: " + backup); if (!Directory.Exists(mods)) Directory.Move(backup, mods); else Directory.Delete(backup, true); }
            Directory.CreateDirectory(mods);
            string statePath = Path.Combine(mods, StateFile);
            Pack previous = File.Exists(statePath) ? Files.Read<Pack>(statePath) : new Pack { Mods = new Mod[0] };
            var managedNames = new HashSet<string>(previous.Mods.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
            // A mod is installed if it is required, its group has no entry in options, or its
            // entry is true. The Required check comes first, so a null Option never reaches
            // TryGetValue.
            var active = Contents.Mods.Where(m => m.Required || !options.TryGetValue(m.Option, out bool enabled) || enabled).ToArray();
            var activeNames = new HashSet<string>(active.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
            // When the managed set and every hash already match, only the state file is rewritten,
            // so a version change with the same files skips the swap.
            if (managedNames.SetEquals(activeNames) && active.All(m => Matches(Path.Combine(mods, m.Name), m.Sha256))) { Files.Write(statePath, new Pack { Version = Contents.Version, Mods = active }); progress("Все файлы сборки проверены."); return; }
            // Writes a state file before the swap, so the backup made later always carries it and
            // the recovery check above accepts it.
            if (!File.Exists(statePath)) Files.Write(statePath, previous);
            string stage = Path.Combine(gameFolder, ".maincrampf-stage-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
            try {
                // Manual files are copied into the staging folder. A manual file named like a
                // managed mod is a conflict, and manual folders or links are refused rather than
                // copied.
                foreach (string entry in Directory.GetFileSystemEntries(mods)) { string name = Path.GetFileName(entry); if (name.Equals(StateFile, StringComparison.OrdinalIgnoreCase) || managedNames.Contains(name)) continue; if (activeNames.Contains(name)) throw new IOException("Найден вручную добавленный файл с таким же именем: " + name); if (Directory.Exists(entry) || (File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new IOException("Проверь вручную добавленный каталог или ссылку в mods: " + name); File.Copy(entry, Path.Combine(stage, name)); }
                // Up to six mods are prepared at once, reusing a current file only after its copy
                // is checked again. The first inner error is rethrown with its own type and stack,
                // so callers catch, for example, InvalidDataException instead of
                // AggregateException.
                int prepared = 0; try { Parallel.ForEach(active, new ParallelOptions { MaxDegreeOfParallelism = 6 }, mod => { string destination = Path.Combine(stage, mod.Name); string current = Path.Combine(mods, mod.Name); if (Matches(current, mod.Sha256)) { File.Copy(current, destination); if (!Matches(destination, mod.Sha256)) throw new IOException("Мод изменился во время проверки: " + mod.Name); } else { Fetch(mod, destination); } int count = Interlocked.Increment(ref prepared); progress("Готово " + count + " из " + active.Length + ": " + mod.Name); }); } catch (AggregateException ex) { ExceptionDispatchInfo.Capture(ex.Flatten().InnerExceptions[0]).Throw(); throw; }
                // The new state file goes into the staging folder, so the swapped-in folder
                // records which names it manages.
                Files.Write(Path.Combine(stage, StateFile), new Pack { Version = Contents.Version, Mods = active });
                Directory.Move(mods, backup);
                // If the second move fails and mods is missing, the backup is moved back before
                // rethrowing.
                try { Directory.Move(stage, mods); } catch { if (!Directory.Exists(mods)) Directory.Move(backup, mods); throw; }
                // A backup left here still holds the state file and is deleted by the recovery
                // step of the next Sync.
                try { Directory.Delete(backup, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                progress("Сборка " + Contents.Version + " готова.");
            } finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
        }
    }

    internal static class SelfTest
    {
        public static void Run()
        {
            // Every run uses a new GUID-named temp root, which the finally block deletes.
            string root = Path.Combine(Path.GetTempPath(), "Maincrampf-test-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(root, "source"), sourceMods = Path.Combine(source, "mods");
            string release = Path.Combine(root, "release"), game = Path.Combine(root, "game"), mods = Path.Combine(game, "mods");
            Directory.CreateDirectory(sourceMods);
            try
            {
                Assert(PackDefaults.Read(root) == "", "installer without default URL");
                string urlFile = Path.Combine(root, "release-url.txt");
                File.WriteAllText(urlFile, "https://example.invalid/maincrampf/release.json\n");
                Assert(PackDefaults.Read(root) == "https://example.invalid/maincrampf/release.json", "installer default URL");
                File.WriteAllText(urlFile, "http://example.invalid/release.json");
                try { PackDefaults.Read(root); throw new InvalidOperationException("insecure default URL unexpectedly accepted"); }
                catch (InvalidDataException) { }
                // Checks the memory and render-distance values that PerformanceDefaults gives for
                // three memory and processor-count pairs.
                var smallPc = new PerformanceDefaults(8UL * 1024UL, 4);
                var balancedPc = new PerformanceDefaults(12UL * 1024UL, 8);
                var largerPc = new PerformanceDefaults(16UL * 1024UL, 12);
                Assert(smallPc.MemoryMiB == 4096 && smallPc.RenderDistance == 8, "small PC defaults");
                Assert(balancedPc.MemoryMiB == 4096 && balancedPc.RenderDistance == 10, "balanced PC defaults");
                Assert(largerPc.MemoryMiB == 6144 && largerPc.RenderDistance == 12, "larger PC defaults");
                Directory.CreateDirectory(game);
                smallPc.WriteGameOptions(game);
                var optionsText = File.ReadAllLines(Path.Combine(game, "options.txt"));
                Assert(optionsText.Contains("version:3465") && optionsText.Contains("renderDistance:8") && optionsText.Contains("graphicsMode:0"), "new game settings written");
                File.WriteAllText(Path.Combine(sourceMods, "required.jar"), "first");
                File.WriteAllText(Path.Combine(sourceMods, "DistantHorizons-example.jar"), "optional");
                Release.Capture(source, release);
                var first = Release.Load("", release);
                // Builds the options from EnableByDefault; the following checks expect the
                // optional group to start disabled.
                var options = first.OptionGroups.ToDictionary(option => option, PerformanceDefaults.EnableByDefault);
                first.Sync(game, options, _ => {});
                Assert(File.ReadAllText(Path.Combine(mods, "required.jar")) == "first", "first sync");
                Assert(!File.Exists(Path.Combine(mods, "DistantHorizons-example.jar")), "optional disabled");
                // Adds a manual mod and personal game settings, which later updates must keep.
                File.WriteAllText(Path.Combine(mods, "local.jar"), "example user mod");
                File.WriteAllText(Path.Combine(game, "options.txt"), "personal");
                options["Distant Horizons"] = true;
                first.Sync(game, options, _ => {});
                Assert(File.Exists(Path.Combine(mods, "DistantHorizons-example.jar")), "optional enabled");
                File.WriteAllText(Path.Combine(sourceMods, "required.jar"), "second");
                Release.Capture(source, release);
                var updated = Release.Load("", release);
                var existing = Array.Find(updated.Contents.Mods, m => m.Name == "required.jar");
                string cached = Path.Combine(release, "objects", existing.Sha256 + ".jar");
                // Damages the cached object so the update's checksum check fails, proving a failed
                // update keeps the previous required.jar.
                File.WriteAllText(cached, "damaged");
                try { updated.Sync(game, options, _ => {}); throw new InvalidOperationException("corrupted update unexpectedly succeeded"); }
                catch (InvalidDataException) { }
                Assert(File.ReadAllText(Path.Combine(mods, "required.jar")) == "first", "corrupted update kept previous file");
                File.WriteAllText(cached, "second");
                updated.Sync(game, options, _ => {});
                Assert(File.ReadAllText(Path.Combine(mods, "required.jar")) == "second", "valid update applied");
                Assert(File.ReadAllText(Path.Combine(mods, "local.jar")) == "example user mod", "manual mod preserved");
                Assert(File.ReadAllText(Path.Combine(game, "options.txt")) == "personal", "game options preserved");
                // Recreates the state between the two directory moves of a swap, so the next Sync
                // must restore the backup.
                Directory.Move(mods, Path.Combine(game, ".maincrampf-mods-backup"));
                updated.Sync(game, options, _ => {});
                Assert(File.ReadAllText(Path.Combine(mods, "required.jar")) == "second", "interrupted exchange recovered");
                // A name containing path separators must make Load fail.
                var unsafeManifest = new Pack { Version = "invalid", Mods = new[] { new Mod { Name = "../escape.jar", Sha256 = existing.Sha256 } } };
                Files.Write(Path.Combine(release, "release.json"), unsafeManifest);
                try { Release.Load("", release); throw new InvalidOperationException("unsafe manifest unexpectedly accepted"); }
                catch (InvalidDataException) { }
            }
            finally { Directory.Delete(root, true); }
        }
        /// <summary>
        /// Throws with the check's label, so the first failed check ends the run.
        /// </summary>
        static void Assert(bool passed, string check) { if (!passed) throw new InvalidOperationException("Failed: " + check); }
    }
}
