/*
 * Gives the game a launch path made only of characters up to 127 and maps a process path back to
 * its real location. A root that already qualifies is returned unchanged. Otherwise, on Windows, a
 * per-user folder under the common application data folder is created with a restricted ACL.
 * Inside it, a directory named from a hash of the root is turned into a link to the root and
 * checked to resolve there. GameInstaller uses PhysicalPath to recognise a game started through
 * such a link.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace EVDELIA.Launcher.Core;

public static class LaunchCompatibility
{
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern SafeFileHandle CreateFileW(string path,uint access,uint share,nint security,uint creation,uint flags,nint template);
    [DllImport("kernel32.dll",SetLastError=true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle,uint code,byte[] input,int length,nint output,int outputLength,out int returned,nint overlapped);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle,StringBuilder path,int length,uint flags);

    public static string LaunchRoot(string root)
    {
        root=SafePaths.Root(root);
        if(root.All(static c=>c<=127))return root;
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();
        string commonData=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The hub lives under this folder, so its own path must also be plain.
        if(commonData.Length==0||commonData.Any(static c=>c>127))throw new IOException("Choose a game folder whose path uses Latin letters on this Windows installation.");
        SafePaths.NoLinks(root);SafePaths.NoLinks(commonData);
        using var identity=WindowsIdentity.GetCurrent();
        var user=identity.User??throw new IOException("Windows could not identify the current user.");
        var system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
        var administrators=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
        // One hub per user, named by the user's SID.
        string hubPath=Path.Combine(commonData,"EVDELIA-Coop-Launch-"+user.Value);
        SafePaths.NoLinks(hubPath);
        var hubSecurity=new DirectorySecurity();
        // The owner is the current user and inheritance is cut, so only the three rules added
        // below apply.
        hubSecurity.SetOwner(user);hubSecurity.SetAccessRuleProtection(true,false);
        foreach(var trustee in new[]{user,system,administrators})hubSecurity.AddAccessRule(new FileSystemAccessRule(trustee,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        new DirectoryInfo(hubPath).Create(hubSecurity);
        // The ACL is read back and checked whether or not the directory already existed. Any other
        // owner, inherited rules, or an allow rule for another account is rejected.
        var hubInfo=new DirectoryInfo(hubPath).GetAccessControl(AccessControlSections.Owner|AccessControlSections.Access);
        if(!user.Equals(hubInfo.GetOwner(typeof(SecurityIdentifier))) || !hubInfo.AreAccessRulesProtected)throw new IOException("The game launch directory has unexpected permissions.");
        foreach(FileSystemAccessRule rule in hubInfo.GetAccessRules(true,true,typeof(SecurityIdentifier)))
            if(rule.AccessControlType==AccessControlType.Allow&&!new IdentityReference[]{user,system,administrators}.Contains(rule.IdentityReference))
                throw new IOException("The game launch directory is writable by another account.");
        // The link name is the first 24 hex digits of a SHA-256 over the upper-cased root in
        // UTF-16, so differently cased spellings of one folder share a link.
        string id=Convert.ToHexStringLower(SHA256.HashData(Encoding.Unicode.GetBytes(root.ToUpperInvariant())))[..24];
        string linkPath=Path.Combine(hubPath,id);
        var link=new DirectoryInfo(linkPath);
        // An existing link is reused; where it points is still checked below.
        if(!link.Exists)
        {
            link.Create();
            using var handle=CreateFileW(linkPath,0x40000000u,0,nint.Zero,3u,0x02200000u,nint.Zero);
            if(handle.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());
            // The buffer is a 16-byte header followed by both names, each with a two-byte
            // terminator. For root C:\Ö (8 bytes), the substitute name \??\C:\Ö is 16 bytes. The
            // buffer is then 44 bytes, the length at offset 4 is 36, and the print name starts at
            // 18 with length 8.
            byte[] substituteName=Encoding.Unicode.GetBytes(@"\??\"+root),printName=Encoding.Unicode.GetBytes(root);
            byte[] buffer=new byte[16+substituteName.Length+2+printName.Length+2];
            BitConverter.GetBytes(0xA0000003u).CopyTo(buffer,0);
            BitConverter.GetBytes(checked((ushort)(buffer.Length-8))).CopyTo(buffer,4);
            BitConverter.GetBytes(checked((ushort)substituteName.Length)).CopyTo(buffer,10);
            BitConverter.GetBytes(checked((ushort)(substituteName.Length+2))).CopyTo(buffer,12);
            BitConverter.GetBytes(checked((ushort)printName.Length)).CopyTo(buffer,14);
            substituteName.CopyTo(buffer,16);printName.CopyTo(buffer,16+substituteName.Length+2);
            if(!DeviceIoControl(handle,0x900a4,buffer,buffer.Length,nint.Zero,0,out _,nint.Zero))throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        link.Refresh();
        // A wrong or missing link target throws rather than returning a path that leads elsewhere.
        string? target=link.ResolveLinkTarget(true)?.FullName?.TrimEnd(Path.DirectorySeparatorChar);
        if(!string.Equals(target,root,StringComparison.OrdinalIgnoreCase))throw new IOException("The game launch link points to an unexpected directory.");
        return linkPath;
    }

    /// <summary>
    /// On Windows, opens the file and asks the system for its final path, so links in the given
    /// path are resolved. The 32768-character buffer must hold the whole result or the call throws.
    /// On other systems only the full path is returned.
    /// </summary>
    public static string PhysicalPath(string path)
    {
        if(!OperatingSystem.IsWindows())return Path.GetFullPath(path);
        using var handle=File.OpenHandle(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
        var buffer=new StringBuilder(32768);
        uint written=GetFinalPathNameByHandleW(handle,buffer,buffer.Capacity,0);
        if(written==0||written>=buffer.Capacity)throw new Win32Exception(Marshal.GetLastWin32Error());
        // The extended-length prefix is removed so the result can be compared with ordinary paths;
        // a share's \\?\UNC\ form goes back to \\server\share.
        string result=buffer.ToString();return result.StartsWith(@"\\?\UNC\",StringComparison.Ordinal)?@"\\"+result[8..]:result.StartsWith(@"\\?\",StringComparison.Ordinal)?result[4..]:result;
    }
}
