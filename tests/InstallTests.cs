/*
 * Runs Program.Install against a temp Programs folder that holds an old console under the old
 * brand. The tests check migration, registration and retirement, and whether a pending migration
 * record is resumed or refused. A further test checks that InstallProgress drives the open
 * InstallWindow. Each instance builds its own tree, and Dispose removes it along with the Mix
 * entry, the loop entry and the visibility records.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallTests : IDisposable
{
    // The build output, not the shadow copy that the runner loads from.
    static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obmetec-Setup.exe");
    /// <summary>
    /// A GUID-named parent gives each test instance its own folder, and Dispose deletes that
    /// parent.
    /// </summary>
    readonly string programs = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obmetec-test-" + Guid.NewGuid().ToString("N"), "Programs")).FullName;
    string Root { get { return Path.Combine(programs, "obmetec"); } }
    string Pending { get { return Path.Combine(Root, ".install-state", "migration.json"); } }
    /// <summary>
    /// The old console's files that retirement must remove.
    /// </summary>
    static readonly string[] Controls = { "S1Mini.Rebuild.exe", "S1Mini.Rebuild.sha256", "dravinix-uninstall.exe" };

    public void Dispose()
    {
        Directory.Delete(Path.GetDirectoryName(programs), true);
        Registry.CurrentUser.DeleteSubKeyTree(Program.MixEntry, false);
        Registry.LocalMachine.DeleteSubKeyTree(LoopEntry, false);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Dravinix\S1MiniSetup\ComponentVisibility", false);
    }
    const string LoopEntry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + BundleUninstall.LoopProduct;

    /// <summary>
    /// Builds an old console in parent\dravinix. It holds the executable with its recorded hash,
    /// the uninstaller, an ini, update settings and a project: the inputs that migration copies or
    /// retires.
    /// </summary>
    static string OldConsole(string parent)
    {
        var old = Directory.CreateDirectory(Path.Combine(parent, "dravinix")).FullName;
        var exe = Path.Combine(old, "S1Mini.Rebuild.exe");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "S1Mini.Rebuild.exe"), exe);
        File.WriteAllText(Path.Combine(old, "S1Mini.Rebuild.sha256"), BrandInstallMigration.Hash(exe));
        // The old console's uninstaller is a copy of this program under the old brand's name.
        File.Copy(SetupExe, Path.Combine(old, "dravinix-uninstall.exe"));
        File.WriteAllText(Path.Combine(old, "dravinix.ini"), "[ui]\r\nscale=2\r\n");
        File.WriteAllText(Path.Combine(old, "dravinix.update-settings.json"), "{\"feedUrl\":\"https://kzt.dravinix.example/updates/latest.json\",\"channel\":\"stable\"}");
        Directory.CreateDirectory(Path.Combine(old, "Projects"));
        File.WriteAllText(Path.Combine(old, "Projects", "a.song"), "song");
        return old;
    }

    /// <summary>
    /// Installs with SetupExe as the running executable and a report callback that does nothing.
    /// </summary>
    void Install() { Program.Install(Root, SetupExe, (message, percent) => { }); }

    [Fact]
    public void InstallMigratesTheOldConsoleRegistersAndRetiresIt()
    {
        var old = OldConsole(programs);
        Registry.LocalMachine.CreateSubKey(LoopEntry).Dispose();
        Install();
        using (var key = Registry.LocalMachine.OpenSubKey(LoopEntry)) Assert.Equal(1, key.GetValue("SystemComponent"));
        Assert.Equal("[ui]\r\nscale=2\r\n", File.ReadAllText(Path.Combine(Root, "obmetec.ini")));
        // Migration rewrites the update feed to a path under the new brand.
        Assert.Contains("\"feedUrl\":\"https://kzt.dravinix.example/brands/obmetec/updates/latest.json\"", File.ReadAllText(Path.Combine(Root, "obmetec.update-settings.json")));
        Assert.Equal("song", File.ReadAllText(Path.Combine(Root, "Projects", "a.song")));
        Assert.All(Controls, name => Assert.False(File.Exists(Path.Combine(old, name))));
        Assert.False(File.Exists(Pending));
        Assert.Equal(BrandInstallMigration.Hash(SetupExe), BrandInstallMigration.Hash(Path.Combine(Root, "obmetec-uninstall.exe")));
        using (var key = Registry.CurrentUser.OpenSubKey(Program.MixEntry))
        {
            Assert.Equal("Mix 控制台", key.GetValue("DisplayName"));
            Assert.True(InstallOwnership.IsActive("obmetec", Root, key.GetValue("InstallLocation"), key.GetValue("UninstallString")));
        }
    }

    [Fact]
    public void ResumedRetirementFinishesOnlyOnceTheNewInstallIsComplete()
    {
        var old = OldConsole(programs);
        // The record is written before the uninstaller is moved away, so it still lists every
        // control.
        BrandInstallMigration.WritePending(Pending, BrandInstallMigration.ReadOwnedSource(old), new[] { old });
        // An earlier run retired one control and stopped.
        File.Move(Path.Combine(old, "dravinix-uninstall.exe"), Path.Combine(programs, "retired.exe"));
        // Root has no uninstaller yet, so the partial retirement is refused, with the record and
        // the old executable left in place.
        Assert.Throws<InvalidDataException>(() => Install());
        Assert.True(File.Exists(Pending));
        Assert.True(File.Exists(Path.Combine(old, "S1Mini.Rebuild.exe")));
        // Putting the uninstaller into Root is what lets the second run finish the retirement and
        // clear the record.
        Directory.CreateDirectory(Root);
        File.Copy(SetupExe, Path.Combine(Root, "obmetec-uninstall.exe"));
        Install();
        Assert.False(File.Exists(Pending));
        Assert.All(Controls, name => Assert.False(File.Exists(Path.Combine(old, name))));
    }

    [Fact]
    public void PendingRecordOutsideTheAllowedRootsOrWithAChangedControlIsRefusedAndKept()
    {
        // A console outside the one allowed sibling folder is refused, even though its record is
        // well formed.
        var elsewhere = OldConsole(Path.Combine(programs, "elsewhere"));
        BrandInstallMigration.WritePending(Pending, BrandInstallMigration.ReadOwnedSource(elsewhere), new[] { elsewhere });
        Assert.Throws<InvalidDataException>(() => Install());
        Assert.True(File.Exists(Pending));
        Assert.True(File.Exists(Path.Combine(elsewhere, "S1Mini.Rebuild.exe")));

        var old = OldConsole(programs);
        BrandInstallMigration.WritePending(Pending, BrandInstallMigration.ReadOwnedSource(old), new[] { old });
        // Altering a control after its record was written is refused too, and this happens before
        // the new uninstaller is copied.
        File.AppendAllText(Path.Combine(old, "dravinix-uninstall.exe"), "changed");
        Assert.Throws<InvalidDataException>(() => Install());
        Assert.True(File.Exists(Pending));
        Assert.False(File.Exists(Path.Combine(Root, "obmetec-uninstall.exe")));
    }

    [Fact]
    public void ProgressReachesTheOpenWindowAndRefusesAfterDispose()
    {
        // The window's controls are read through window.Invoke, on the thread that owns the form.
        var progress = new InstallProgress();
        var window = Application.OpenForms.OfType<InstallWindow>().Single();
        progress.Report("正在测试", 40);
        Assert.True((bool)window.Invoke((Func<bool>)(() => window.Controls.OfType<Label>().Single().Text == "正在测试" && window.Controls.OfType<ProgressBar>().Single().Value == 40)));
        progress.Dispose();
        // After Dispose, Report throws instead of reaching a closed window.
        Assert.Throws<InvalidOperationException>(() => progress.Report("关闭后", 50));
    }
}
