/*
 * Makes sure the configured service account exists on Windows and can run the service. The steps
 * run in a fixed order. CreateUserIfNotExists creates the user and returns the password for the
 * later logon. The account is then added to the local admin group and granted the service logon
 * right. Last, SetKeysDirectoryRights passes the keys folder under the client base dir to
 * SetDirectoryAccess. That method runs SetOwner, which recreates the folder as the service user,
 * and then UnsetAccessInheritance, which replaces its inherited permissions. On Linux the task
 * only logs a warning, and it does nothing when no username is configured.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Principal;
using SimpleImpersonation;
using Telbezo.Deploy;
using Telbezo.Deploy.Helper;

namespace Deploy;

[TaskName("EnsureServiceUser")]
public class EnsureServiceUserTask : AsyncFrostingTask<DeployContext>
{
    public override async Task RunAsync(DeployContext context)
    {
        var (serviceAccountUser, serviceAccountPassword) = context.GetUsernameAndPassword();

        if (!string.IsNullOrEmpty(serviceAccountUser))
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                context.Warning("Not implemeted: " + nameof(EnsureServiceUserTask));
                return;
            }

            // The returned password replaces the configured one, so a password generated for a
            // newly created user reaches SetOwner's logon further down.
            serviceAccountPassword = await CreateUserIfNotExists(context, serviceAccountUser, serviceAccountPassword);

            var adminGroup = await context.GetAdminGroupName();
            // Membership is checked first, so a rerun logs nothing and does not add the user a
            // second time.
            if (!await context.IsMemberOfLocalGroup(adminGroup, serviceAccountUser))
            {
                context.Information("Add " + serviceAccountUser + " to " + adminGroup);
                await context.AddToGroup(adminGroup, serviceAccountUser);
            }

            EnsureUsersRights(context, serviceAccountUser, "SeServiceLogonRight");
            await SetKeysDirectoryRights(context, serviceAccountUser, serviceAccountPassword);
        }
        else
        {
            context.Information("No username provided. Task is skipped!");
        }
    }

    private static async Task SetKeysDirectoryRights(ICakeContext context, string userName, string password)
    {
        var basePath = context.GetClientBaseDir();
        // A null base dir or an empty path only gives a warning, and the keys folder is left
        // untouched.
        if (string.IsNullOrEmpty(basePath?.FullPath))
        {
            context.Warning("Cannot find keys-path to set access-rights!");
            return;
        }

        await SetDirectoryAccess(context, userName, password, Path.Combine(basePath.FullPath, DeployConstants.PathOfKeys));
    }

    /// <summary>
    /// When the user is missing and no password is given, a random 15-character password is used
    /// and returned to the caller, which logs on with it later.
    /// </summary>
    private static async Task<string> CreateUserIfNotExists(ICakeContext context, string userName, string password)
    {
        // Names are compared with ==, which is an exact, case-sensitive match, so "Svc" does not
        // match an existing "svc".
        var existUser = (await context.GetWindowsUsernames()).Where(x => x.username == userName).Any();
        if (!existUser)
        {
            context.Information("creating user '{0}'", userName);

            // Only a user created here can get a generated password. An existing user keeps
            // whatever password was passed in, which may be empty.
            password = string.IsNullOrEmpty(password) ? context.CreatePassword(15) : password;

            if (!await context.CreateWindowsUser(userName, password))
            {
                throw new Exception("CreateWindowsUser failed!");
            }
        }
        else
        {
            context.Debug("user '{0}' exists.", userName);
        }

        // Set PasswordNeverExpires for TelbezoService-User
        {
            var passwordNeverExpires = false;
            var passwordExpiresQuery = new RunProcessConfig(
               "powershell.exe",
               "Get-LocalUser", "-Name '" + userName.Replace("'", "''") + "'", "| select -ExpandProperty PasswordExpires");
            passwordExpiresQuery.OutputHandler = s => { passwordNeverExpires = string.IsNullOrWhiteSpace(s); };

            if (!passwordNeverExpires)
            {
                context.Verbose("Set PasswordNeverExpires");
                // Single quotes are doubled so the name stays one PowerShell literal: a'b becomes
                // 'a''b'.
                await context.RunProcess(new RunProcessConfig(
                    "powershell.exe",
                    "Set-LocalUser", "-Name '" + userName.Replace("'", "''") + "'", "-PasswordNeverExpires 1"));
            }
        }

        return password;
    }

    private static void EnsureUsersRights(ICakeContext context, string userName, params string[] ensureRights)
    {
        foreach (var right in ensureRights)
        {
            // The current rights are queried for each right, so a right is written only when it is
            // missing, and reruns just log "is set".
            if (!LSAWrapper.GetRights(userName).Contains(right))
            {
                context.Information("Set Right '{0}'", right);
                LSAWrapper.SetRight(userName, right);
            }
            else
            {
                context.Information("Right '{0}' is set", right);
            }
        }
    }

    private static async Task SetDirectoryAccess(ICakeContext context, string userName, string password, string path)
    {
        // SetOwner may delete and recreate the folder, so the ACL change has to come after it and
        // act on the final folder.
        await SetOwner(context, userName, password, path);
        await UnsetAccessInheritance(context, userName, path);
    }

    private static async Task UnsetAccessInheritance(ICakeContext context, string userName, string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // First throws if the user is not in the list. The user's domain value serves as the
            // authority of the NTAccount.
            var machineName = (await context.GetWindowsUsernames()).Where(x => x.username == userName).First().domain;
            DirectorySecurity directorySecurity;
            try
            {
                directorySecurity = new DirectoryInfo(path).GetAccessControl();
            }
            catch (UnauthorizedAccessException)
            {
                context.Information("Not allowed to check inheritance of access for '{0}'", path);
                return;
            }

            // An ACL that is already protected is left as it is, so a second run changes nothing.
            if (!directorySecurity.AreAccessRulesProtected)
            {
                var account = new NTAccount(machineName, userName);
                var directorySecurityNew = new DirectorySecurity();
                // isProtected true blocks inheritance from the parent, and preserveInheritance
                // false drops the inherited rules instead of copying them. The only rule left is
                // the one added next.
                directorySecurityNew.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                directorySecurityNew.SetAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl, AccessControlType.Allow));
                try
                {
                    new DirectoryInfo(path).SetAccessControl(directorySecurityNew);

                }
                catch (Exception ex)
                {
                    // A failure is logged rather than thrown, so the task still finishes.
                    context.Error("SetAccessControl failed: {0}", ex.GetBaseException().Message);
                }
            }
        }
    }

    private static async Task SetOwner(ICakeContext context, string userName, string password, string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var machine = (await context.GetWindowsUsernames()).Where(x => x.username == userName).FirstOrDefault().domain;
            var wronglyOwned = true;
            var directoryExists = Directory.Exists(path);

            if (directoryExists)
            {
                var directoryInfo = new DirectoryInfo(path);
                try
                {
                    wronglyOwned = directoryInfo.GetAccessControl().GetOwner(typeof(NTAccount)) != (IdentityReference)new NTAccount(machine, userName);
                }
                catch (UnauthorizedAccessException)
                {
                    context.Information("Not allowed to check owner of '{0}'", path);
                    wronglyOwned = false;
                }
            }

            if (wronglyOwned)
            {
                if (directoryExists)
                {
                    context.Information("remove {0} to recreate with owner '{1}", path, userName);
                    // The delete is recursive, so all contents of the keys folder are lost and the
                    // folder comes back empty.
                    Directory.Delete(path, true);
                }

                var credentials = new UserCredentials(machine, userName, password);
                // The logon handle lives until the method ends, which covers the impersonated
                // block below.
                using var securityHandle = credentials.LogonUser(SimpleImpersonation.LogonType.Service, SimpleImpersonation.LogonProvider.Default);

                WindowsIdentity.RunImpersonated(securityHandle, () =>
                {
                    try
                    {
                        // The folder is created under the service account's own identity. Errors
                        // are logged and not rethrown.
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception ex)
                    {
                        context.Error("CreateDirectory failed: {0}", ex.GetBaseException().Message);
                    }
                });
            }
        }
    }
}
