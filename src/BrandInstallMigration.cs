/*
 * Finds an older console installation, copies its user files into a new install directory under a
 * chosen brand, and retires the old program files in a way that can resume after a crash.
 * ReadOwnedSource identifies the old install from a checksum-verified executable and its version
 * metadata. It builds a Source whose Controls map each control file name to its SHA-256.
 * CopyPersonalFiles copies settings, feeds and data folders with rollback, WritePending saves the
 * Source as a JSON record, RetireControls moves the control files away, and ClearPending deletes
 * the record. ReadPending resumes from a leftover record, either finishing an interrupted
 * retirement or returning the unchanged source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class BrandInstallMigration
{
    /// <summary>
    /// Describes one recognised old installation: its directory, the executable and checksum file
    /// names, the brand derived from the executable's company name, and the hashes of its control
    /// files.
    /// </summary>
    internal sealed class Source
    {
        internal string Root;
        internal string AppName;
        internal string SumName;
        internal string Brand;
        internal string Executable { get { return Path.Combine(Root, AppName); } }
        /// <summary>
        /// Maps control file names, relative to Root, to lowercase hex SHA-256 values from Hash;
        /// keys are compared ignoring case, so one file cannot appear twice under different casing.
        /// </summary>
        internal readonly Dictionary<string, string> Controls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the SHA-256 of the file as 64 lowercase hex characters; other methods compare these
    /// strings with ordinal equality, so the lowercase form must stay consistent.
    /// </summary>
    internal static string Hash(string path)
    {
        RejectLinks(path);
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Walks from the full path up through every ancestor until Path.GetDirectoryName returns null
    /// at the root, and throws if any existing entry is a reparse point; components that do not
    /// exist yet are skipped, so it can check a target before it is created.
    /// </summary>
    internal static void RejectLinks(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("安装目录不能经过链接或重解析点。");
    }

    /// <summary>
    /// Returns null when the directory is missing or has no qualifying executable, and throws when
    /// a checksum pair disagrees or two qualifying executables exist. A candidate counts only if
    /// its .exe and .sha256 both exist, its assembly name and company name match, and the declared
    /// hash equals the computed one.
    /// </summary>
    internal static Source ReadOwnedSource(string directory)
    {
        directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        RejectLinks(directory);
        if (!Directory.Exists(directory)) return null;
        Source found = null;
        foreach (var appName in new[] { "S1Mini.Rebuild", "dravinix", "obmetec" })
        {
            var exe = Path.Combine(directory, appName + ".exe");
            var sum = Path.Combine(directory, appName + ".sha256");
            if (!File.Exists(exe) || !File.Exists(sum)) continue;
            RejectLinks(exe); RejectLinks(sum);
            // Oversized pairs are skipped without being read: the executable is capped at 32 MiB
            // and the checksum file at 256 bytes.
            if (new FileInfo(exe).Length > 32L * 1024 * 1024 || new FileInfo(sum).Length > 256) continue;
            var declared = File.ReadAllText(sum, Encoding.ASCII).Trim();
            // A malformed or mismatching checksum throws instead of skipping the candidate, so a
            // damaged old install stops migration rather than passing as absent.
            if (!Regex.IsMatch(declared, "\\A[0-9a-fA-F]{64}\\z") || !string.Equals(Hash(exe), declared, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("旧控制台程序或校验文件不一致；旧资料已保留，请修复后重试。");
            if (AssemblyName.GetAssemblyName(exe).Name != "S1Mini.Rebuild") continue;
            var company = FileVersionInfo.GetVersionInfo(exe).CompanyName;
            if (company != "telsavex" && company != "zalvatra") continue;
            if (found != null) throw new InvalidDataException("旧目录存在多份控制台程序，请处理后重试。");
            // The brand comes from the company name, so which of the three file names held the
            // executable does not decide the brand.
            found = new Source { Root = directory, AppName = appName + ".exe", SumName = appName + ".sha256", Brand = company == "telsavex" ? "dravinix" : "obmetec" };
            found.Controls[found.AppName] = Hash(exe);
            found.Controls[found.SumName] = Hash(sum);
        }
        if (found == null) return null;
        // Uninstallers are optional controls, recorded only when their product and company
        // metadata match; GetAssemblyName throws for a file that is not a managed assembly, so
        // such a file aborts the read.
        foreach (var uninstall in new[] { "Mix控制台-卸载.exe", found.Brand + "-uninstall.exe" })
        {
            var exe = Path.Combine(directory, uninstall);
            if (!File.Exists(exe)) continue;
            RejectLinks(exe);
            var version = FileVersionInfo.GetVersionInfo(exe);
            if (version.ProductName == "Mix 控制台完整安装包" && (version.CompanyName == "telsavex" || version.CompanyName == "zalvatra"))
            { AssemblyName.GetAssemblyName(exe); found.Controls[uninstall] = Hash(exe); }
        }
        return found;
    }

    /// <summary>
    /// Copies user files from the old install into target under brand-specific names, never
    /// overwriting an existing output. If anything fails, it removes the files and directories this
    /// call created and then rethrows. beforeCopy runs once per file after the empty output has
    /// been created and before its content is written.
    /// </summary>
    internal static void CopyPersonalFiles(Source source, string target, string brand, Action<string, string> beforeCopy = null)
    {
        if (source == null) return;
        if (brand != "dravinix" && brand != "obmetec") throw new ArgumentException("未知的控制台品牌。", "brand");
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        var from = source.Root.TrimEnd(Path.DirectorySeparatorChar);
        // Same or nested directories are rejected, because copying into a subfolder of the source
        // (or the reverse) would let the folder walk reach its own output.
        if (string.Equals(from, target, StringComparison.OrdinalIgnoreCase) ||
            target.StartsWith(from + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            from.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("迁移目录不能相同或相互包含。");
        RejectLinks(from); RejectLinks(target);
        // Re-hashing the executable against the hash captured by ReadOwnedSource stops the copy if
        // the old install changed in between.
        if (Hash(source.Executable) != source.Controls[source.AppName]) throw new IOException("旧控制台在迁移前发生变化，未修改旧资料。");
        var copied = new List<Copied>();
        var createdDirectories = new List<string>();
        Action<string> directory = null;
        // Creates missing ancestors first through recursion and records only directories it
        // created itself, so rollback never removes directories that already existed.
        directory = (path) =>
        {
            RejectLinks(path);
            if (Directory.Exists(path)) return;
            var parent = Path.GetDirectoryName(path);
            if (!Directory.Exists(parent)) directory(parent);
            Directory.CreateDirectory(path);
            createdDirectories.Add(path);
        };
        Action<string, string, Func<byte[], byte[]>> copy = (oldName, newName, transform) =>
        {
            var input = Path.Combine(from, oldName);
            var output = Path.Combine(target, newName);
            RejectLinks(input); RejectLinks(output);
            // Returns without copying when the source file is absent or the output already exists.
            // When several old names map to one new name, the first existing old file wins and
            // later ones are skipped.
            if (!File.Exists(input) || File.Exists(output)) return;
            directory(Path.GetDirectoryName(output));
            var created = false;
            try
            {
                // CreateNew fails if the output appeared after the existence check, and created is
                // set only after the open succeeds, so the catch block deletes only a file this
                // call opened.
                using (var outStream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    if (beforeCopy != null) beforeCopy(input, output);
                    if (transform == null) using (var inStream = File.OpenRead(input)) inStream.CopyTo(outStream);
                    else
                    {
                        // Transformed files are read whole into memory and are limited to 128 KiB,
                        // matching the serializer limit in RewriteSettings.
                        if (new FileInfo(input).Length > 128 * 1024) throw new InvalidDataException("旧更新设置文件过大。");
                        var bytes = transform(File.ReadAllBytes(input));
                        outStream.Write(bytes, 0, bytes.Length);
                    }
                    outStream.Flush(true);
                }
                // The hash recorded here lets rollback tell whether the file still holds what this
                // call wrote.
                copied.Add(new Copied { Path = output, Hash = Hash(output) });
            }
            catch { if (created && File.Exists(output)) File.Delete(output); throw; }
        };
        Action<string, string> simple = (newName, oldName) => copy(oldName, newName, null);
        try
        {
            directory(target);
            // Each pair tries the current-brand file name first and the legacy name second. For
            // example, if both old ini files exist, only the brand-named one is copied, because
            // the second call finds the output already present.
            simple(brand + ".ini", source.Brand + ".ini");
            simple(brand + ".ini", "S1Mini.ini");
            simple(brand + ".background.png", source.Brand + ".background.png");
            simple(brand + ".background.png", "S1Mini.background.png");
            simple(brand + "-host.path", source.Brand + "-host.path");
            simple(brand + "-host.path", "MixHost.path");
            simple("MixHost.selection", "MixHost.selection");
            foreach (var oldSettings in new[] { source.Brand + ".update-settings.json", source.Brand == "dravinix" ? "MixConsole.Dravinix.update-settings.json" : "MixConsole.update-settings.json" })
                copy(oldSettings, brand + ".update-settings.json", bytes => RewriteSettings(bytes, brand));
            foreach (var oldFeed in new[] { source.Brand + ".update-url.txt", source.Brand == "dravinix" ? "S1Mini.Dravinix.update-url.txt" : "S1Mini.update-url.txt" })
                copy(oldFeed, brand + ".update-url.txt", bytes => RewriteFeed(bytes, brand));
            foreach (var folderName in new[] { "Projects", ".install-state" })
            {
                var oldFolder = Path.Combine(from, folderName);
                if (!Directory.Exists(oldFolder)) continue;
                RejectLinks(oldFolder);
                Action<string> walk = null;
                walk = (folder) =>
                {
                    RejectLinks(folder);
                    // Relative names strip the source root and its separator; for a root of
                    // C:\Old, the file C:\Old\Projects\a.txt becomes Projects\a.txt and is written
                    // to the same relative place under target.
                    foreach (var oldFile in Directory.GetFiles(folder)) { RejectLinks(oldFile); var relative = oldFile.Substring(from.Length + 1); copy(relative, relative, null); }
                    foreach (var oldDir in Directory.GetDirectories(folder)) { RejectLinks(oldDir); walk(oldDir); }
                };
                walk(oldFolder);
            }
        }
        catch
        {
            // Files are deleted only if their hash still matches what was written, so a file
            // changed since the copy is kept. Directories are removed in reverse creation order,
            // children before parents, and only when empty.
            foreach (var file in copied.AsEnumerable().Reverse()) if (File.Exists(file.Path) && Hash(file.Path) == file.Hash) File.Delete(file.Path);
            foreach (var path in createdDirectories.AsEnumerable().Reverse())
                if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path, false);
            throw;
        }
    }

    /// <summary>
    /// Rewrites a feed URL only when it is exactly one of the recognised official forms: https, the
    /// expected host, default port, no user info, query or fragment, and one of four listed paths.
    /// Any such URL becomes the brand-specific latest.json path; every other value, including null,
    /// is returned unchanged.
    /// </summary>
    static string RemapOfficialFeed(string value, string brand)
    {
        Uri uri;
        if (Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host.Equals("kzt.dravinix.example", StringComparison.OrdinalIgnoreCase) && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0 && new[] { "/updates/latest.json", "/dravinix/updates/latest.json", "/brands/dravinix/updates/latest.json", "/brands/obmetec/updates/latest.json" }.Contains(uri.AbsolutePath))
            return "https://kzt.dravinix.example/brands/" + brand + "/updates/latest.json";
        return value;
    }

    /// <summary>
    /// Rewrites feedUrl in a JSON settings object through RemapOfficialFeed, re-serialising the
    /// object without a BOM. The input bytes are returned as they are when the content is not a
    /// JSON object, has no string feedUrl, needs no change, or fails to decode or parse with the
    /// caught exception types.
    /// </summary>
    internal static byte[] RewriteSettings(byte[] bytes, string brand)
    {
        try
        {
            // The decoder throws on invalid UTF-8, and that DecoderFallbackException is an
            // ArgumentException, so bad bytes fall through to the first catch.
            var text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            var serializer = new JavaScriptSerializer { MaxJsonLength = 128 * 1024, RecursionLimit = 16 };
            var data = serializer.DeserializeObject(text) as Dictionary<string, object>;
            object value;
            if (data == null || !data.TryGetValue("feedUrl", out value) || !(value is string)) return bytes;
            var mapped = RemapOfficialFeed((string)value, brand);
            if (mapped == (string)value) return bytes;
            data["feedUrl"] = mapped;
            return new UTF8Encoding(false).GetBytes(serializer.Serialize(data));
        }
        catch (ArgumentException) { return bytes; }
        catch (InvalidOperationException) { return bytes; }
    }

    /// <summary>
    /// Treats the whole file as one URL after trimming BOM and whitespace; if RemapOfficialFeed
    /// changes it, the new URL is written with a trailing newline, otherwise the original bytes are
    /// kept.
    /// </summary>
    internal static byte[] RewriteFeed(byte[] bytes, string brand)
    {
        try
        {
            var text = new UTF8Encoding(false, true).GetString(bytes).Trim('\uFEFF', '\r', '\n', ' ', '\t');
            var mapped = RemapOfficialFeed(text, brand);
            return mapped == text ? bytes : new UTF8Encoding(false).GetBytes(mapped + Environment.NewLine);
        }
        catch (ArgumentException) { return bytes; }
    }

    /// <summary>
    /// Loads and validates a schema 2 migration record and throws InvalidDataException for any
    /// oversized, malformed or inconsistent record. The stored app hash must also equal the
    /// executable's entry in controls.
    /// </summary>
    static Dictionary<string, object> PendingRecord(string path)
    {
        RejectLinks(path);
        if (new FileInfo(path).Length > 32 * 1024) throw new InvalidDataException("未完成的安装迁移记录过大，原记录和旧资料已保留。");
        try
        {
            var text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)).TrimStart('\uFEFF');
            var serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024, RecursionLimit = 8 };
            var data = serializer.DeserializeObject(text) as Dictionary<string, object>;
            object schema;
            object oldPath, oldName, hash, oldBrand;
            // JavaScriptSerializer yields whole numbers as int, so a schema written as 2.0 or as a
            // string fails this check.
            if (data == null || !data.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 2 ||
                !data.TryGetValue("sourceRoot", out oldPath) || !(oldPath is string) || !Path.IsPathRooted((string)oldPath) ||
                !data.TryGetValue("sourceAppName", out oldName) || !(oldName is string) || !new[] { "S1Mini.Rebuild.exe", "dravinix.exe", "obmetec.exe" }.Contains((string)oldName, StringComparer.Ordinal) ||
                !data.TryGetValue("sourceBrand", out oldBrand) || !(oldBrand is string) || ((string)oldBrand != "dravinix" && (string)oldBrand != "obmetec") ||
                (!data.TryGetValue("sourceAppSha256", out hash) || !(hash is string) || !Regex.IsMatch((string)hash, "\\A[0-9a-f]{64}\\z")))
                throw new InvalidDataException("未完成的安装迁移记录无效，原记录和旧资料已保留。");
            var controls = CapturedControls(data);
            if (controls[(string)oldName] != (string)hash) throw new InvalidDataException("安装迁移记录的程序身份不一致。");
            return data;
        }
        catch (ArgumentException exception) { throw new InvalidDataException("未完成的安装迁移记录无效，原记录和旧资料已保留。", exception); }
        catch (InvalidOperationException exception) { throw new InvalidDataException("未完成的安装迁移记录无效，原记录和旧资料已保留。", exception); }
    }

    /// <summary>
    /// Rebuilds the control map from the record. Every key must be one of the four expected names,
    /// compared exactly, with a 64-character lowercase hex value. The executable and its checksum
    /// entry are required; the two uninstallers are optional.
    /// </summary>
    static Dictionary<string, string> CapturedControls(Dictionary<string, object> data)
    {
        object controlsRaw;
        Dictionary<string, object> rawControls;
        if (!data.TryGetValue("controls", out controlsRaw) || (rawControls = controlsRaw as Dictionary<string, object>) == null)
            throw new InvalidDataException("安装迁移记录缺少完整控制文件身份。");
        var appName = (string)data["sourceAppName"];
        // For example, name.exe gives name.sha256, matching the SumName that ReadOwnedSource
        // builds.
        var sumName = Path.ChangeExtension(appName, ".sha256");
        var brand = (string)data["sourceBrand"];
        var expectedNames = new[] { appName, sumName, "Mix控制台-卸载.exe", brand + "-uninstall.exe" };
        var controls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in rawControls)
        {
            string value;
            if (!expectedNames.Contains(item.Key, StringComparer.Ordinal) || !((value = item.Value as string) != null && Regex.IsMatch(value, "\\A[0-9a-f]{64}\\z")) || controls.ContainsKey(item.Key))
                throw new InvalidDataException("安装迁移记录包含未知控制文件，原记录和文件已保留。");
            controls.Add(item.Key, value);
        }
        if (!controls.ContainsKey(appName) || !controls.ContainsKey(sumName))
            throw new InvalidDataException("安装迁移记录的原程序校验对不完整。");
        return controls;
    }

    /// <summary>
    /// Returns the normalised root only if it equals one of allowedRoots, ignoring case and
    /// trailing separators; a null allowedRoots allows nothing and throws.
    /// </summary>
    static string AllowedPendingRoot(string root, IEnumerable<string> allowedRoots)
    {
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (!(allowedRoots ?? Enumerable.Empty<string>()).Select(path => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)).Contains(full, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("安装迁移来源不属于允许的旧控制台目录，原记录和资料已保留。");
        RejectLinks(full);
        return full;
    }

    /// <summary>
    /// Returns null when no record exists or when it finishes an interrupted retirement. Otherwise
    /// it returns a freshly read Source whose controls must match the record exactly. A control
    /// file that changed, or was replaced by a directory, throws and keeps the record.
    /// </summary>
    internal static Source ReadPending(string path, IEnumerable<string> allowedRoots, Func<bool> targetCompleted = null)
    {
        RejectLinks(path);
        if (!File.Exists(path)) return null;
        var data = PendingRecord(path);
        var root = AllowedPendingRoot((string)data["sourceRoot"], allowedRoots);
        var controls = CapturedControls(data);
        var source = new Source {
            Root = root,
            AppName = (string)data["sourceAppName"],
            SumName = Path.ChangeExtension((string)data["sourceAppName"], ".sha256"),
            Brand = (string)data["sourceBrand"]
        };
        // presentSource holds only the controls still on disk, because RetireControls returns
        // false when any listed file is missing.
        var presentSource = new Source { Root = source.Root, AppName = source.AppName, SumName = source.SumName, Brand = source.Brand };
        var missing = false;
        foreach (var item in controls)
        {
            source.Controls.Add(item.Key, item.Value);
            var current = Path.Combine(root, item.Key);
            RejectLinks(current);
            if (Directory.Exists(current)) throw new InvalidDataException("原控制文件已改变为目录，迁移记录和文件已保留。");
            if (!File.Exists(current)) { missing = true; continue; }
            if (Hash(current) != item.Value) throw new InvalidDataException("未完成迁移的旧控制文件已改变，迁移记录和文件已保留。");
            presentSource.Controls.Add(item.Key, item.Value);
        }
        // Missing controls mean an earlier retirement stopped partway. It is completed only after
        // targetCompleted confirms the new install; then the remaining files are retired, every
        // control is confirmed gone, and the record is deleted.
        if (missing)
        {
            if (targetCompleted == null || !targetCompleted())
                throw new InvalidDataException("原控制文件退役尚未完成，未确认新安装前保留记录和剩余文件。");
            if (presentSource.Controls.Count != 0 && !RetireControls(presentSource))
                throw new IOException("原控制文件在恢复退役期间发生变化，迁移记录已保留。");
            foreach (var controlName in controls.Keys)
                if (File.Exists(Path.Combine(root, controlName)) || Directory.Exists(Path.Combine(root, controlName)))
                    throw new IOException("原控制文件尚未完整退役，迁移记录已保留。");
            ClearPending(path, source);
            return null;
        }
        // With all controls present, the directory is identified again from scratch; the brand,
        // executable and full control set must equal the record, so an uninstaller added or
        // removed since then also fails.
        var now = ReadOwnedSource(root);
        if (now == null || now.AppName != source.AppName || now.Brand != source.Brand || now.Controls.Count != controls.Count ||
            controls.Any(item => !now.Controls.ContainsKey(item.Key) || now.Controls[item.Key] != item.Value))
            throw new InvalidDataException("未完成迁移的旧控制台身份已改变，迁移记录和原资料已保留。");
        return now;
    }

    /// <summary>
    /// Saves source as a schema 2 record after checking that its root is allowed and every control
    /// file still has its recorded hash. The record is written to a uniquely named temporary file
    /// and checked with PendingRecord before it replaces or becomes the record, so a crash leaves
    /// the old record or a complete new one.
    /// </summary>
    internal static void WritePending(string path, Source source, IEnumerable<string> allowedRoots)
    {
        if (source == null) return;
        AllowedPendingRoot(source.Root, allowedRoots);
        foreach (var item in source.Controls)
            if (!File.Exists(Path.Combine(source.Root, item.Key)) || Hash(Path.Combine(source.Root, item.Key)) != item.Value)
                throw new IOException("旧控制台在登记迁移前发生变化，旧资料已保留。");
        RejectLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var data = new Dictionary<string, object> {
            { "schema", 2 }, { "sourceRoot", source.Root }, { "sourceBrand", source.Brand },
            { "sourceAppName", source.AppName }, { "sourceAppSha256", source.Controls[source.AppName] },
            { "controls", source.Controls }
        };
        var bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(data));
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            PendingRecord(temporary);
            // File.Replace swaps an existing record and File.Move installs a first one; the
            // finally block removes the temporary file if either step did not consume it.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Deletes the record only if it describes exactly the same source: root, brand, executable,
    /// app hash and the full control map; any difference throws and keeps the record.
    /// </summary>
    internal static void ClearPending(string path, Source source)
    {
        if (source == null || !File.Exists(path)) return;
        var data = PendingRecord(path);
        if (!string.Equals(Path.GetFullPath((string)data["sourceRoot"]), Path.GetFullPath(source.Root), StringComparison.OrdinalIgnoreCase) ||
            (string)data["sourceBrand"] != source.Brand || (string)data["sourceAppName"] != source.AppName ||
            (string)data["sourceAppSha256"] != source.Controls[source.AppName] ||
            CapturedControls(data).Count != source.Controls.Count || CapturedControls(data).Any(item => !source.Controls.ContainsKey(item.Key) || source.Controls[item.Key] != item.Value))
            throw new IOException("安装迁移记录在完成期间发生变化，已保留记录，请检查后重试。");
        File.Delete(path);
    }

    /// <summary>
    /// Moves every control file into a new hidden retired-&lt;guid&gt; folder under .install-state,
    /// then tries to delete them. Returns false without moving anything if any file is missing or
    /// changed. If a move fails, files already moved return in reverse order when their original
    /// place is free and their hash still matches, and the exception is rethrown.
    /// </summary>
    internal static bool RetireControls(Source source)
    {
        if (source == null) return true;
        foreach (var item in source.Controls)
        {
            var path = Path.Combine(source.Root, item.Key);
            if (!File.Exists(path) || Hash(path) != item.Value) return false;
        }
        var retired = Path.Combine(source.Root, ".install-state", "retired-" + Guid.NewGuid().ToString("N"));
        RejectLinks(retired); Directory.CreateDirectory(retired);
        File.SetAttributes(retired, File.GetAttributes(retired) | FileAttributes.Hidden);
        var moved = new List<string>();
        try
        {
            foreach (var item in source.Controls.Keys)
            {
                // Each file is hashed again just before its move, so a change after the first
                // check stops the retirement and rolls back.
                if (Hash(Path.Combine(source.Root, item)) != source.Controls[item]) throw new IOException("旧控制文件在退役期间发生变化。");
                File.Move(Path.Combine(source.Root, item), Path.Combine(retired, item));
                moved.Add(item);
            }
        }
        catch
        {
            foreach (var item in moved.AsEnumerable().Reverse())
            {
                var from = Path.Combine(retired, item); var to = Path.Combine(source.Root, item);
                if (!File.Exists(to) && File.Exists(from) && Hash(from) == source.Controls[item]) File.Move(from, to);
            }
            if (!Directory.EnumerateFileSystemEntries(retired).Any()) Directory.Delete(retired, false);
            throw;
        }
        foreach (var item in moved)
            // Remaining entries stay hidden in .install-state.
            try { File.Delete(Path.Combine(retired, item)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        if (!Directory.EnumerateFileSystemEntries(retired).Any()) Directory.Delete(retired, false);
        return true;
    }
    /// <summary>
    /// One copied output and the hash it had right after writing, used by rollback in
    /// CopyPersonalFiles.
    /// </summary>
    sealed class Copied { internal string Path, Hash; }
}
