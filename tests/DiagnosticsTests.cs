/*
 * Checks SetupDiagnostics.BuildReport and the --diagnose command against a host tree built in a
 * fresh temp folder. The constructor writes the base device files, four patched files carrying the
 * Mix markers, and a device list that puts the control and the extender on their own ports. It
 * also writes two settings files that enable the remote options. Each test then rewrites one input
 * and looks for the matching status line in the report. Dispose deletes the whole folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// A Studio One 7 host laid out in a temp folder; this test assembly carries FileVersion 7.0.1.0.
public class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// Model IDs the tests place in the device list as the main control and the extender.
    /// </summary>
    const string Control = "{EE428900-E2B0-477A-B27C-2730D0F373B7}", Extender = "{A20A453D-ABCD-40FA-98B9-12125612CC29}";
    readonly string top = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obmetec-diag-" + Guid.NewGuid().ToString("N"))).FullName;
    string Host { get { return Path.Combine(top, "host"); } }
    string AppData { get { return Path.Combine(top, "appdata"); } }
    string Settings { get { return Path.Combine(AppData, "PreSonus", "Studio One 7"); } }

    public DiagnosticsTests()
    {
        var control = Directory.CreateDirectory(Path.Combine(Host, "devices", "Mackie", "Control")).FullName;
        // Copying the test assembly under the host executable's name gives the report's version
        // line a file to read.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obmetec-Setup.Tests.dll"), Path.Combine(Host, "Studio One.exe"));
        foreach (var name in new[] { "MackieShared.js", "MackieShared.surface.xml", "MackieControl.device" }) File.WriteAllText(Path.Combine(control, name), "base");
        // The scripts and surface files get the marker calls and elements that make the report
        // list each patch as present.
        foreach (var name in new[] { "MackieControl.js", "MackieControlXT.js" }) File.WriteAllText(Path.Combine(control, name), "sendS1MiniTrackInfo(); s1MiniReportVolume();");
        foreach (var name in new[] { "MackieControl.surface.xml", "MackieControlXT.surface.xml" }) File.WriteAllText(Path.Combine(control, name), "<s1MiniTrackData/><s1MiniMonitorRead/><s1MiniVolume/>");
        Directory.CreateDirectory(Path.Combine(Settings, "x64"));
        WriteDevices(Device(Control, "S1MCU-in", "S1MCU-out", 0) + Device(Extender, "S1EXT-in", "S1EXT-out", 1));
        File.WriteAllText(Path.Combine(Settings, "remoteservice.settings"), "<Settings xmlns:x=\"https://ccl.dev/xml\"><Section path=\"Configuration\"><Attributes><PersistentAttributes x:id=\"values\"><Attribute id=\"Remote.networkServerEnabled\" value=\"1\"/></PersistentAttributes></Attributes></Section></Settings>");
        File.WriteAllText(Path.Combine(Settings, "x64", "Services.settings"), "<Settings><Section path=\"{B38B6E92-599F-42DF-B644-C07F0E0F64CF}\"><Attributes enabled=\"1\"/></Section></Settings>");
    }

    public void Dispose() { Directory.Delete(top, true); }

    /// <summary>
    /// Builds one device entry from receive and send ports under the DirectMusic prefix, a
    /// placement order, and the model ID that ties it to a role.
    /// </summary>
    static string Device(string model, string receive, string send, int order)
    {
        return "<MusicDeviceDescription receivePortID=\"DirectMusic/Receive/" + receive + "\" sendPortID=\"DirectMusic/Send/" + send + "\" surfacePlacementGroup=\"1\" surfacePlacementOrder=\"" + order + "\"><UID x:id=\"modelID\" uid=\"" + model + "\"/></MusicDeviceDescription>";
    }

    /// <summary>
    /// The root element can be swapped so a test can check that any root other than Settings is
    /// refused.
    /// </summary>
    void WriteDevices(string devices, string root = "Settings")
    {
        File.WriteAllText(Path.Combine(Settings, "MusicDevices.settings"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + root + " xmlns:x=\"https://ccl.dev/xml\"><Section path=\"MusicDeviceList\"><Attributes>" + devices + "</Attributes></Section></" + root + ">");
    }

    /// <summary>
    /// The settings folder is passed in directly here, while the command-line path passes null and
    /// so depends on the environment.
    /// </summary>
    string Report(string manifest = null) { return SetupDiagnostics.BuildReport(Host, AppData, manifest); }

    string PatchHash() { return BrandInstallMigration.Hash(Path.Combine(Host, "devices", "Mackie", "Control", "MackieControl.js")); }

    [Fact]
    public void DiagnoseCommandReportsTheHostPatchesMappingsAndRemote()
    {
        // The console writer and the variable are saved so finally can restore them for later
        // tests.
        var output = new StringWriter(); var console = Console.Out; var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            // Mono's roaming application data folder follows XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData); Console.SetOut(output);
            Assert.Equal(0, Program.Main(new[] { "--diagnose", Host }));
        }
        finally { Console.SetOut(console); Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }
        string report = output.ToString();
        Assert.Contains("宿主：" + Host + "，版本=7.0.1.0", report);
        foreach (var patch in new[] { "MackieControl.js", "MackieControl.surface.xml", "MackieControlXT.js", "MackieControlXT.surface.xml" }) Assert.Contains("[具备] " + patch + "：", report);
        Assert.Contains("[就绪] Control 主控", report);
        Assert.Contains("[就绪] Control Extender 扩展", report);
        Assert.Contains("[已启用] Remote.networkServerEnabled=1", report);
        Assert.Contains("[已启用] Remote Control Support enabled=1", report);
        // A manifest file that cannot be read ends with the program's message box and 1603, not a crash.
        new Thread(() => { Form box; while ((box = Application.OpenForms.OfType<Form>().FirstOrDefault()) == null) Thread.Sleep(50); box.Invoke((Action)box.Close); }) { IsBackground = true }.Start();
        Assert.Equal(1603, Program.Main(new[] { "--diagnose", Host, Path.Combine(top, "missing.txt") }));
    }

    [Fact]
    public void ManifestMatchesByFamilyAndAMalformedOneStillLeavesTheHostReport()
    {
        // A manifest line is a hash, two spaces and a family path; the report pairs it with the
        // patch, prints the file's hash in upper case, and marks it consistent.
        Assert.Contains("MackieControl.js：Mix 扩展标记=有，SHA256=" + PatchHash().ToUpperInvariant() + Environment.NewLine + "  [一致]", Report(PatchHash() + "  one7/MackieControl.js"));
        // A different hash, written with a star before a backslash path, still pairs with the same
        // file but is reported as inconsistent.
        Assert.Contains("MackieControl.js：Mix 扩展标记=有，SHA256=" + PatchHash().ToUpperInvariant() + Environment.NewLine + "  [不一致]", Report(new string('0', 64) + " *one7\\MackieControl.js"));
        // Two malformed manifests are tried: a line that is not a hash line, and one family listed
        // twice with different case and slash. Each makes the report open with the parse error,
        // keep the host section, and treat the manifest as not given.
        foreach (var manifest in new[] { "not a hash line", PatchHash() + "  one7/MackieControl.js\n" + PatchHash() + "  ONE7\\MackieControl.js" })
        {
            string report = Report(manifest);
            Assert.StartsWith("[异常] 载荷 SHA-256 清单无法解析", report);
            Assert.Contains("宿主：" + Host, report);
            Assert.Contains("[未校验] 未提供载荷清单", report);
        }
    }

    [Fact]
    public void SettingsReportPortClashesDuplicatesAndUnreadableFiles()
    {
        // A third device of an unlisted model takes the control's receive port, so the control is
        // reported as needing adjustment.
        WriteDevices(Device(Control, "S1MCU-in", "S1MCU-out", 0) + Device(Extender, "S1EXT-in", "S1EXT-out", 1) + Device("{00000000-0000-0000-0000-000000000001}", "S1MCU-in", "Other-out", 0));
        Assert.Contains("[需调整] Control 主控", Report());
        // The extender listed twice yields two correct entries and is reported as missing or
        // conflicting.
        WriteDevices(Device(Control, "S1MCU-in", "S1MCU-out", 0) + Device(Extender, "S1EXT-in", "S1EXT-out", 1) + Device(Extender, "S1EXT-in", "S1EXT-out", 1));
        Assert.Contains("[缺失/冲突] Control Extender 扩展：正确端口映射条目=2", Report());
        WriteDevices("", "Preferences");
        Assert.Contains("[异常] MusicDevices.settings 根元素不是 Settings。", Report());
        // An unreadable remote settings file marks only the network option unknown; the support
        // flag, stored in another file, is still read.
        File.WriteAllText(Path.Combine(Settings, "remoteservice.settings"), "not xml");
        string report = Report();
        Assert.Contains("[未知] Remote 网络配置不可读", report);
        Assert.Contains("[已启用] Remote Control Support enabled=1", report);
    }
}
