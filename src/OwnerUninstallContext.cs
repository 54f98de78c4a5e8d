/*
 * Builds, transports and later verifies a record of who asked for an uninstall, so shared MIDI
 * components are only modified when that request still holds. Capture records the running
 * process's id, start time, user SID, executable hash and a brand-constrained install root, then
 * Encode turns it into Base64 JSON. Require reverses this. It decodes the record and reads the
 * live process with that id through Win32 calls. It then demands that the process, user and
 * executable all match the running helper, that the install root has no links, and that the user's
 * uninstall registry entry still points at this install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Microsoft.Win32;

using System.Web.Script.Serialization;

internal sealed class OwnerUninstallContext
{
    /// <summary>
    /// Values carried between Capture and Require; Decode fills them only after every field passes
    /// its type and range checks.
    /// </summary>
    internal string Brand, UserSid, InstallRoot, ExecutableSha256;
    internal int RequesterId;
    internal long RequesterStartedUtcTicks;
    /// <summary>
    /// Win32 imports used only by ReadProcessIdentity to inspect another process by id.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetProcessTimes(IntPtr process, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool GetTokenInformation(IntPtr token, int information, IntPtr buffer, int length, out int needed);
    internal static bool ConstrainedRoot(string brand, string value)
    {
        // Shape rules: drive letter, colon, separator, and no later colon, so "C:\x\obmetec"
        // passes while "\\srv\obmetec" and "C:\a:b\obmetec" fail.
        if ((brand != "dravinix" && brand != "obmetec") || string.IsNullOrWhiteSpace(value) || value.Length < 4 || !char.IsLetter(value[0]) || value[1] != ':' || value[2] != '\\' && value[2] != '/' || value.IndexOf(':',2) >= 0) return false;
        // The final folder name must equal the brand, e.g. C:\Apps\obmetec\ passes and
        // C:\Apps\other fails.
        try { return string.Equals(Path.GetFileName(Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), brand, StringComparison.OrdinalIgnoreCase); } catch(ArgumentException) { return false; } catch(NotSupportedException) { return false; } catch(PathTooLongException) { return false; }
    }
    internal string Encode()
    {
        // Ticks are written as a string because Decode accepts them only as a string it parses
        // back to long; requesterId stays numeric since Decode requires an int.
        var payload=new Dictionary<string,object>{{"schema",1},{"brand",Brand},{"userSid",UserSid},{"installRoot",InstallRoot},{"requesterId",RequesterId},{"requesterStartedUtcTicks",RequesterStartedUtcTicks.ToString()},{"executableSha256",ExecutableSha256}};
        // UTF-8 without a BOM, then Base64, so the JSON travels as a single plain token.
        return Convert.ToBase64String(new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(payload)));
    }
    internal static OwnerUninstallContext Decode(string encoded)
    {
        // Input is capped at 65536 characters, and decoded bytes at 32768, before any parsing.
        if (string.IsNullOrEmpty(encoded) || encoded.Length > 65536) throw new InvalidDataException("卸载授权上下文缺失或过大。");
        // Base64, strict UTF-8 decoding, SID parsing and serializer failures are all rewrapped as
        // InvalidDataException, so callers handle one exception type.
        try
        {
            byte[] bytes=Convert.FromBase64String(encoded); if (bytes.Length>32768) throw new InvalidDataException("卸载授权上下文过大。");
            var serializer=new JavaScriptSerializer {MaxJsonLength=32768,RecursionLimit=8};
            // The strict UTF8Encoding throws on invalid bytes rather than substituting. Any JSON
            // that is not an object yields null and is rejected next.
            var payload=serializer.DeserializeObject(new UTF8Encoding(false,true).GetString(bytes)) as Dictionary<string,object>; object schema,brand,userSid,installRoot,requesterId,startedTicks,hash; long ticks;
            // Every field is mandatory and type-checked: schema must be exactly 1, requesterId
            // positive, ticks a positive parsable long, the root must pass ConstrainedRoot, and
            // the hash exactly 64 lowercase hex digits.
            if (payload==null || !payload.TryGetValue("schema",out schema) || !(schema is int) || (int)schema!=1 || !payload.TryGetValue("brand",out brand) || !(brand is string) || !payload.TryGetValue("userSid",out userSid) || !(userSid is string) || !payload.TryGetValue("installRoot",out installRoot) || !(installRoot is string) || !ConstrainedRoot((string)brand,(string)installRoot) || !payload.TryGetValue("requesterId",out requesterId) || !(requesterId is int) || (int)requesterId<=0 || !payload.TryGetValue("requesterStartedUtcTicks",out startedTicks) || !(startedTicks is string) || !long.TryParse((string)startedTicks,out ticks) || ticks<=0 || !payload.TryGetValue("executableSha256",out hash) || !(hash is string) || !Regex.IsMatch((string)hash,@"\A[0-9a-f]{64}\z")) throw new InvalidDataException("卸载授权上下文无效。");
            // The SID must already be in canonical form; a lowercase "s-1-5-…" parses but differs
            // after canonicalisation, so it is rejected.
            string canonicalSid=new SecurityIdentifier((string)userSid).Value; if (!string.Equals(canonicalSid,(string)userSid,StringComparison.Ordinal)) throw new InvalidDataException("卸载授权用户无效。");
            // The root is normalised and stripped of trailing separators here, whereas Capture
            // stores it unstripped.
            return new OwnerUninstallContext {Brand=(string)brand,UserSid=canonicalSid,InstallRoot=Path.GetFullPath((string)installRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),RequesterId=(int)requesterId,RequesterStartedUtcTicks=ticks,ExecutableSha256=(string)hash};
        }
        catch(FormatException ex) { throw new InvalidDataException("卸载授权上下文编码无效。", ex); }
        catch(ArgumentException ex) { throw new InvalidDataException("卸载授权上下文无效。", ex); }
        catch(InvalidOperationException ex) { throw new InvalidDataException("卸载授权上下文无效。", ex); }
    }
    internal static string Capture(string brand,string root)
    {
        if (!ConstrainedRoot(brand,root)) throw new InvalidDataException("卸载安装目录无效。");
        using (var process=Process.GetCurrentProcess()) using (var identity=WindowsIdentity.GetCurrent())
        {
            if (identity.User==null) throw new InvalidOperationException("无法确认卸载用户。");
            // StartTime is local, so it is converted to UTC ticks to equal ReadProcessIdentity's
            // FromFileTimeUtc value for the same process.
            var owner=new OwnerUninstallContext {Brand=brand,UserSid=identity.User.Value,InstallRoot=Path.GetFullPath(root),RequesterId=process.Id,RequesterStartedUtcTicks=process.StartTime.ToUniversalTime().Ticks,ExecutableSha256=BrandInstallMigration.Hash(Application.ExecutablePath)};
            return owner.Encode();
        }
    }
    internal static bool RequestMatches(OwnerUninstallContext owner,string brand,ProcessIdentity actual,string helperPath,string helperHash)
    {
        // Id plus start time guards against a reused process id. The hash must match both the live
        // requester and the running helper, so both run identical executable contents.
        if (owner==null || actual==null || owner.Brand!=brand || !ConstrainedRoot(brand,owner.InstallRoot) || owner.RequesterId!=actual.Id || owner.RequesterStartedUtcTicks!=actual.StartedUtcTicks || !string.Equals(owner.UserSid,actual.UserSid,StringComparison.Ordinal) || owner.ExecutableSha256!=actual.ExecutableSha256 || owner.ExecutableSha256!=helperHash) return false;
        // Finally both must be the same executable path, compared case-insensitively; malformed
        // paths count as a mismatch.
        try { return string.Equals(Path.GetFullPath(actual.ExecutablePath),Path.GetFullPath(helperPath),StringComparison.OrdinalIgnoreCase); } catch(ArgumentException) { return false; } catch(NotSupportedException) { return false; } catch(PathTooLongException) { return false; }
    }
    internal static bool OwnsOriginalRegistration(OwnerUninstallContext owner,object registeredRoot,object registeredCommand)
    {
        // Registry values may be null when the uninstall key is absent and are passed on unchanged
        // to InstallOwnership.IsActive.
        return owner!=null && ConstrainedRoot(owner.Brand,owner.InstallRoot) && InstallOwnership.IsActive(owner.Brand,owner.InstallRoot,registeredRoot,registeredCommand);
    }
    /// <summary>
    /// Returns normally only when every check passes; each failure throws before anything is
    /// modified.
    /// </summary>
    internal static void Require(string brand,string encoded)
    {
        var owner=Decode(encoded); var actual=ReadProcessIdentity(owner.RequesterId);
        if (!RequestMatches(owner,brand,actual,Application.ExecutablePath,BrandInstallMigration.Hash(Application.ExecutablePath))) throw new InvalidOperationException("卸载授权用户或启动进程已改变，未修改共享MIDI组件。");
        BrandInstallMigration.RejectLinks(owner.InstallRoot);
        // Reads under HKEY_USERS by the recorded SID, so it inspects the requesting user's entry;
        // a missing key gives null values, which fail the ownership check.
        using (var uninstall=Registry.Users.OpenSubKey(owner.UserSid+@"\Software\Microsoft\Windows\CurrentVersion\Uninstall\DravinixS1Mini"))
            if (!OwnsOriginalRegistration(owner,uninstall==null?null:uninstall.GetValue("InstallLocation"),uninstall==null?null:uninstall.GetValue("UninstallString"))) throw new InvalidOperationException("原用户的控制台安装已被替换，未修改共享MIDI组件。请使用当前的卸载入口。");
    }
    internal static ProcessIdentity ReadProcessIdentity(int id)
    {
        // The process handle is checked before the try block, so the finally block only ever
        // closes a valid handle.
        IntPtr process=OpenProcess(0x1000,false,id); IntPtr token=IntPtr.Zero,allocated=IntPtr.Zero;
        if (process==IntPtr.Zero) throw new IOException("无法确认原卸载进程，未修改共享MIDI组件。");
        try
        {
            long created,exited,kernel,user; int capacity=32768; var builder=new StringBuilder(capacity);
            // A non-zero exit time means the process has already ended and is rejected; capacity
            // is updated in place with the path length.
            if (!GetProcessTimes(process,out created,out exited,out kernel,out user) || exited!=0 || !QueryFullProcessImageName(process,0,builder,ref capacity) || !OpenProcessToken(process,0x0008,out token)) throw new IOException("无法确认原卸载进程身份，未修改共享MIDI组件。");
            // The first call only sizes the buffer; it is expected to fail, and the reported size
            // must lie within 1..65536 bytes.
            int needed; GetTokenInformation(token,1,IntPtr.Zero,0,out needed); if (needed<=0 || needed>65536) throw new IOException("原卸载用户身份无效。");
            allocated=Marshal.AllocHGlobal(needed); if (!GetTokenInformation(token,1,allocated,needed,out needed)) throw new IOException("无法确认原卸载用户。");
            // The buffer begins with a SID pointer into the same allocation, so the SID is copied
            // out before the buffer is freed.
            string actualSid=new SecurityIdentifier(Marshal.ReadIntPtr(allocated)).Value;
            string path=builder.ToString();
            return new ProcessIdentity {Id=id,StartedUtcTicks=DateTime.FromFileTimeUtc(created).Ticks,UserSid=actualSid,ExecutablePath=path,ExecutableSha256=BrandInstallMigration.Hash(path)};
        }
        finally
        {
            // Releases the buffer, token and process handle on both success and failure.
            if (allocated!=IntPtr.Zero) Marshal.FreeHGlobal(allocated);
            if (token!=IntPtr.Zero) CloseHandle(token);
            CloseHandle(process);
        }
    }
    internal sealed class ProcessIdentity {internal int Id; internal long StartedUtcTicks; internal string UserSid, ExecutablePath, ExecutableSha256;}
}
