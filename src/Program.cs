using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    internal const string Brand = "obmetec";
    // The Mix uninstall entry that InstallOwnership and OwnerUninstallContext.Require read.
    internal const string MixEntry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DravinixS1Mini";

    [STAThread]
    internal static int Main(string[] args)
    {
        try
        {
            // Diagnostics is read-only and opens no window of its own, so it answers before the
            // other commands; a manifest file that cannot be read fails with a message like them.
            if (args.Length >= 1 && args.Length <= 3 && args[0] == "--diagnose")
            {
                Console.Write(args.Length == 1 ? SetupDiagnostics.BuildReport() : SetupDiagnostics.BuildReport(args[1], null, args.Length == 3 ? File.ReadAllText(args[2]) : null));
                return 0;
            }
            if (args.Length == 0) return Install();
            if (args.Length == 1 && args[0] == "--uninstall") return Uninstall();
            if (args.Length == 3 && args[0] == "--midi-helper" && (args[1] == "remove" || args[1] == "keep")) return MidiHelper(args[1] == "remove", args[2]);
            throw new ArgumentException("无法识别的命令行参数。");
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "Mix 控制台", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1603; }
    }

    static int Install()
    {
        // OwnerUninstallContext.ConstrainedRoot needs the last folder of the root to be the brand.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Brand);
        using (var progress = new InstallProgress())
        {
            if (!progress.Confirm("Mix 控制台将安装到：\r\n" + root + "\r\n\r\n是否继续？")) return 1602;
            Install(root, Application.ExecutablePath, progress.Report);
            return 0;
        }
    }

    internal static void Install(string root, string executable, Action<string, int> report)
    {
        // Only the other brand's folder beside the new root may be an old console's root.
        string[] allowed = { Path.Combine(Path.GetDirectoryName(root), "dravinix") };
        string pending = Path.Combine(root, ".install-state", "migration.json"), uninstaller = Path.Combine(root, Brand + "-uninstall.exe");
        report("正在检查旧版控制台…", 10);
        // A record left by an interrupted run is resumed first; a partial retirement is finished
        // only once the uninstaller in root shows that the new install was completed.
        var source = BrandInstallMigration.ReadPending(pending, allowed, () => File.Exists(uninstaller)) ?? BrandInstallMigration.ReadOwnedSource(allowed[0]);
        BrandInstallMigration.WritePending(pending, source, allowed);
        report("正在迁移个人配置…", 30);
        BrandInstallMigration.CopyPersonalFiles(source, root, Brand);
        report("正在安装卸载程序…", 50);
        Directory.CreateDirectory(root);
        File.Copy(executable, uninstaller, true);
        using (var key = Registry.CurrentUser.CreateSubKey(MixEntry))
        { key.SetValue("DisplayName", "Mix 控制台"); key.SetValue("InstallLocation", root); key.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall"); }
        report("正在合并 MIDI 组件卸载入口…", 70);
        BundleRegistration.Group(new WindowsBundleRegistrationStore());
        // The old controls are retired only after the new install is complete, so an interrupted
        // run never leaves the user with no working console.
        report("正在退役旧版控制台…", 90);
        if (BrandInstallMigration.RetireControls(source)) BrandInstallMigration.ClearPending(pending, source);
        report("安装完成。", 100);
    }

    static int Uninstall()
    {
        string root = Path.GetDirectoryName(Application.ExecutablePath);
        bool removeMidi;
        using (var form = new BundleUninstallForm())
        {
            if (form.ShowDialog() != DialogResult.OK) return 1602;
            removeMidi = form.RemoveMidiComponents;
        }
        int code = 0;
        using (var progress = new BundleUninstallProgress())
        {
            progress.Show(); progress.Update();
            if (removeMidi || BundleRegistration.HasRecords(new WindowsBundleRegistrationStore()))
            {
                var start = new ProcessStartInfo(Application.ExecutablePath, "--midi-helper " + (removeMidi ? "remove" : "keep") + " " + OwnerUninstallContext.Capture(Brand, root)) { UseShellExecute = true, Verb = "runas" };
                // The helper's Require checks that this process is still alive, so it waits here
                // while the window keeps painting.
                using (var helper = Process.Start(start))
                {
                    while (!helper.WaitForExit(100)) Application.DoEvents();
                    code = helper.ExitCode;
                }
                // The Mix entry stays for a retry when the helper did not finish.
                if (code != 0 && code != 3010) return code;
            }
            Registry.CurrentUser.DeleteSubKeyTree(MixEntry, false);
        }
        MessageBox.Show(code == 3010 ? "Mix 控制台已卸载。请重新启动计算机以完成 MIDI 组件的移除。" : "Mix 控制台已卸载。", "卸载 Mix 控制台", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return code;
    }

    static int MidiHelper(bool remove, string context)
    {
        // Checked before anything shared is touched.
        OwnerUninstallContext.Require(Brand, context);
        var store = new WindowsBundleRegistrationStore();
        int code = 0;
        if (remove)
        {
            // MSI state 5 is installed, as in SetupDiagnostics.ProductDescription; the uninstall
            // key counts in either view.
            var result = BundleUninstall.Run(new WindowsBundleUninstallRuntime(product => SetupDiagnostics.MsiQueryProductState(product) == 5, product => store.ReadComponent(product + "|32").KeyExists || store.ReadComponent(product + "|64").KeyExists));
            if (!result.Succeeded)
            {
                MessageBox.Show(result.FailedComponent + " 卸载失败，代码 " + result.ExitCode + "。" + (result.LogPath == null ? "" : "\r\n详细日志：" + result.LogPath), "卸载 Mix 控制台", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The records stay. A failure never exits 0, which the uninstaller reads as done.
                return result.ExitCode == 0 ? 1603 : result.ExitCode;
            }
            code = result.ExitCode;
        }
        BundleRegistration.Restore(store);
        return code;
    }
}
