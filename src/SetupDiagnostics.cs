/*
 * Builds a read-only text report on how a MIDI control-surface bridge is installed. It covers the
 * .NET runtime, the loopback tool and its driver, the four virtual ports, and the device files and
 * saved settings of each host found. The public BuildReport overloads all funnel into the
 * three-argument form, which runs every section through TrySection so that an exception only
 * annotates its own section. Host roots come from DiscoverHostRoots unless one is passed in, and
 * each root flows through ReportHost into ReportPatch, ReportSettings and ReportRemoteSettings.
 * Installed file hashes from Hash are compared with the optional manifest that ParseExpectedHashes
 * turns into a case-insensitive dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

internal static class SetupDiagnostics
{
    /// <summary>
    /// ReportSettings matches these model IDs against the uid attribute of UID elements;
    /// ControlModel pairs with Ports[0]/Ports[1] and ExtenderModel with Ports[2]/Ports[3].
    /// </summary>
    private const string ControlModel = "{EE428900-E2B0-477A-B27C-2730D0F373B7}";
    private const string ExtenderModel = "{A20A453D-ABCD-40FA-98B9-12125612CC29}";
    /// <summary>
    /// Used only to note an existing record; its absence is never reported as a problem.
    /// </summary>
    private const string RemoteModel = "{5F3B27A2-91F4-415E-B623-C580347ADEC6}";
    /// <summary>
    /// The order is load-bearing: ReportSettings takes Ports[index * 2] as the receive port and
    /// Ports[index * 2 + 1] as the send port for index 0 and 1, and ReportPorts requires each name
    /// to appear as both a WinMM input and a WinMM output.
    /// </summary>
    private static readonly string[] Ports = { "S1MCU-in", "S1MCU-out", "S1EXT-in", "S1EXT-out" };
    /// <summary>
    /// Names starting with MackieControlXT are looked up in the extender folder first; the .js or
    /// other suffix selects which marker strings ReportPatch requires.
    /// </summary>
    private static readonly string[] PatchNames = {
        "MackieControl.js", "MackieControl.surface.xml", "MackieControlXT.js", "MackieControlXT.surface.xml" };
    /// <summary>
    /// Each product code is passed both to MsiQueryProductState and to the Uninstall registry key
    /// lookup in ProductDescription.
    /// </summary>
    private const string LoopProduct = "{DF96DB4C-DB0F-4CCF-9769-464BC9EA859F}";
    private const string DriverProduct = "{2F802731-3731-453E-B30B-4381BEED22AC}";

    /// <summary>
    /// The WinMM calls only count and describe devices; no device handle is ever opened.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint midiInGetNumDevs();
    [DllImport("winmm.dll")] private static extern uint midiOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint midiInGetDevCaps(UIntPtr device, ref InCaps caps, uint size);
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint midiOutGetDevCaps(UIntPtr device, ref OutCaps caps, uint size);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    internal static extern int MsiQueryProductState(string productCode);
    /// <summary>
    /// Service Control Manager functions used only by ReadServiceState, which pairs every
    /// successful open with CloseServiceHandle.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string service, uint access);
    [DllImport("advapi32.dll")]
    private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Defaults: no host root, so roots are discovered; the roaming application data folder for
    /// settings; and no manifest, so every patch line ends as unverified.
    /// </summary>
    public static string BuildReport()
    {
        return BuildReport(null, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), (IDictionary<string, string>)null);
    }

    // A malformed checksum index cannot prevent the hardware/host diagnosis; keep
    // diagnosing and state explicitly that no payload match was asserted.
    public static string BuildReport(string hostRoot, string appDataRoot, string expectedManifestText)
    {
        // On a parse failure the manifest error line is placed first and the whole report is
        // rebuilt without hashes, so all sections still appear exactly once.
        try {
            return BuildReport(hostRoot, appDataRoot, ParseExpectedHashes(expectedManifestText));
        } catch (Exception ex) {
            return "[异常] 载荷 SHA-256 清单无法解析：" + ex.Message + "\r\n" +
                BuildReport(hostRoot, appDataRoot, (IDictionary<string, string>)null);
        }
    }

    /// <summary>
    /// Core builder; a null or empty expectedHashes is allowed and only turns hash checks into
    /// unverified notes.
    /// </summary>
    public static string BuildReport(string hostRoot,
                                     string appDataRoot,
                                     IDictionary<string, string> expectedHashes)
    {
        var report = new StringBuilder();
        report.AppendLine("Mix 控制台 安装与 MIDI 只读检查");
        // Invariant culture plus the zzz offset keep the timestamp format stable on any locale.
        report.AppendLine("检查时间：" + DateTimeOffset.Now.ToString(
            "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
        report.AppendLine("本检查只读取文件、注册表和 WinMM 设备清单；不安装、不改配置、不打开 MIDI 端口、不连接 Remote。");
        report.AppendLine();

        // Sections run in a fixed order, and each is wrapped separately, so a failure in one never
        // hides the ones after it.
        TrySection(report, "运行库", () => ReportRuntime(report));
        TrySection(report, "loopMIDI 与驱动", () => ReportLoopMidi(report));
        TrySection(report, "四端口实时状态", () => ReportPorts(report));

        // An empty or null appDataRoot falls back to the current user's roaming folder before any
        // host is examined.
        if (string.IsNullOrEmpty(appDataRoot))
            appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        TrySection(report, "Studio One 宿主与设备配置", () =>
        {
            // An explicit hostRoot bypasses discovery and its executable filter, so a wrong path
            // still reaches ReportHost, which then reports the missing EXE.
            var roots = string.IsNullOrEmpty(hostRoot)
                ? DiscoverHostRoots().ToArray()
                : new[] { Path.GetFullPath(hostRoot) };
            if (roots.Length == 0)
                report.AppendLine("[缺失] 未在标准路径/宿主注册表找到 Studio One 6/7/8；非标准路径可传入 hostRoot 检查。");
            foreach (string root in roots)
            {
                // Per-root try so one unreadable host does not stop the remaining roots;
                // exceptions from discovery itself fall to the enclosing TrySection.
                try { ReportHost(report, root, appDataRoot, expectedHashes); }
                catch (Exception ex) { report.AppendLine("[异常] 宿主 " + root + "：" + ex.Message); }
            }
        });

        report.AppendLine("说明：端口名注册表存在不代表实时端口可用；SHA 匹配仅确认与本安装包载荷一致，不能代替真实 DAW/音频联动测试。");
        return report.ToString();
    }

    /// <summary>
    /// Writes the title, runs the body, and on an exception appends only its message; lines the
    /// body wrote before throwing stay in the report, and the trailing blank line is always
    /// written.
    /// </summary>
    private static void TrySection(StringBuilder report, string title, Action body)
    {
        report.AppendLine("【" + title + "】");
        try { body(); }
        catch (Exception ex) { report.AppendLine("[异常] " + ex.Message); }
        report.AppendLine();
    }

    private static void ReportRuntime(StringBuilder report)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
        {
            // A missing key gives Release 0 and the missing tag; 528040 is the threshold the
            // message labels as 4.8. A non-numeric value makes Convert throw, which TrySection
            // reports.
            int release = key == null ? 0 : Convert.ToInt32(key.GetValue("Release", 0), CultureInfo.InvariantCulture);
            string version = key == null ? "未登记" : Convert.ToString(key.GetValue("Version", "未知"), CultureInfo.InvariantCulture);
            report.AppendLine((release >= 528040 ? "[就绪] " : "[缺失] ") + ".NET Framework 4.8：" + version + "，Release=" + release);
        }
    }

    private static void ReportLoopMidi(StringBuilder report)
    {
        // Case-insensitive set so that when both special folders resolve to the same directory the
        // executable is listed only once.
        var exeCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string path = Environment.GetFolderPath(root);
            if (!string.IsNullOrEmpty(path)) exeCandidates.Add(Path.Combine(path, @"Tobias Erichsen\loopMIDI\loopMIDI.exe"));
        }
        var exes = exeCandidates.Where(File.Exists).ToArray();
        if (exes.Length == 0) report.AppendLine("[缺失] loopMIDI.exe：两个标准安装目录均未找到。");
        foreach (string exe in exes)
        {
            // FileVersion can be null, in which case the version text is simply empty.
            report.AppendLine("[就绪] loopMIDI " + FileVersionInfo.GetVersionInfo(exe).FileVersion + "：" + exe);
        }

        report.AppendLine(ProductDescription("loopMIDI", LoopProduct));
        report.AppendLine(ProductDescription("teVirtualMIDI64", DriverProduct));

        // Only the presence of a process with that name is checked; the handles are disposed
        // immediately because nothing else uses them.
        Process[] processes = Process.GetProcessesByName("loopMIDI");
        report.AppendLine(processes.Length > 0 ? "[就绪] loopMIDI 进程正在运行（仍需以下 WinMM 端口检查）。" : "[未运行] loopMIDI 进程未运行。");
        foreach (var process in processes) process.Dispose();

        bool found = false;
        using (RegistryKey services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
        {
            if (services != null)
            {
                string[] names = services.GetSubKeyNames();
                // Any service subkey whose name contains "virtualmidi" in any case counts, so
                // several driver services can each produce a line.
                foreach (string name in names.Where(value => value.IndexOf("virtualmidi", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    using (RegistryKey service = services.OpenSubKey(name))
                    {
                        found = true;
                        // ImagePath is reported as stored, without expanding environment
                        // variables.
                        string imagePath = service == null ? "" : Convert.ToString(service.GetValue("ImagePath", ""), CultureInfo.InvariantCulture);
                        report.AppendLine("[驱动] " + name + "，" + ReadServiceState(name) + "，ImagePath=" + imagePath);
                    }
                }
            }
        }
        if (!found) report.AppendLine("[缺失] 未找到 virtualMIDI 驱动服务登记；仅导入端口名称不能安装驱动。");
    }

    /// <summary>
    /// Classifies in priority order: MSI state 5 gives installed; otherwise an Uninstall key for
    /// the code under any checked registry view gives registered; otherwise not detected. Example:
    /// a state of -1 with the key present only in the 32-bit view yields the registered tag. Any
    /// exception, such as a failed msi.dll call, becomes the unknown tag.
    /// </summary>
    private static string ProductDescription(string product, string code)
    {
        try
        {
            int state = MsiQueryProductState(code);
            bool registered = false;
            // On 64-bit Windows both views are checked, because an installer may register under
            // either one.
            foreach (RegistryView view in Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 })
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + code))
                    registered |= key != null;
            }
            return (state == 5 ? "[已安装] " : registered ? "[有登记] " : "[未检出] ") + product +
                " MSI，状态=" + state + "，产品码=" + code + "（其他版本产品码可能不同）";
        }
        catch (Exception ex) { return "[未知] " + product + " MSI：" + ex.Message; }
    }

    /// <summary>
    /// Opens the manager with connect access (0x0001) and the service with query-status access
    /// (0x0004), which is all QueryServiceStatus needs. The finally block closes the service handle
    /// before the manager handle, even on the early returns.
    /// </summary>
    private static string ReadServiceState(string name)
    {
        IntPtr manager = OpenSCManager(null, null, 0x0001);
        IntPtr service = IntPtr.Zero;
        try
        {
            if (manager == IntPtr.Zero) return "服务状态不可读";
            service = OpenService(manager, name, 0x0004);
            ServiceStatus status;
            if (service == IntPtr.Zero || !QueryServiceStatus(service, out status)) return "服务状态不可读";
            // Any state other than 4 (running) is shown as not running, together with its raw
            // number.
            return status.currentState == 4 ? "运行中" : "未运行（state=" + status.currentState + "）";
        }
        finally
        {
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            if (manager != IntPtr.Zero) CloseServiceHandle(manager);
        }
    }

    private static void ReportPorts(StringBuilder report)
    {
        var inputs = new List<string>();
        var outputs = new List<string>();
        var errors = new List<string>();
        uint inCount = midiInGetNumDevs();
        uint outCount = midiOutGetNumDevs();
        for (uint i = 0; i < inCount; i++)
        {
            InCaps caps = default(InCaps);
            // The size argument is the marshalled size of the struct. A nonzero WinMM result is
            // recorded and enumeration continues, so one bad index does not hide later devices.
            uint result = midiInGetDevCaps(new UIntPtr(i), ref caps, (uint)Marshal.SizeOf(typeof(InCaps)));
            // A null name is stored as empty, so it can never match a port name.
            if (result == 0) inputs.Add(caps.name ?? "");
            else errors.Add("输入索引 " + i + "，WinMM=" + result);
        }
        for (uint i = 0; i < outCount; i++)
        {
            OutCaps caps = default(OutCaps);
            uint result = midiOutGetDevCaps(new UIntPtr(i), ref caps, (uint)Marshal.SizeOf(typeof(OutCaps)));
            if (result == 0) outputs.Add(caps.name ?? "");
            else errors.Add("输出索引 " + i + "，WinMM=" + result);
        }
        report.AppendLine("WinMM 列出输入 " + inCount + " 个，输出 " + outCount + " 个；仅枚举，未打开设备。");
        // Per-user registry key of port names; only the presence of a value with the port's name
        // is checked, and that value never affects the ready tag.
        using (RegistryKey portRegistry = Registry.CurrentUser.OpenSubKey(@"Software\Tobias Erichsen\loopMIDI\Ports"))
        {
            foreach (string port in Ports)
            {
                // Whole-name, case-insensitive equality, so a device whose name only contains the
                // port name, for example with an index suffix, is not counted.
                bool hasInput = inputs.Any(name => string.Equals(name, port, StringComparison.OrdinalIgnoreCase));
                bool hasOutput = outputs.Any(name => string.Equals(name, port, StringComparison.OrdinalIgnoreCase));
                bool hasRegistry = portRegistry != null && portRegistry.GetValue(port) != null;
                report.AppendLine((hasInput && hasOutput ? "[就绪] " : "[缺失] ") + port + "：输入=" + (hasInput ? "有" : "无") + "，输出=" + (hasOutput ? "有" : "无") + "；注册表端口名=" + (hasRegistry ? "存在" : "未配置"));
            }
        }
        foreach (string error in errors) report.AppendLine("[未知] 设备信息读取失败：" + error);
    }

    /// <summary>
    /// Candidate roots are gathered eagerly: fixed folders for major versions 6, 7 and 8, with and
    /// without two vendor subfolders, plus rooted install paths from the registry under both hives
    /// and views. Filtering by executable and the case-insensitive sort run when the result is
    /// enumerated, and the set removes duplicate paths regardless of case.
    /// </summary>
    internal static IEnumerable<string> DiscoverHostRoots()
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string programFiles = Environment.GetFolderPath(special);
            if (string.IsNullOrEmpty(programFiles)) continue;
            foreach (int major in new[] { 6, 7, 8 })
                candidates.Add(Path.Combine(programFiles, "Studio One " + major));
            foreach (string vendor in new[] { "PreSonus", "Fender" })
                foreach (int major in new[] { 6, 7, 8 })
                    candidates.Add(Path.Combine(programFiles, vendor, "Studio One " + major));
        }

        var hives = new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
        foreach (RegistryHive hive in hives)
        foreach (RegistryView view in Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 })
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey vendors = root.OpenSubKey(@"SOFTWARE\PreSonus"))
                {
                    // continue inside the using statements still disposes both keys.
                    if (vendors == null) continue;
                    foreach (string item in vendors.GetSubKeyNames())
                    {
                        using (RegistryKey key = vendors.OpenSubKey(item))
                        {
                            if (key == null) continue;
                            foreach (string valueName in new[] { "InstallPath", "InstallLocation", "Path" })
                            {
                                string value = key.GetValue(valueName) as string;
                                // Only non-empty rooted strings are kept; relative values and
                                // non-string registry values are ignored.
                                if (!string.IsNullOrEmpty(value) && Path.IsPathRooted(value)) candidates.Add(value);
                            }
                        }
                    }
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
        }
        // A root survives only if either host executable name exists directly inside it.
        return candidates.Where(root => File.Exists(Path.Combine(root, "Studio One.exe")) ||
            File.Exists(Path.Combine(root, "Studio Pro.exe"))).OrderBy(value => value, StringComparer.OrdinalIgnoreCase);
    }

    private static void ReportHost(StringBuilder report,
                                   string root,
                                   string roaming,
                                   IDictionary<string, string> expectedHashes)
    {
        // When both executables exist, the Studio Pro one is preferred.
        string exe = File.Exists(Path.Combine(root, "Studio Pro.exe")) ? Path.Combine(root, "Studio Pro.exe") : Path.Combine(root, "Studio One.exe");
        if (!File.Exists(exe))
        {
            report.AppendLine("[缺失] 宿主 EXE：" + root);
            return;
        }
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(exe);
        // The file major version decides the hash candidates, the settings folder and the MIDI
        // protocol prefix used later.
        int major = version.FileMajorPart;
        report.AppendLine("宿主：" + root + "，版本=" + version.FileVersion);
        // An out-of-range version is only flagged; the checks below still run with that major
        // number.
        if (major < 6 || major > 8) report.AppendLine("[未验证] 该宿主主版本不在 6/7/8 检查范围。");

        string control = Path.Combine(root, @"devices\Mackie\Control");
        string extender = Path.Combine(root, @"devices\Mackie\Control XT");
        // The shared base files are checked only in the Control folder.
        foreach (string shared in new[] { "MackieShared.js", "MackieShared.surface.xml", "MackieControl.device" })
            report.AppendLine((File.Exists(Path.Combine(control, shared)) ? "[就绪] " : "[缺失] ") + "宿主基础文件 " + shared);
        foreach (string patch in PatchNames)
        {
            // An XT file is read from the extender folder only if it exists there; otherwise the
            // Control folder path is used, so a file missing in both places is reported under the
            // Control path.
            string path = patch.StartsWith("MackieControlXT", StringComparison.Ordinal) && File.Exists(Path.Combine(extender, patch))
                ? Path.Combine(extender, patch) : Path.Combine(control, patch);
            ReportPatch(report, path, patch, major, expectedHashes);
        }

        // Major 8 uses the Fender folder name; any other major, including an out-of-range one such
        // as 9, builds a "Studio One N" path under the PreSonus folder.
        string settings = major == 8
            ? Path.Combine(roaming, @"Fender\Studio Pro 8\MusicDevices.settings")
            : Path.Combine(roaming, @"PreSonus\Studio One " + major + @"\MusicDevices.settings");
        // Wrapped separately so an unreadable or oversized settings file still lets the Remote and
        // plugin checks run.
        try { ReportSettings(report, settings, major); }
        catch (Exception ex) { report.AppendLine("[异常] 外部设备配置不可读：" + ex.Message); }
        // Remote settings are read from the same directory as MusicDevices.settings.
        ReportRemoteSettings(report, Path.GetDirectoryName(settings));

        string plugin = Path.Combine(root, @"Plugins\remoteservice.dll");
        // Only the presence of the plugin file is checked.
        report.AppendLine(File.Exists(plugin)
            ? "[具备] Remote 插件存在；启用状态和实际订阅需在宿主中确认，检查工具不连接 Remote。"
            : "[未检出] 标准路径的 Remote 插件；FX 功能可能需要启用/修复宿主 Remote 组件。");
    }

    private static void ReportPatch(StringBuilder report,
                                    string path,
                                    string name,
                                    int major,
                                    IDictionary<string, string> expectedHashes)
    {
        if (!File.Exists(path)) { report.AppendLine("[缺失] 兼容文件：" + path); return; }
        string text = File.ReadAllText(path);
        // Markers are ordinal substring tests: .js files need two marker strings, and the XML
        // files need three.
        bool marked = name.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
            ? text.Contains("sendS1MiniTrackInfo") && text.Contains("s1MiniReportVolume")
            : text.Contains("s1MiniTrackData") && text.Contains("s1MiniMonitorRead") && text.Contains("s1MiniVolume");
        // The hash is computed and printed even when markers are missing, so the report always
        // shows which file is installed.
        string actual = Hash(path);
        report.AppendLine((marked ? "[具备] " : "[缺失] ") + name + "：Mix 扩展标记=" + (marked ? "有" : "无") + "，SHA256=" + actual);
        if (expectedHashes == null || expectedHashes.Count == 0)
        {
            report.AppendLine("  [未校验] 未提供载荷清单，不能确认补丁与安装包完全一致。");
            return;
        }
        // Accepted manifest families: major 8 checks one8 and one7, major 6 checks one6 and one7,
        // and anything else checks only its own. Example: major 8 with MackieControl.js looks up
        // one8/MackieControl.js, one7/MackieControl.js and then the bare name; a match with any of
        // them counts.
        int[] candidates = major == 8 ? new[] { 8, 7 } : (major == 6 ? new[] { 6, 7 } : new[] { major });
        var expectedForUnit = new List<string>();
        foreach (int candidate in candidates)
        {
            string expected;
            if (expectedHashes.TryGetValue("one" + candidate + "/" + name, out expected)) expectedForUnit.Add(expected);
        }
        string legacyExpected;
        // A bare file-name entry in the manifest applies to every host version.
        if (expectedHashes.TryGetValue(name, out legacyExpected)) expectedForUnit.Add(legacyExpected);
        if (expectedForUnit.Count == 0)
        {
            report.AppendLine("  [未校验] 载荷清单无该宿主家族的文件条目。");
            return;
        }
        // The comparison ignores case, though both Hash and the parser already produce uppercase
        // hex.
        bool matched = expectedForUnit.Any(value =>
            string.Equals(value, actual, StringComparison.OrdinalIgnoreCase));
        report.AppendLine(matched
            ? "  [一致] 与本安装包的兼容载荷 SHA-256 匹配。"
            : "  [不一致] 与本安装包载荷不同，可能尚未安装或已被其他版本覆盖；请交由安装器兼容检查，勿直接覆盖未知版本。");
    }

    private static void ReportSettings(StringBuilder report, string path, int major)
    {
        report.AppendLine("外部设备配置：" + path);
        if (!File.Exists(path)) { report.AppendLine("[缺失] MusicDevices.settings 尚未生成或未配置。"); return; }
        // DTD processing is prohibited, no resolver is used, and input is capped at 2,097,152
        // characters; exceeding the cap throws, which ReportHost reports.
        XmlReaderSettings settings = new XmlReaderSettings();
        settings.DtdProcessing = DtdProcessing.Prohibit;
        settings.XmlResolver = null;
        settings.MaxCharactersInDocument = 2097152;
        XDocument document;
        using (XmlReader reader = XmlReader.Create(path, settings))
            document = XDocument.Load(reader);
        // The root is compared by local name with no namespace.
        if (document.Root == null || document.Root.Name != "Settings")
        {
            report.AppendLine("[异常] MusicDevices.settings 根元素不是 Settings。");
            return;
        }
        // This namespace is used only for the id attribute on UID elements; the other attributes
        // read here are unqualified.
        XNamespace ns = "https://ccl.dev/xml";
        XElement section = document.Root.Elements("Section").FirstOrDefault(item =>
            (string)item.Attribute("path") == "MusicDeviceList");
        XElement attributes = section == null ? null : section.Element("Attributes");
        XElement[] devices = attributes == null
            ? new XElement[0]
            : attributes.Elements("MusicDeviceDescription").ToArray();
        // Hosts 6 and 7 get the DirectMusic prefix; every other major, including 8, gets WinMidi.
        string protocol = major == 6 || major == 7 ? "DirectMusic" : "WinMidi";

        // Index 0 checks the main controller and index 1 the extender. Example: with major 8 and
        // index 1, receive is "WinMidi/Receive/S1EXT-in" and send is "WinMidi/Send/S1EXT-out".
        for (int index = 0; index < 2; index++)
        {
            string model = index == 0 ? ControlModel : ExtenderModel;
            string receive = protocol + "/Receive/" + Ports[index * 2];
            string send = protocol + "/Send/" + Ports[index * 2 + 1];
            XElement[] modelDevices = devices.Where(item =>
                item.Elements("UID").Any(uid =>
                    (string)uid.Attribute(ns + "id") == "modelID" &&
                    string.Equals((string)uid.Attribute("uid"), model, StringComparison.OrdinalIgnoreCase))).ToArray();
            XElement[] matching = modelDevices.Where(item =>
                string.Equals((string)item.Attribute("receivePortID"), receive, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((string)item.Attribute("sendPortID"), send, StringComparison.OrdinalIgnoreCase)).ToArray();
            string role = index == 0 ? "Control 主控" : "Control Extender 扩展";
            // Exactly one entry of this model with both ports correct is required; zero or several
            // are reported with both counts and skip the placement check.
            if (matching.Length != 1)
            {
                report.AppendLine("[缺失/冲突] " + role + "：正确端口映射条目=" + matching.Length +
                    "，该型号总条目=" + modelDevices.Length + "；应接收 " + receive + "，发送 " + send);
                continue;
            }
            XElement device = matching[0];
            string group = (string)device.Attribute("surfacePlacementGroup");
            // A missing order counts as "0", while a missing group never equals "1" and so is
            // never best.
            string order = (string)device.Attribute("surfacePlacementOrder") ?? "0";
            // Best placement means group "1" with order 0 for the controller and order 1 for the
            // extender.
            bool best = group == "1" && order == index.ToString(CultureInfo.InvariantCulture);
            // Duplicates count devices of any model, not just this one, that use the same receive
            // or send port.
            bool duplicate = devices.Any(item =>
                item != device && (string.Equals((string)item.Attribute("receivePortID"), receive, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals((string)item.Attribute("sendPortID"), send, StringComparison.OrdinalIgnoreCase)));
            report.AppendLine((best && !duplicate ? "[就绪] " : "[需调整] ") + role + "：端口映射正确，group=" + (group ?? "未设置") + "，order=" + order + (duplicate ? "，端口被其他设备重复占用" : "") + "；期望同组1，顺序" + index);
        }
        if (devices.Any(item => item.Elements("UID").Any(uid => (string)uid.Attribute(ns + "id") == "modelID" &&
            string.Equals((string)uid.Attribute("uid"), RemoteModel, StringComparison.OrdinalIgnoreCase))))
            report.AppendLine("[保留] 配置中已有 UCNET Remote 设备记录；该记录不是 Remote 服务启用依据，检查器不要求添加它。");
    }

    /// <summary>
    /// Each of the two files is read in its own try block; an absent file, a missing element or a
    /// value other than "0" or "1" leaves the result null and gives the unknown line.
    /// </summary>
    private static void ReportRemoteSettings(StringBuilder report, string settingsRoot)
    {
        report.AppendLine("Remote 服务配置（只读）：");
        string remote = null;
        string services = null;
        string remoteSettings = Path.Combine(settingsRoot, "remoteservice.settings");
        string host64Settings = Path.Combine(settingsRoot, @"x64\Services.settings");
        XNamespace ns = "https://ccl.dev/xml";
        try
        {
            if (File.Exists(remoteSettings))
            {
                XDocument document = ReadSettings(remoteSettings);
                // Walks Section path=Configuration, then Attributes, then PersistentAttributes
                // with namespaced id "values", then Attribute id=Remote.networkServerEnabled; a
                // missing step at any level yields null.
                XElement section = document.Root == null ? null : document.Root.Elements("Section")
                    .FirstOrDefault(item => (string)item.Attribute("path") == "Configuration");
                XElement attributes = section == null ? null : section.Element("Attributes");
                XElement values = attributes == null ? null : attributes.Elements("PersistentAttributes")
                    .FirstOrDefault(item => (string)item.Attribute(ns + "id") == "values");
                XElement attribute = values == null ? null : values.Elements("Attribute")
                    .FirstOrDefault(item => (string)item.Attribute("id") == "Remote.networkServerEnabled");
                remote = attribute == null ? null : (string)attribute.Attribute("value");
            }
            report.AppendLine(remote == "1"
                ? "[已启用] Remote.networkServerEnabled=1。"
                : (remote == "0" ? "[未启用] Remote 网络服务已关闭；如需 FX 联动，请在宿主中启用远程控制网络服务。" : "[未知] 未能从 remoteservice.settings 确认远程控制网络服务；请在宿主中检查。"));
        }
        catch (Exception ex) { report.AppendLine("[未知] Remote 网络配置不可读：" + ex.Message); }
        try
        {
            if (File.Exists(host64Settings))
            {
                XDocument document = ReadSettings(host64Settings);
                // The section is located by a fixed GUID path compared without case; its enabled
                // flag sits on the Attributes element itself.
                XElement section = document.Root == null ? null : document.Root.Elements("Section")
                    .FirstOrDefault(item => string.Equals((string)item.Attribute("path"),
                        "{B38B6E92-599F-42DF-B644-C07F0E0F64CF}", StringComparison.OrdinalIgnoreCase));
                XElement attributes = section == null ? null : section.Element("Attributes");
                services = attributes == null ? null : (string)attributes.Attribute("enabled");
            }
            report.AppendLine(services == "1"
                ? "[已启用] Remote Control Support enabled=1。"
                : (services == "0" ? "[未启用] Remote Control Support 已关闭；如需 FX 联动，请在宿主服务设置中启用。" : "[未知] 未能从 x64/Services.settings 确认 Remote Control Support；请在宿主中检查。"));
        }
        catch (Exception ex) { report.AppendLine("[未知] Remote 服务配置不可读：" + ex.Message); }
        report.AppendLine("上述值只确认保存的设置，不代表宿主当前已启动监听或已接受订阅；不自动改变网络服务偏好。");
    }

    /// <summary>
    /// Applies the same DTD, resolver and size limits as ReportSettings, so both settings readers
    /// reject the same inputs.
    /// </summary>
    private static XDocument ReadSettings(string path)
    {
        XmlReaderSettings settings = new XmlReaderSettings();
        settings.DtdProcessing = DtdProcessing.Prohibit;
        settings.XmlResolver = null;
        settings.MaxCharactersInDocument = 2097152;
        using (XmlReader reader = XmlReader.Create(path, settings))
            return XDocument.Load(reader);
    }

    // Strictly parses the installer SHA-256 index. Any malformed entry
    // rejects the entire index rather than silently weakening authenticity checks.
    private static IDictionary<string, string> ParseExpectedHashes(string text)
    {
        // Keys ignore case, so duplicate detection does too: "One8\MackieControl.js" and
        // "one8/mackiecontrol.js" collide after backslashes become slashes, and the whole manifest
        // is rejected.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Null or whitespace-only text gives an empty dictionary, which callers treat as no
        // manifest.
        if (String.IsNullOrWhiteSpace(text)) return result;
        // Splitting on both CR and LF with empty entries removed handles CRLF endings and blank
        // lines, but a line of only spaces trims to empty, fails the pattern and throws.
        foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // A line needs 64 hex digits, at least one space or tab, an optional '*' binary marker
            // and then the rest of the line as the path. Example: a line with 64 hex digits
            // followed by "  *one7/MackieControl.js" gives the key one7/MackieControl.js.
            Match match = Regex.Match(line.Trim(), @"\A([0-9a-fA-F]{64})[ \t]+\*?(.+)\z");
            if (!match.Success) throw new InvalidDataException("无效 SHA-256 行。");
            string payloadPath = match.Groups[2].Value.Replace('\\', '/');
            if (result.ContainsKey(payloadPath)) throw new InvalidDataException("重复的载荷路径：" + payloadPath);
            // Stored in uppercase to match the format Hash produces.
            result.Add(payloadPath, match.Groups[1].Value.ToUpperInvariant());
        }
        return result;
    }

    /// <summary>
    /// Returns 64 uppercase hex characters with no separators, the format of the manifest values.
    /// </summary>
    private static string Hash(string path)
    {
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// Sequential Unicode layout matching the MIDIINCAPSW structure; the name is a fixed
    /// 32-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InCaps
    {
        public ushort manufacturer;
        public ushort product;
        public uint version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string name;
        public uint support;
    }

    /// <summary>
    /// Sequential Unicode layout matching the MIDIOUTCAPSW structure, with the same 32-character
    /// name buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OutCaps
    {
        public ushort manufacturer;
        public ushort product;
        public uint version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string name;
        public ushort technology;
        public ushort voices;
        public ushort notes;
        public ushort channelMask;
        public uint support;
    }

    /// <summary>
    /// Seven 32-bit fields in the order of the SERVICE_STATUS structure; only currentState is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint serviceType;
        public uint currentState;
        public uint controlsAccepted;
        public uint win32ExitCode;
        public uint serviceSpecificExitCode;
        public uint checkPoint;
        public uint waitHint;
    }
}
