/*
 * Hides the uninstall entries of two bundled MIDI products under this setup's own entry and puts
 * them back later. It also uninstalls those products through Windows Installer, shows the
 * uninstall dialogs, checks whether a registered install belongs to this setup, and runs the
 * install progress window on its own thread. BundleRegistration.Group saves each entry's original
 * SystemComponent value as a record before setting the value to DWord 1. Restore writes the saved
 * value back and deletes the record. WindowsBundleRegistrationStore maps both onto HKLM, and
 * BundleUninstall.Run queries IBundleUninstallRuntime to uninstall the products one after another,
 * stopping at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Snapshot of one SystemComponent value: whether the product's uninstall key exists, whether the
/// value exists, and its registry kind and data.
/// </summary>
internal sealed class BundleVisibilityValue
{
    internal bool KeyExists, HasValue;
    internal RegistryValueKind Kind;
    internal object Value;
    /// <summary>
    /// Array data (binary and multi-string) is cloned so a saved snapshot never shares an array
    /// with a value written later; the other registry data types are boxed numbers or strings,
    /// which cannot be changed in place.
    /// </summary>
    internal BundleVisibilityValue Copy()
    {
        object copy = Value;
        byte[] bytes = copy as byte[]; if (bytes != null) copy = bytes.Clone();
        else { string[] strings = copy as string[]; if (strings != null) copy = strings.Clone(); }
        return new BundleVisibilityValue { KeyExists = KeyExists, HasValue = HasValue, Kind = Kind, Value = copy };
    }
}

internal static class BundleRegistration
{
    /// <summary>
    /// Each product code paired with a registry view suffix; these four strings are the only
    /// entries WindowsBundleRegistrationStore accepts.
    /// </summary>
    internal static readonly string[] Entries = {
        BundleUninstall.LoopProduct + "|32", BundleUninstall.LoopProduct + "|64",
        BundleUninstall.DriverProduct + "|32", BundleUninstall.DriverProduct + "|64" };
    /// <summary>
    /// Counts as hidden only for an existing DWord equal to 1; a string "1" or a DWord 2 is treated
    /// as visible, so Group overwrites it and Restore leaves it alone.
    /// </summary>
    static bool Hidden(BundleVisibilityValue value) { return value != null && value.KeyExists && value.HasValue && value.Kind == RegistryValueKind.DWord && value.Value is int && (int)value.Value == 1; }
    /// <summary>
    /// True while any entry still has a saved record, meaning a Group ran and no Restore has yet
    /// removed that record.
    /// </summary>
    internal static bool HasRecords(IBundleRegistrationStore store)
    {
        foreach (string entry in Entries) if (store.ReadRecord(entry) != null) return true; return false;
    }
    internal static void Group(IBundleRegistrationStore store)
    {
        if (store == null) throw new ArgumentNullException("store");
        var previous = new List<KeyValuePair<string, BundleVisibilityValue>>();
        var created = new List<string>();
        try
        {
            foreach (string entry in Entries) {
                BundleVisibilityValue before = store.ReadComponent(entry);
                // No uninstall key means the product is not registered in that view, so there is
                // nothing to hide or record.
                if (before == null || !before.KeyExists) continue;
                // A record is written only when none exists, so a repeated Group keeps the first
                // original value rather than the 1 it wrote; created lists the records this call
                // made, for rollback.
                if (store.ReadRecord(entry) == null) { store.WriteRecord(entry, before.Copy()); created.Add(entry); }
                // An already hidden value keeps its record but is not rewritten and not added to
                // previous, so a rollback never touches it.
                if (Hidden(before)) continue;
                previous.Add(new KeyValuePair<string,BundleVisibilityValue>(entry, before.Copy()));
                store.WriteComponent(entry, new BundleVisibilityValue { KeyExists = true, HasValue = true, Kind = RegistryValueKind.DWord, Value = 1 });
            }
        }
        catch(Exception failure)
        {
            var restoreFailures = new List<Exception>();
            // Undoes the writes in reverse order. Example: if hiding the third entry fails, the
            // second and then the first are restored.
            for (int i = previous.Count - 1; i >= 0; --i) {
                try { store.WriteComponent(previous[i].Key, previous[i].Value); }
                catch(Exception restoreFailure) { restoreFailures.Add(restoreFailure); }
            }
            // Records are deleted only when every value was restored; if any restore failed they
            // stay, so a later Restore can still finish the job.
            if (restoreFailures.Count == 0) foreach (string entry in created) { try { store.DeleteRecord(entry); } catch(Exception rollbackFailure) { restoreFailures.Add(rollbackFailure); } }
            // Both messages wrap the original failure; this first one also carries the rollback
            // failures and says the records were kept.
            if (restoreFailures.Count != 0) throw new IOException("合并卸载列表未完成，恢复记录已保留。请重新运行完整安装包。", new AggregateException(new Exception[] { failure, new AggregateException(restoreFailures) }));
            throw new IOException("合并卸载列表失败，已恢复本次修改。请重新运行完整安装包。", failure);
        }
    }
    /// <summary>
    /// Puts each recorded value back and deletes its record; HasRecords turns false once this
    /// succeeds for all entries.
    /// </summary>
    internal static void Restore(IBundleRegistrationStore store)
    {
        if (store == null) throw new ArgumentNullException("store");
        var failures = new List<Exception>();
        // Entries are handled independently, so a failure on one does not stop the others; all
        // failures are thrown together at the end.
        foreach (string entry in Entries) {
            try {
                // A malformed record throws InvalidDataException here; it is collected and the
                // record stays in place.
                BundleVisibilityValue previous = store.ReadRecord(entry); if (previous == null) continue;
                BundleVisibilityValue current = store.ReadComponent(entry);
                // Writes back only while the value is still the DWord 1 that Group set; if
                // something else changed it since, that newer value is kept. The record is deleted
                // either way.
                if (Hidden(current)) store.WriteComponent(entry, previous);
                store.DeleteRecord(entry);
            }
            catch(Exception exception) { failures.Add(exception); }
        }
        if (failures.Count != 0) throw new IOException("恢复 MIDI 组件卸载入口未完成，Mix 卸载入口与恢复记录已保留。请重试。", new AggregateException(failures));
    }
}

/// <summary>
/// A component is the SystemComponent value under a product's uninstall key; a record is the saved
/// original of that value.
/// </summary>
internal interface IBundleRegistrationStore
{
    BundleVisibilityValue ReadComponent(string entry);
    void WriteComponent(string entry, BundleVisibilityValue value);
    BundleVisibilityValue ReadRecord(string entry);
    void WriteRecord(string entry, BundleVisibilityValue value);
    void DeleteRecord(string entry);
}

internal sealed class WindowsBundleRegistrationStore : IBundleRegistrationStore
{
    /// <summary>
    /// UninstallRoot is opened under HKLM in the view named by the entry; RecordRoot is opened
    /// under HKLM in StateView.
    /// </summary>
    const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string RecordRoot = @"Software\Dravinix\S1MiniSetup\ComponentVisibility";
    /// <summary>
    /// Records always live in the native view, so 32-bit and 64-bit processes read and write the
    /// same records.
    /// </summary>
    static RegistryView StateView { get { return Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32; } }
    static void Entry(string entry, out string product, out RegistryView view)
    {
        // Rejecting anything outside Entries guarantees the split below yields a product code and
        // "32" or "64".
        if (Array.IndexOf(BundleRegistration.Entries, entry) < 0) throw new InvalidDataException("未知的 MIDI 卸载入口。");
        string[] parts = entry.Split('|'); product = parts[0];
        view = parts[1] == "64" ? RegistryView.Registry64 : RegistryView.Registry32;
    }
    static string RecordPath(string entry)
    {
        string product; RegistryView view; Entry(entry, out product, out view);
        // Example: entry "{X}|64" maps to RecordRoot followed by "\X-64".
        return RecordRoot + @"\" + product.Trim('{', '}') + "-" + (view == RegistryView.Registry64 ? "64" : "32");
    }
    public BundleVisibilityValue ReadComponent(string entry)
    {
        string product; RegistryView view; Entry(entry, out product, out view);
        // A 64-bit view does not exist on a 32-bit system, so this returns KeyExists false and
        // Group skips the entry.
        if (view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem) return new BundleVisibilityValue();
        using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (var key = hive.OpenSubKey(UninstallRoot + product, false)) {
            if (key == null) return new BundleVisibilityValue();
            return ReadComponentFields(key);
        }
    }
    internal static BundleVisibilityValue ReadComponentFields(RegistryKey key)
    {
        // The value name is checked first because GetValueKind needs an existing value, and an
        // absent value must be told apart from an empty one.
        bool has = Array.Exists(key.GetValueNames(), name => name.Equals("SystemComponent", StringComparison.OrdinalIgnoreCase));
        // DoNotExpandEnvironmentNames keeps expandable strings raw, so writing them back with the
        // same kind round-trips exactly.
        return new BundleVisibilityValue { KeyExists = true, HasValue = has, Kind = has ? key.GetValueKind("SystemComponent") : RegistryValueKind.None, Value = has ? key.GetValue("SystemComponent", null, RegistryValueOptions.DoNotExpandEnvironmentNames) : null };
    }
    public void WriteComponent(string entry, BundleVisibilityValue value)
    {
        string product; RegistryView view; Entry(entry, out product, out view);
        using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (var key = hive.OpenSubKey(UninstallRoot + product, true)) {
            // The key is opened for writing; a missing key means the product was removed between
            // the read and this write.
            if (key == null) throw new IOException("MIDI 组件卸载入口在处理时发生变化。");
            WriteComponentFields(key, value);
        }
    }
    internal static void WriteComponentFields(RegistryKey key, BundleVisibilityValue value)
    {
        // HasValue false restores the value's absence; passing false makes DeleteValue a no-op
        // when the value is already gone.
        if (value.HasValue) key.SetValue("SystemComponent", value.Value, value.Kind); else key.DeleteValue("SystemComponent", false);
        key.Flush();
    }
    public BundleVisibilityValue ReadRecord(string entry)
    {
        using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, StateView))
        using (var key = hive.OpenSubKey(RecordPath(entry), false)) return key == null ? null : ReadRecordFields(key);
    }
    internal static BundleVisibilityValue ReadRecordFields(RegistryKey key)
    {
        object schema = key.GetValue("Schema");
        // Schema must be DWord 1 and HadValue must be 0 or 1; anything else is rejected as
        // incomplete.
        if (!(schema is int) || (int)schema != 1 || !(key.GetValue("HadValue") is int) || ((int)key.GetValue("HadValue") != 0 && (int)key.GetValue("HadValue") != 1)) throw new InvalidDataException("MIDI 卸载列表恢复记录不完整。");
        bool had = (int)key.GetValue("HadValue") == 1;
        RegistryValueKind kind = RegistryValueKind.None; object value = null;
        if (had) {
            if (!(key.GetValue("ValueKind") is int) || !Enum.IsDefined(typeof(RegistryValueKind), (int)key.GetValue("ValueKind"))) throw new InvalidDataException("MIDI 卸载列表原值类型无效。");
            kind = (RegistryValueKind)(int)key.GetValue("ValueKind");
            value = key.GetValue("OriginalValue", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // The stored data must be present and have the kind named by ValueKind, so the
            // original can be written back unchanged.
            if (value == null || key.GetValueKind("OriginalValue") != kind) throw new InvalidDataException("MIDI 卸载列表原值缺失。");
        }
        // KeyExists is always true because a record is only made for an existing uninstall key.
        return new BundleVisibilityValue { KeyExists = true, HasValue = had, Kind = kind, Value = value };
    }
    public void WriteRecord(string entry, BundleVisibilityValue value)
    {
        string path = RecordPath(entry);
        using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, StateView))
        {
            // Refuses to overwrite an existing record, which would lose the first saved original.
            using (var existing = hive.OpenSubKey(path, false)) if (existing != null) throw new IOException("MIDI 卸载列表恢复记录已存在。");
            try { using (var key = hive.CreateSubKey(path)) WriteRecordFields(key, value); }
            catch { hive.DeleteSubKeyTree(path, false); throw; }
        }
    }
    internal static void WriteRecordFields(RegistryKey key, BundleVisibilityValue value)
    {
        key.SetValue("HadValue", value.HasValue ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("ValueKind", (int)value.Kind, RegistryValueKind.DWord);
        if (value.HasValue) key.SetValue("OriginalValue", value.Value, value.Kind);
        // Schema is written last; a write cut short leaves no Schema, and ReadRecordFields then
        // rejects the key.
        key.SetValue("Schema", 1, RegistryValueKind.DWord); key.Flush();
    }
    /// <summary>
    /// Passing false makes deleting a record that does not exist a no-op.
    /// </summary>
    public void DeleteRecord(string entry) { using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, StateView)) hive.DeleteSubKeyTree(RecordPath(entry), false); }
}

/// <summary>
/// ExitCode is the failing Windows Installer code, or 3010 or 0 on success depending on whether a
/// restart is needed.
/// </summary>
internal sealed class BundleUninstallResult
{
    internal bool Succeeded, RestartRequired;
    internal string FailedComponent, LogPath;
    internal int ExitCode;
}

internal static class BundleUninstall
{
    internal const string LoopProduct = "{DF96DB4C-DB0F-4CCF-9769-464BC9EA859F}", DriverProduct = "{2F802731-3731-453E-B30B-4381BEED22AC}";
    internal static BundleUninstallResult Run(IBundleUninstallRuntime runtime)
    {
        if (runtime == null) throw new ArgumentNullException("runtime");
        bool restart = false;
        var products = new[] { new KeyValuePair<string,string>(LoopProduct, "loopMIDI"), new KeyValuePair<string,string>(DriverProduct, "teVirtualMIDI") };
        // A product that is not registered while its component is still present cannot be
        // uninstalled, so the run fails with 1638 before anything is removed.
        foreach (var item in products)
            if (!runtime.ProductInstalled(item.Key) && runtime.ComponentPresent(item.Key)) return Failure(item.Value, 1638, null, false);
        // Products are removed in array order; a failure stops the loop, so the second product is
        // left in place when the first fails.
        foreach (var item in products) {
            if (!runtime.ProductInstalled(item.Key)) continue;
            string log; int code = runtime.RunMsi(item.Key, item.Value, out log);
            // 3010 and 1641 are the Windows Installer results for a required or an initiated
            // restart.
            bool pending = code == 3010 || code == 1641; restart |= pending;
            // 1605 and 1614 mean the product is unknown or already uninstalled. A result without a
            // pending restart must also leave the product gone; for example, code 0 while
            // ProductInstalled is still true fails with code 0.
            if (!(code == 0 || code == 1605 || code == 1614 || pending) || (!pending && runtime.ProductInstalled(item.Key))) return Failure(item.Value, code, log, restart);
        }
        // A restart flagged by either uninstall is kept even if the driver check says none is
        // pending.
        restart |= runtime.DriverRestartPending();
        return new BundleUninstallResult { Succeeded = true, RestartRequired = restart, ExitCode = restart ? 3010 : 0 };
    }
    static BundleUninstallResult Failure(string component, int exitCode, string log, bool restart) { return new BundleUninstallResult { Succeeded = false, RestartRequired = restart, FailedComponent = component, ExitCode = exitCode, LogPath = log }; }
    internal static ProcessStartInfo CreateMsiStartInfo(string systemDirectory, string productCode, string logPath)
    {
        if (productCode != LoopProduct && productCode != DriverProduct) throw new ArgumentException("未知的 MIDI 卸载组件。", "productCode");
        if (string.IsNullOrWhiteSpace(systemDirectory) || !Path.IsPathRooted(systemDirectory)) throw new ArgumentException("系统路径无效。", "systemDirectory");
        // The log path is placed inside quotes in the argument string, so quotes and line breaks
        // would break the command line and are refused.
        if (string.IsNullOrWhiteSpace(logPath) || !Path.IsPathRooted(logPath) || logPath.IndexOf('"') >= 0 || logPath.IndexOf('\r') >= 0 || logPath.IndexOf('\n') >= 0) throw new ArgumentException("卸载日志路径无效。", "logPath");
        // /x uninstalls the product, /qn runs with no UI, /norestart suppresses reboots, and /L*V!
        // writes a verbose log flushed after each line.
        return new ProcessStartInfo(Path.Combine(systemDirectory, "msiexec.exe"), "/x " + productCode + " /qn /norestart /L*V! \"" + logPath + "\"") { UseShellExecute = false, CreateNoWindow = true };
    }
}

internal interface IBundleUninstallRuntime
{
    bool ProductInstalled(string productCode);
    bool ComponentPresent(string productCode);
    bool DriverRestartPending();
    int RunMsi(string productCode, string componentName, out string logPath);
}

internal sealed class WindowsBundleUninstallRuntime : IBundleUninstallRuntime
{
    readonly Func<string, bool> productInstalled, componentPresent;
    /// <summary>
    /// Created on the first RunMsi and reused afterwards, so both products log into the same
    /// folder.
    /// </summary>
    string logRoot;
    internal WindowsBundleUninstallRuntime(Func<string,bool> productInstalled, Func<string,bool> componentPresent)
    { this.productInstalled = productInstalled ?? throw new ArgumentNullException("productInstalled"); this.componentPresent = componentPresent ?? throw new ArgumentNullException("componentPresent"); }
    public bool ProductInstalled(string productCode) { return productInstalled(productCode); }
    public bool ComponentPresent(string productCode) { return componentPresent(productCode); }
    public bool DriverRestartPending() { return MidiDriverSupport.RequiresRestart(); }
    public int RunMsi(string productCode, string componentName, out string logPath)
    {
        // The folder name combines the local time with the first 8 hex digits of a new Guid, so
        // two runs within the same second still get separate folders.
        if (logRoot == null) { logRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MixConsole", "SetupLogs", "uninstall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0,8)); Directory.CreateDirectory(logRoot); }
        // Only the two known names are accepted, since the name becomes the log file name.
        if (componentName != "loopMIDI" && componentName != "teVirtualMIDI") throw new ArgumentException("未知的 MIDI 组件名称。");
        logPath = Path.Combine(logRoot, componentName + ".log");
        // Blocks until msiexec exits; any failure, including failing to start it, is rethrown with
        // the log path attached.
        try { using (Process process = Process.Start(BundleUninstall.CreateMsiStartInfo(Environment.GetFolderPath(Environment.SpecialFolder.System), productCode, logPath))) { if (process == null) throw new IOException("无法启动 Windows Installer。"); process.WaitForExit(); return process.ExitCode; } }
        catch(Exception exception) { throw new IOException(componentName + " 卸载未完成：" + exception.Message + "\r\n详细日志：" + logPath, exception); }
    }
}

/// <summary>
/// Dialog that asks whether to uninstall; the caller reads RemoveMidiComponents after the dialog
/// closes with OK.
/// </summary>
internal sealed class BundleUninstallForm : Form
{
    readonly CheckBox removeMidi;
    internal bool RemoveMidiComponents { get { return removeMidi.Checked; } }
    internal BundleUninstallForm()
    {
        Text = "卸载 Mix 控制台";
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi; Font = new System.Drawing.Font("Microsoft YaHei UI", 9.25f);
        ClientSize = new System.Drawing.Size(488, 280); BackColor = System.Drawing.Color.FromArgb(27,34,44); ForeColor = System.Drawing.Color.FromArgb(235,243,252);
        Controls.Add(new Label { Text = "一次卸载整套组件", Font = new System.Drawing.Font(Font.FontFamily, 15f, System.Drawing.FontStyle.Bold), Left = 24, Top = 20, Width = 435, Height = 32 });
        Controls.Add(new Label { Text = "移除 Mix 控制台，并恢复本安装器记录的宿主设备改动。", Left = 25, Top = 62, Width = 435, Height = 42 });
        removeMidi = new CheckBox { Text = "同时卸载 loopMIDI 和虚拟 MIDI 驱动", Checked = true, Left = 26, Top = 108, Width = 436, Height = 28, UseVisualStyleBackColor = false };
        Controls.Add(removeMidi);
        Controls.Add(new Label { Text = "如其他控制软件仍需使用 MIDI 组件，可以取消勾选。\r\n个人配置、Projects 和自定义背景会保留。", Left = 46, Top = 144, Width = 414, Height = 47, ForeColor = System.Drawing.Color.FromArgb(165,181,201) });
        Button remove = new Button { Text = "卸载", Left = 268, Top = 220, Width = 94, Height = 36, DialogResult = DialogResult.OK, BackColor = System.Drawing.Color.FromArgb(194,63,79), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
        Button cancel = new Button { Text = "取消", Left = 374, Top = 220, Width = 90, Height = 36, DialogResult = DialogResult.Cancel, BackColor = System.Drawing.Color.FromArgb(48,61,78), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
        // Cancel is both the Escape button and the initial focus, so pressing Enter or Escape
        // without choosing cancels the uninstall.
        remove.FlatAppearance.BorderSize = cancel.FlatAppearance.BorderSize = 0; Controls.Add(remove); Controls.Add(cancel); CancelButton = cancel; ActiveControl = cancel;
    }
}

/// <summary>
/// Busy dialog with no control box, so the user cannot close it; the marquee bar shows activity
/// without a percentage.
/// </summary>
internal sealed class BundleUninstallProgress : Form
{
    internal BundleUninstallProgress()
    {
        Text = "Mix 控制台 · 正在卸载"; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; ControlBox = false; ShowInTaskbar = true;
        AutoScaleMode = AutoScaleMode.Dpi; Font = new System.Drawing.Font("Microsoft YaHei UI", 9.25f);
        ClientSize = new System.Drawing.Size(438, 130); BackColor = System.Drawing.Color.FromArgb(27,34,44); ForeColor = System.Drawing.Color.FromArgb(235,243,252);
        Controls.Add(new Label { Text = "正在移除所选组件，请稍候…", Left = 22, Top = 23, Width = 393, Height = 30 });
        Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Left = 22, Top = 70, Width = 393, Height = 18 });
    }
}

internal static class InstallOwnership
{
    /// <summary>
    /// True only for one of the two brands when the registered root matches expectedRoot and the
    /// uninstall command is exactly the quoted uninstaller in that root followed by --uninstall.
    /// Example: expected "C:\App\" and brand obmetec require the command
    /// "\"C:\App\obmetec-uninstall.exe\" --uninstall".
    /// </summary>
    internal static bool IsActive(string brand, string expectedRoot, object registeredRoot, object registeredUninstall)
    {
        if (brand != "dravinix" && brand != "obmetec") return false;
        string recordedRoot = registeredRoot as string; if (recordedRoot == null) return false;
        string recordedCommand = registeredUninstall as string; if (recordedCommand == null) return false;
        try {
            if (!Path.IsPathRooted(expectedRoot) || !Path.IsPathRooted(recordedRoot)) return false;
            // Trailing separators are trimmed so "C:\App\" and "C:\App" compare equal.
            string root = Path.GetFullPath(expectedRoot).TrimEnd(Path.DirectorySeparatorChar);
            string recorded = Path.GetFullPath(recordedRoot).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(root, recorded, StringComparison.OrdinalIgnoreCase)) return false;
            string expectedCommand = "\"" + Path.Combine(root, brand + "-uninstall.exe") + "\" --uninstall";
            return string.Equals(recordedCommand, expectedCommand, StringComparison.OrdinalIgnoreCase);
        } catch(ArgumentException) { return false; } catch(NotSupportedException) { return false; } catch(PathTooLongException) { return false; }
    }
}

/// <summary>
/// Runs the install window with its own message loop on a background STA thread; Report, ReportScan
/// and Confirm marshal onto that thread and block until the call finishes.
/// </summary>
internal sealed class InstallProgress : IDisposable
{
    readonly System.Threading.Thread thread;
    InstallWindow window;
    Exception initializationError;
    int disposed;
    /// <summary>
    /// Set when the window is first shown, or when Run exits for any reason.
    /// </summary>
    readonly System.Threading.ManualResetEventSlim ready = new System.Threading.ManualResetEventSlim();
    public InstallProgress()
    {
        thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "Mix installation interface" };
        thread.SetApartmentState(System.Threading.ApartmentState.STA); thread.Start();
        // On timeout the instance is marked disposed, so a window that appears later closes itself
        // in its Shown handler.
        if (!ready.Wait(15000)) { System.Threading.Interlocked.Exchange(ref disposed, 1); throw new InvalidOperationException("安装界面未能及时打开，请重新运行安装程序。"); }
        if (initializationError != null) throw new InvalidOperationException("无法打开安装界面。", initializationError);
        // Covers a window that was shown and then closed before the constructor resumed.
        if (window == null || window.IsDisposed) throw new InvalidOperationException("安装界面已关闭。");
    }
    void Run()
    {
        try {
            using (var view = new InstallWindow(typeof(InstallProgress).Assembly.GetName().Version)) {
                window = view;
                view.Shown += (sender, args) => {
                    ready.Set();
                    // Dispose may already have run, after a constructor timeout or from another
                    // thread, before the window appeared.
                    if (System.Threading.Volatile.Read(ref disposed) != 0) view.FinishAndClose();
                };
                Application.Run(view);
            }
        } catch(Exception exception) { initializationError = exception; }
        finally { ready.Set(); }
    }
    public void Report(string message, int percent) { Invoke(delegate { window.Report(message, percent); }); }
    public void ReportScan(int finished, int total, string path, int visited, int racks) { Invoke(delegate { window.ReportScan(finished, total, path, visited, racks); }); }
    public bool Confirm(string message)
    {
        ThrowIfUnavailable();
        // Runs the confirmation on the UI thread and returns its answer to the calling thread.
        return (bool)window.Invoke((Func<bool>)delegate { return window.ConfirmInstallation(message); });
    }
    void Invoke(Action action)
    {
        ThrowIfUnavailable();
        window.Invoke(action);
    }
    void ThrowIfUnavailable()
    {
        if (System.Threading.Volatile.Read(ref disposed) != 0 || window == null || window.IsDisposed) throw new InvalidOperationException("安装界面已关闭。");
    }
    public void Dispose()
    {
        // Only the first call goes on; later calls return at once.
        if (System.Threading.Interlocked.Exchange(ref disposed, 1) != 0) return;
        var current = window;
        if (current != null && !current.IsDisposed && current.IsHandleCreated) {
            // BeginInvoke avoids waiting on the UI thread; it throws InvalidOperationException if
            // the window handle is already gone.
            try { current.BeginInvoke((Action)current.FinishAndClose); }
            catch(InvalidOperationException) { }
        }
        // Join is skipped on the UI thread itself, where it could never finish; ready is disposed
        // only once the thread has ended, since Run still sets it.
        if (!ReferenceEquals(System.Threading.Thread.CurrentThread, thread) && thread.Join(10000)) ready.Dispose();
    }
}
