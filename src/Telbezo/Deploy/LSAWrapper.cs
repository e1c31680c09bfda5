using System.ComponentModel;
using System.Security.Principal;

namespace Telbezo.Deploy;

/// <summary>
/// Reads and adds an account's user rights (e.g. SeServiceLogonRight) through advapi32's LSA
/// functions (Windows only).
/// </summary>
public static class LSAWrapper
{
    /// <summary>
    /// SetRight also asks for POLICY_CREATE_ACCOUNT, because adding a right to an account that has
    /// none creates its LSA entry.
    /// </summary>
    private const int POLICY_LOOKUP_NAMES = 0x00000800;
    private const int POLICY_CREATE_ACCOUNT = 0x00000010;
    /// <summary>
    /// Compared as uint because NTSTATUS error codes have the high bit set.
    /// </summary>
    private const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;

    /// <summary>
    /// Length and MaximumLength count bytes, not characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, int desiredAccess, out IntPtr policyHandle);

    [DllImport("advapi32.dll")]
    private static extern uint LsaEnumerateAccountRights(IntPtr policyHandle, byte[] accountSid, out IntPtr userRights, out uint countOfRights);

    [DllImport("advapi32.dll")]
    private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, uint countOfRights);

    [DllImport("advapi32.dll")]
    private static extern uint LsaClose(IntPtr policyHandle);

    [DllImport("advapi32.dll")]
    private static extern uint LsaFreeMemory(IntPtr buffer);

    [DllImport("advapi32.dll")]
    private static extern int LsaNtStatusToWinError(uint status);

    /// <summary>
    /// Rights such as "SeServiceLogonRight"; empty when the account holds none. Other LSA errors
    /// throw Win32Exception, and an unknown account throws from NTAccount.Translate.
    /// </summary>
    public static string[] GetRights(string account)
    {
        var policy = OpenPolicy(POLICY_LOOKUP_NAMES);
        try
        {
            var status = LsaEnumerateAccountRights(policy, GetSid(account), out var rights, out var count);
            // An account without any right has no LSA entry at all.
            if (status == STATUS_OBJECT_NAME_NOT_FOUND)
            {
                return [];
            }
            Check(status);

            var result = new string[count];
            // The rights come back as contiguous structs, 16 bytes each in a 64-bit process: two
            // ushorts, 4 bytes of padding, then an 8-byte pointer.
            var size = Marshal.SizeOf<LSA_UNICODE_STRING>();
            for (var i = 0; i < count; i++)
            {
                var right = Marshal.PtrToStructure<LSA_UNICODE_STRING>(rights + i * size);
                // Length is in bytes, so it is halved to get chars; the buffer need not end with a
                // terminator.
                result[i] = Marshal.PtrToStringUni(right.Buffer, right.Length / 2);
            }
            // The strings have already been copied into result before LSA's buffer is freed.
            LsaFreeMemory(rights);
            return result;
        }
        finally
        {
            LsaClose(policy);
        }
    }

    public static void SetRight(string account, string right)
    {
        var policy = OpenPolicy(POLICY_LOOKUP_NAMES | POLICY_CREATE_ACCOUNT);
        var buffer = Marshal.StringToHGlobalUni(right);
        try
        {
            // For "SeServiceLogonRight" (19 chars), Length is 38 and MaximumLength is 40, counting
            // the terminator that StringToHGlobalUni writes.
            var rights = new[] { new LSA_UNICODE_STRING { Buffer = buffer, Length = (ushort)(right.Length * 2), MaximumLength = (ushort)((right.Length + 1) * 2) } };
            Check(LsaAddAccountRights(policy, GetSid(account), rights, 1));
        }
        finally
        {
            // Freed only after LsaAddAccountRights has returned, because the struct points into
            // this buffer.
            Marshal.FreeHGlobal(buffer);
            LsaClose(policy);
        }
    }

    private static IntPtr OpenPolicy(int access)
    {
        // Only Length is set; LsaOpenPolicy expects the other fields to be zero.
        var attributes = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf<LSA_OBJECT_ATTRIBUTES>() };
        // IntPtr.Zero as the system name opens the local machine's policy.
        Check(LsaOpenPolicy(IntPtr.Zero, ref attributes, access, out var policy));
        return policy;
    }

    private static byte[] GetSid(string account)
    {
        var sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
        var bytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(bytes, 0);
        return bytes;
    }

    private static void Check(uint status)
    {
        if (status != 0)
        {
            // NTSTATUS is first mapped to a Win32 error code so that Win32Exception can give a
            // readable message.
            throw new Win32Exception(LsaNtStatusToWinError(status));
        }
    }
}
