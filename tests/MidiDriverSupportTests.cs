/*
 * Checks that RequiresRestart is true only when a service whose name contains virtualmidi carries
 * DeleteFlag 1. A matching service without the flag, or a flagged service with another name,
 * leaves it false. The assembly attribute stops tests from running in parallel, so tests that
 * write the same registry keys, the console or environment variables never overlap.
 */
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MidiDriverSupportTests
{
    [Fact]
    public void RequiresRestartOnlyForAVirtualMidiServiceMarkedForDeletion()
    {
        const string services = @"SYSTEM\CurrentControlSet\Services\";
        try
        {
            using (var key = Registry.LocalMachine.CreateSubKey(services + "TeVirtualMIDITest")) key.SetValue("Start", 3, RegistryValueKind.DWord);
            using (var key = Registry.LocalMachine.CreateSubKey(services + "OtherDriverTest")) key.SetValue("DeleteFlag", 1, RegistryValueKind.DWord);
            Assert.False(MidiDriverSupport.RequiresRestart());
            using (var key = Registry.LocalMachine.CreateSubKey(services + "TeVirtualMIDITest")) key.SetValue("DeleteFlag", 1, RegistryValueKind.DWord);
            Assert.True(MidiDriverSupport.RequiresRestart());
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(services + "TeVirtualMIDITest", false);
            Registry.LocalMachine.DeleteSubKeyTree(services + "OtherDriverTest", false);
        }
    }
}
