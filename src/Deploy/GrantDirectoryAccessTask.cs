/*
 * Grants an account full control on a directory, creating the directory first if it is missing.
 * The ACL change happens only on Windows, and other platforms just log a warning. If the first
 * rule found for the account already has the same type and rights, nothing changes. Otherwise a
 * new inheritable rule is added and written back.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Deploy;

[TaskName("GrantDirectoryAccess")]
public class GrantDirectoryAccessTask :FrostingTask
{
    public override void Run(ICakeContext context)
    {
        string directory = context.Arguments.GetArgument("directory") ?? string.Empty;
        string account = context.Arguments.GetArgument("account") ?? string.Empty;

        if (string.IsNullOrEmpty(directory))
        {
            context.Error("Directory must be provided as argument");
            return;
        }
        if (string.IsNullOrEmpty(account))
        {
            context.Error("Account must be provided as argument");
            return;
        }

        // If the directory cannot be created, the exception is logged and the task ends without
        // attempting any ACL change.
        if (Directory.Exists(directory) == false)
        {
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception ex)
            {
                context.Error(ex.ToString());
                return;
            }
        }

        // The task always requests FullControl with Allow.
        AddDirectorySecurity(context, directory, account, FileSystemRights.FullControl, AccessControlType.Allow);
    }

    /// <summary>
    /// Adds an ACL entry on the specified directory for the specified account.
    /// </summary>
    public static void AddDirectorySecurity(ICakeContext context, string directoryName, string account, FileSystemRights rights, AccessControlType controlType)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false)
        {
            context.Warning("Not implemented: AddDirectorySecurity");
            return;
        }

        NTAccount identity = new NTAccount(account);
        if (identity == null)
        {
            context.Warning("NTAccount not found! {0}", account);
            return;
        }

        // Create a new DirectoryInfo object.
        var dInfo = new DirectoryInfo(directoryName);

        // Read the current DirectorySecurity.
        var dSecurity = dInfo.GetAccessControl();

        // Both explicit and inherited rules are read, with identities translated to NTAccount.
        // Only the first rule whose identity equals the account is compared, so a matching rule
        // later in the list is not considered.
        var existingRule = dSecurity.
                    GetAccessRules(true, true, typeof(NTAccount))
                    .OfType<FileSystemAccessRule>()
                    .Where(x => x.IdentityReference == identity)
                    .FirstOrDefault();

        // Rights must match exactly. For example, an existing Modify rule differs from
        // FullControl, so a new rule is added.
        if (existingRule is not null 
            && existingRule.AccessControlType == controlType
            && existingRule.FileSystemRights == rights)
        {
            context.Information("Accessrule already set");
            return;
        }

        // The rule added next carries ContainerInherit and ObjectInherit, so it also applies to
        // subdirectories and files below this directory. Nothing changes on disk until
        // SetAccessControl writes the modified security back.
        context.Debug("Setting accessrule: {0} ({1})", identity.Value, directoryName);

        // Add the FileSystemAccessRule to the security settings. 
        dSecurity.AddAccessRule(new FileSystemAccessRule(
            identity!,
            rights,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            controlType));

        // Set the new access settings.
        dInfo.SetAccessControl(dSecurity);
    }
}
