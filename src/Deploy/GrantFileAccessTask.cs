/*
 * Grants an account full control on a single file, creating the file and its parent directory if
 * they are missing. The ACL change happens only on Windows, and other platforms just log a
 * warning. If the first rule found for the account already has the same type and rights, nothing
 * changes. Otherwise a non-inheriting rule is added and written back.
 */
using Cake.Common.Diagnostics;
using Cake.Core;
using Cake.Frosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Deploy;

[TaskName("GrantFileAccess")]
public class GrantFileAccessTask :FrostingTask
{
    public override void Run(ICakeContext context)
    {
        string file = context.Arguments.GetArgument("file") ?? string.Empty;
        string account = context.Arguments.GetArgument("account") ?? string.Empty;

        if (string.IsNullOrEmpty(file))
        {
            context.Error("Filename must be provided as argument");
            return;
        }
        if (string.IsNullOrEmpty(account))
        {
            context.Error("Account must be provided as argument");
            return;
        }

        // A missing file is created empty, together with its parent directory, so that an ACL can
        // be set on it. Any I/O error is logged and ends the task.
        if (File.Exists(file) == false)
        {
            try
            {
                string dir = new FileInfo(file).Directory.FullName;
                if (Directory.Exists(dir) == false)
                {
                    Directory.CreateDirectory(dir);
                }

                // File.Create returns an open stream. It is closed at once, so the file is not
                // held open while its ACL is read and written.
                using (var f = File.Create(file))
                {
                    f.Close();
                }
            }
            catch (Exception ex)
            {
                context.Error(ex.ToString());
                return;
            }
        }

        // The task always requests FullControl with Allow.
        AddFileSecurity(context, file, account, FileSystemRights.FullControl, AccessControlType.Allow);
    }

    /// <summary>
    /// Adds an ACL entry on the specified file for the specified account.
    /// </summary>
    public static void AddFileSecurity(ICakeContext context, string fileName, string account, FileSystemRights rights, AccessControlType controlType)
    {

        // On non-Windows platforms this only warns and leaves permissions unchanged.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false)
        {
            context.Warning("Not implemented: AddFileSecurity");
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

        // Explicit and inherited rules are both read. Only the first rule whose identity equals
        // the account is compared against the requested type and rights.
        var existingRule = fSecurity.
            GetAccessRules(true, true, typeof(NTAccount))
            .OfType<FileSystemAccessRule>()
            .Where(x => x.IdentityReference == identity)
            .FirstOrDefault();


        // Rights must match exactly. A rule with fewer or different rights still leads to a new
        // rule being added.
        if (existingRule is not null
            && existingRule.AccessControlType == controlType
            && existingRule.FileSystemRights == rights)
        {
            context.Information("Accessrule already set");
            return;
        }

        // The rule uses InheritanceFlags.None because a file has no children. It takes effect only
        // once SetAccessControl writes it back.
        context.Debug("Setting accessrule: {0} ({1})", identity.Value, fileName);

        // Add the FileSystemAccessRule to the security settings. 
        fSecurity.AddAccessRule(new FileSystemAccessRule(
            identity!,
            rights,
            InheritanceFlags.None,
            PropagationFlags.None,
            controlType));

        // Set the new access settings.
        f.SetAccessControl(fSecurity);
    }
}
