using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Deploy;

[TaskName("RevokeFileAccess")]
public class RevokeFileAccessTask :FrostingTask
{
    public override void Run(ICakeContext context)
    {
        string file = context.Arguments.GetArgument("file") ?? string.Empty;
        string account = context.Arguments.GetArgument("account") ?? string.Empty;

        if (string.IsNullOrEmpty(file))
        {
            context.Error("File must be provided as argument");
            return;
        }
        if (string.IsNullOrEmpty(account))
        {
            context.Error("Account must be provided as argument");
            return;
        }

        if (File.Exists(file) == false)
        {
            context.Error("File {0} does not exist", file);
            return;
        }

        RemoveFileSecurity(context, file, account);
    }
    

    /// <summary>
    /// Removes an ACL entry on the specified directory for the specified account.
    /// </summary>
    public static void RemoveDirectorySecurity(ICakeContext context, string directoryName, string account)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false)
        {
            context.Warning("Not implemented: RemoveDirectorySecurity");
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

        // Only explicit Allow rules for the account are gathered; inherited ones can't be removed here.
        var rules = dSecurity.
            GetAccessRules(true, false, typeof(NTAccount))
            .OfType<FileSystemAccessRule>()
            .Where(x => x.AccessControlType == AccessControlType.Allow)
            .Where(x => x.IdentityReference == identity)
            .ToArray();

        if (rules.Length == 0)
        {
            context.Information("No accessrule to remove");
            return;
        }

        // Remove the FileSystemAccessRules from the security settings. 
        foreach (var rule in rules)
        {
            dSecurity.RemoveAccessRule(rule);
        }

        // Set the new access settings.
        dInfo.SetAccessControl(dSecurity);

        context.Information("{0} accessrules removed", rules.Length);
    }


    /// <summary>
    /// Removes an ACL entry on the specified file for the specified account.
    /// </summary>
    public static void RemoveFileSecurity(ICakeContext context, string fileName, string account)
    {

        // Only Windows ACLs are handled; elsewhere the file is left unchanged.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false)
        {
            context.Warning("Not implemented: RemoveFileSecurity");
            return;
        }

        NTAccount identity = new NTAccount(account);
        if (identity == null)
        {
            context.Warning("NTAccount not found! {0}", account);
            return;
        }

        // Create a new FileInfo object.
        var f = new FileInfo(fileName);

        // Read the current FileSecurity.
        var fSecurity = f.GetAccessControl();

        // Only Allow rules for the account are removed; Deny rules stay in place.
        var rules = fSecurity.
            GetAccessRules(true, false, typeof(NTAccount))
            .OfType<FileSystemAccessRule>()
            .Where(x => x.AccessControlType == AccessControlType.Allow)
            .Where(x => x.IdentityReference == identity)
            .ToArray();

        // When nothing matches, the ACL is not written back and no error is raised.
        if (rules.Length == 0)
        {
            context.Information("No accessrule to remove");
            return;
        }

        // Remove the FileSystemAccessRules from the security settings. 
        foreach (var rule in rules)
        {
            fSecurity.RemoveAccessRule(rule);
        }

        // Set the new access settings.
        f.SetAccessControl(fSecurity);

        // The count reports every matching rule that was removed.
        context.Information("{0} accessrules removed", rules.Length);
    }
}
