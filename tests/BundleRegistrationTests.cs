/*
 * Tests the grouping that hides two component uninstall entries under the local-machine Uninstall
 * key, and the restore that follows it. The constructor plants one entry with no SystemComponent
 * and one with the string "1". The tests check that Group writes DWORD 1 to both and keeps
 * records, and that Restore brings back the original values and kinds. They also check that a
 * write failing midway leaves everything as it was. Dispose removes both entries and the record
 * key.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// Mono's registry has one view, so each product's |32 and |64 entries share a key here.
public class BundleRegistrationTests : IDisposable
{
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    readonly WindowsBundleRegistrationStore store = new WindowsBundleRegistrationStore();

    public BundleRegistrationTests()
    {
        // loopMIDI has no SystemComponent; the driver has the string "1", which still counts as visible.
        Registry.LocalMachine.CreateSubKey(Uninstall + BundleUninstall.LoopProduct).Dispose();
        using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + BundleUninstall.DriverProduct)) key.SetValue("SystemComponent", "1", RegistryValueKind.String);
    }

    public void Dispose()
    {
        Registry.LocalMachine.DeleteSubKeyTree(Uninstall + BundleUninstall.LoopProduct, false);
        Registry.LocalMachine.DeleteSubKeyTree(Uninstall + BundleUninstall.DriverProduct, false);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Dravinix\S1MiniSetup\ComponentVisibility", false);
    }

    /// <summary>
    /// Reports kind None when the value is absent, since GetValueKind cannot be asked about a
    /// missing value.
    /// </summary>
    static object SystemComponent(string product, out RegistryValueKind kind)
    {
        using (var key = Registry.LocalMachine.OpenSubKey(Uninstall + product))
        {
            object value = key.GetValue("SystemComponent");
            kind = value == null ? RegistryValueKind.None : key.GetValueKind("SystemComponent");
            return value;
        }
    }

    /// <summary>
    /// No value on the loop entry, the driver's string "1" in its original kind, and no records
    /// left behind.
    /// </summary>
    void AssertOriginal()
    {
        RegistryValueKind kind;
        Assert.Null(SystemComponent(BundleUninstall.LoopProduct, out kind));
        Assert.Equal("1", SystemComponent(BundleUninstall.DriverProduct, out kind));
        Assert.Equal(RegistryValueKind.String, kind);
        Assert.False(BundleRegistration.HasRecords(store));
    }

    [Fact]
    public void GroupHidesBothEntriesAndRestoreBringsBackTheFirstRecordedValues()
    {
        BundleRegistration.Group(store);
        RegistryValueKind kind;
        foreach (var product in new[] { BundleUninstall.LoopProduct, BundleUninstall.DriverProduct })
        {
            // Both entries end as DWORD 1, so the driver's string "1" is replaced rather than left
            // as it was.
            Assert.Equal(1, SystemComponent(product, out kind));
            Assert.Equal(RegistryValueKind.DWord, kind);
        }
        Assert.True(BundleRegistration.HasRecords(store));
        // A rerun finds every entry hidden and keeps the records of the first run.
        BundleRegistration.Group(store);
        BundleRegistration.Restore(store);
        AssertOriginal();
    }

    [Fact]
    public void GroupFailingMidwayRollsBackEntriesAndRecords()
    {
        // FailAt = 2 lets the first component write through and throws on the second, so Group has
        // to undo a half-finished run.
        var failing = new FailingStore { Inner = store, FailAt = 2 };
        Assert.Throws<IOException>(() => BundleRegistration.Group(failing));
        AssertOriginal();
    }

    sealed class FailingStore : IBundleRegistrationStore
    {
        internal IBundleRegistrationStore Inner;
        internal int FailAt, writes;
        public BundleVisibilityValue ReadComponent(string entry) { return Inner.ReadComponent(entry); }
        /// <summary>
        /// Only component writes are counted; record writes pass straight through to Inner.
        /// </summary>
        public void WriteComponent(string entry, BundleVisibilityValue value) { if (++writes == FailAt) throw new IOException("write failed"); Inner.WriteComponent(entry, value); }
        public BundleVisibilityValue ReadRecord(string entry) { return Inner.ReadRecord(entry); }
        public void WriteRecord(string entry, BundleVisibilityValue value) { Inner.WriteRecord(entry, value); }
        public void DeleteRecord(string entry) { Inner.DeleteRecord(entry); }
    }
}
