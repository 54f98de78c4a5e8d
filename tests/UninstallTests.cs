/*
 * Tests the bundle uninstall and the owner context handed to the elevated helper, using a fake
 * runtime in place of Windows Installer. The fake Runtime records which products it ran, can keep
 * or drop a product after a run, and returns an exit code set per product. The other tests cover
 * the msiexec command line, encoding and decoding the owner context, matching the requesting
 * process, and install ownership.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class UninstallTests
{
    const string Loop = BundleUninstall.LoopProduct, Driver = BundleUninstall.DriverProduct;

    sealed class Runtime : IBundleUninstallRuntime
    {
        /// <summary>
        /// Installed answers ProductInstalled and Present answers ComponentPresent. Codes needs an
        /// entry for every product that RunMsi is called with, or the lookup throws.
        /// </summary>
        internal HashSet<string> Installed = new HashSet<string>(), Present = new HashSet<string>();
        internal Dictionary<string, int> Codes = new Dictionary<string, int>();
        internal bool KeepsProducts, RestartPending;
        internal List<string> Ran = new List<string>();
        public bool ProductInstalled(string productCode) { return Installed.Contains(productCode); }
        public bool ComponentPresent(string productCode) { return Present.Contains(productCode); }
        public bool DriverRestartPending() { return RestartPending; }
        public int RunMsi(string productCode, string componentName, out string logPath)
        {
            // Each run logs to a path named after the component, which the failed-result case
            // reads back.
            Ran.Add(productCode); logPath = "/logs/" + componentName + ".log";
            // Dropping the product mimics a successful removal; KeepsProducts leaves it installed
            // to test the check made after a run.
            if (!KeepsProducts) Installed.Remove(productCode);
            return Codes[productCode];
        }
    }

    static Runtime Both(int loopCode, int driverCode, bool keepsProducts = false)
    {
        return new Runtime { Installed = { Loop, Driver }, Codes = { { Loop, loopCode }, { Driver, driverCode } }, KeepsProducts = keepsProducts };
    }

    [Fact]
    public void RunMapsMsiExitCodesToTheBundleResult()
    {
        // The loop component's entry is present but its product is not installed, so Run fails
        // with 1638 before running anything.
        var orphan = new Runtime { Installed = { Driver }, Present = { Loop } };
        var result = BundleUninstall.Run(orphan);
        Assert.Equal(new object[] { false, 1638, "loopMIDI" }, new object[] { result.Succeeded, result.ExitCode, result.FailedComponent });
        Assert.Empty(orphan.Ran);

        // 3010 and 1641 are the restart-needed success codes; the bundle reports 3010 and a
        // restart, even though both products still show installed.
        result = BundleUninstall.Run(Both(3010, 1641, keepsProducts: true));
        Assert.Equal(new object[] { true, true, 3010 }, new object[] { result.Succeeded, result.RestartRequired, result.ExitCode });

        // 1605 (unknown product) and 1614 (product uninstalled) count as already gone, so the
        // result is success with 0.
        result = BundleUninstall.Run(Both(1605, 1614));
        Assert.Equal(new object[] { true, false, 0 }, new object[] { result.Succeeded, result.RestartRequired, result.ExitCode });

        // Exit 0 while the product is still installed is a failure with code 0, and the driver is
        // never run.
        var stillInstalled = Both(0, 0, keepsProducts: true);
        result = BundleUninstall.Run(stillInstalled);
        Assert.Equal(new object[] { false, 0, "loopMIDI" }, new object[] { result.Succeeded, result.ExitCode, result.FailedComponent });
        Assert.Equal(new[] { Loop }, stillInstalled.Ran);

        // A 1603 from the driver after a clean loop removal fails with the driver's name and its
        // log path.
        result = BundleUninstall.Run(Both(0, 1603));
        Assert.Equal(new object[] { false, 1603, "teVirtualMIDI", "/logs/teVirtualMIDI.log" }, new object[] { result.Succeeded, result.ExitCode, result.FailedComponent, result.LogPath });

        // With nothing installed but a driver restart pending, the result is success with 3010.
        result = BundleUninstall.Run(new Runtime { RestartPending = true });
        Assert.Equal(new object[] { true, true, 3010 }, new object[] { result.Succeeded, result.RestartRequired, result.ExitCode });
    }

    [Fact]
    public void MsiCommandLineIsBuiltOnlyForAKnownProductAndSafePaths()
    {
        string system = Path.Combine(Path.GetTempPath(), "System32"), log = Path.Combine(Path.GetTempPath(), "loopMIDI.log");
        var start = BundleUninstall.CreateMsiStartInfo(system, Loop, log);
        Assert.Equal(Path.Combine(system, "msiexec.exe"), start.FileName);
        // A silent removal with no restart and a verbose log flushed line by line, with the log
        // path quoted.
        Assert.Equal("/x " + Loop + " /qn /norestart /L*V! \"" + log + "\"", start.Arguments);
        Assert.False(start.UseShellExecute);
        // An unknown product code, a relative system folder, and a log path carrying a quote are
        // each refused.
        Assert.Throws<ArgumentException>(() => BundleUninstall.CreateMsiStartInfo(system, "{00000000-0000-0000-0000-000000000000}", log));
        Assert.Throws<ArgumentException>(() => BundleUninstall.CreateMsiStartInfo("System32", Loop, log));
        Assert.Throws<ArgumentException>(() => BundleUninstall.CreateMsiStartInfo(system, Loop, log + "\" /i x"));
    }

    static OwnerUninstallContext Owner()
    {
        return new OwnerUninstallContext { Brand = "obmetec", UserSid = "S-1-5-21-1-2-3-1001", InstallRoot = @"C:\Apps\obmetec", RequesterId = 4242, RequesterStartedUtcTicks = 638000000000000000, ExecutableSha256 = new string('a', 64) };
    }

    /// <summary>
    /// Asserts the text is present before replacing it, so a variant cannot silently leave the JSON
    /// unchanged.
    /// </summary>
    static string Reencode(string encoded, string from, string to)
    {
        string json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        Assert.Contains(from, json);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Replace(from, to)));
    }

    [Fact]
    public void ContextRoundTripsAndDecodeRefusesAnythingElse()
    {
        var decoded = OwnerUninstallContext.Decode(Owner().Encode());
        Assert.Equal(new object[] { "obmetec", "S-1-5-21-1-2-3-1001", 4242, 638000000000000000L, new string('a', 64), "obmetec" },
            new object[] { decoded.Brand, decoded.UserSid, decoded.RequesterId, decoded.RequesterStartedUtcTicks, decoded.ExecutableSha256, Path.GetFileName(decoded.InstallRoot) });

        string encoded = Owner().Encode();
        // Each variant changes one thing: a later schema, a root whose last folder is not the
        // brand, a SID with a leading zero, an upper-case hash, and text that is not base64.
        var refused = new[] {
            Reencode(encoded, "\"schema\":1", "\"schema\":2"),
            Reencode(encoded, @"C:\\Apps\\obmetec", @"C:\\Apps\\other"),
            Reencode(encoded, "S-1-5-21-1-2-3-1001", "S-1-5-21-01-2-3-1001"),
            Reencode(encoded, new string('a', 64), new string('A', 64)),
            "not base64!" };
        foreach (string text in refused) Assert.Throws<InvalidDataException>(() => OwnerUninstallContext.Decode(text));
    }

    [Fact]
    public void RequestMatchesOnlyTheSameProcessUserAndHelper()
    {
        const string helper = "/opt/obmetec/obmetec-uninstall.exe";
        string hash = new string('a', 64);
        // A fresh matching identity is built on each call, so every change below starts from one
        // that passes.
        Func<OwnerUninstallContext.ProcessIdentity> actual = () => new OwnerUninstallContext.ProcessIdentity { Id = 4242, StartedUtcTicks = 638000000000000000, UserSid = "S-1-5-21-1-2-3-1001", ExecutablePath = helper, ExecutableSha256 = hash };
        Assert.True(OwnerUninstallContext.RequestMatches(Owner(), "obmetec", actual(), helper, hash));
        var changes = new Action<OwnerUninstallContext.ProcessIdentity>[] {
            p => p.Id = 4243, p => p.StartedUtcTicks++, p => p.UserSid = "S-1-5-21-1-2-3-1002",
            p => p.ExecutableSha256 = new string('b', 64), p => p.ExecutablePath = "/opt/other/obmetec-uninstall.exe" };
        // Changing any one of id, start time, user, hash or path makes the request fail.
        foreach (var change in changes) { var p = actual(); change(p); Assert.False(OwnerUninstallContext.RequestMatches(Owner(), "obmetec", p, helper, hash)); }
        // The wrong brand, or an expected hash that differs, fails as well.
        Assert.False(OwnerUninstallContext.RequestMatches(Owner(), "dravinix", actual(), helper, hash));
        Assert.False(OwnerUninstallContext.RequestMatches(Owner(), "obmetec", actual(), helper, new string('b', 64)));
    }

    [Fact]
    public void OwnershipNeedsTheSameRootAndTheBrandsUninstaller()
    {
        string root = Path.Combine(Path.GetTempPath(), "Programs", "obmetec");
        string command = "\"" + Path.Combine(root, "obmetec-uninstall.exe") + "\" --uninstall";
        // A location with a trailing separator still counts as the same root; another brand's
        // uninstaller, a root elsewhere, or another brand name does not.
        Assert.True(InstallOwnership.IsActive("obmetec", root, root + Path.DirectorySeparatorChar, command));
        Assert.False(InstallOwnership.IsActive("obmetec", root, root, "\"" + Path.Combine(root, "dravinix-uninstall.exe") + "\" --uninstall"));
        Assert.False(InstallOwnership.IsActive("obmetec", root, Path.Combine(Path.GetTempPath(), "obmetec"), command));
        Assert.False(InstallOwnership.IsActive("other", root, root, command));
    }
}
