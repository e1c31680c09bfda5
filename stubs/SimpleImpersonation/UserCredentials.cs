// Stand-in for the SimpleImpersonation package, which NuGet does not serve here: only the logon
// that EnsureServiceUserTask uses, through advapi32's LogonUser (Windows only).
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SimpleImpersonation;

/// <summary>
/// Only four logon kinds are declared here, whereas the package's enum also has the other Windows
/// LOGON32 kinds, such as NewCredentials.
/// </summary>
public enum LogonType
{
    Interactive = 2,
    Network = 3,
    Batch = 4,
    Service = 5,
}

public enum LogonProvider
{
    Default = 0,
}

public sealed class UserCredentials
{
    private readonly string _domain;
    private readonly string _username;
    private readonly string _password;

    public UserCredentials(string domain, string username, string password)
    {
        _domain = domain;
        _username = username;
        _password = password;
    }

    public SafeAccessTokenHandle LogonUser(LogonType logonType, LogonProvider logonProvider)
    {
        if (!NativeLogonUser(_username, _domain, _password, (int)logonType, (int)logonProvider, out var token))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return token;
    }

    [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool NativeLogonUser(string username, string domain, string password, int logonType, int logonProvider, out SafeAccessTokenHandle token);
}
