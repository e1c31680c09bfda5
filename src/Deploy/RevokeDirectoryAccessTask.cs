/*
 * Removes an account's explicit Allow rules from a directory's ACL. Unlike the grant task, it
 * requires the directory to exist already. Only Windows is handled, and other platforms just log a
 * warning. All matching rules are removed from one security object, which is written back in a
 * single SetAccessControl call.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Deploy;

[TaskName("RevokeDirectoryAccess")]
public class RevokeDirectoryAccessTask: FrostingTask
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

        // A missing directory is an error here and is not created.
        if (Directory.Exists(directory) == false)
        {
            context.Error("Direcory {0} does not exist", directory);
            return;
        }

        RemoveDirectorySecurity(context, directory, account);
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

        // The false argument leaves out inherited rules, and Deny rules for the account are
        // filtered out, so both stay in place. Every matching explicit Allow rule is collected,
        // not just the first one.
        var rules = dSecurity.
            GetAccessRules(true, false, typeof(NTAccount))
            .OfType<FileSystemAccessRule>()
            .Where(x => x.AccessControlType == AccessControlType.Allow )
            .Where(x => x.IdentityReference == identity)
            .ToArray();

        // With no matching rules, nothing is written back.
        if (rules.Length == 0)
        {
            context.Information("No accessrule to remove");
            return;
        }

        // Remove the FileSystemAccessRules from the security settings. 
        foreach (var rule in rules)
        {
            // Each removal only changes the in-memory security object.
            dSecurity.RemoveAccessRule(rule);
        }

        // Set the new access settings.
        dInfo.SetAccessControl(dSecurity);

        // The count logged is the number of rules collected. For example, two explicit Allow rules
        // for the account log "2 accessrules removed".
        context.Information("{0} accessrules removed", rules.Length);
    }
}
