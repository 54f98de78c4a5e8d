using System;
using Microsoft.Win32;

internal static class MidiDriverSupport
{
    internal static bool RequiresRestart()
    {
        using (RegistryKey services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
        {
            if (services == null) return false;
            // Windows marks a service deleted while still in use with the DWORD DeleteFlag=1; its
            // key and driver go away only at the next restart. Names match as in
            // SetupDiagnostics.ReportLoopMidi.
            foreach (string name in services.GetSubKeyNames())
                if (name.IndexOf("virtualmidi", StringComparison.OrdinalIgnoreCase) >= 0)
                    using (RegistryKey service = services.OpenSubKey(name))
                    {
                        object flag = service == null ? null : service.GetValue("DeleteFlag");
                        if (flag is int && (int)flag == 1) return true;
                    }
        }
        return false;
    }
}
