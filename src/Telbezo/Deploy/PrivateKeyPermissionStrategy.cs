using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Telbezo.Deploy;

/// <summary>
/// Gives or takes an identity's read access to the file of a LocalMachine\My certificate's
/// private key (Windows only).
/// </summary>
public class PrivateKeyPermissionStrategy
{
    private readonly ILogger _logger;

    public PrivateKeyPermissionStrategy(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Adds an Allow rule for Read; a missing certificate or key file is only logged and nothing
    /// changes.
    /// </summary>
    public void Grant(string thumbprint, string identity)
        => Change(thumbprint, identity, (security, rule) => security.AddAccessRule(rule));

    /// <summary>
    /// Removes the Read right from an Allow rule for that identity; its other rights stay.
    /// </summary>
    public void Revoke(string thumbprint, string identity)
        => Change(thumbprint, identity, (security, rule) => security.RemoveAccessRule(rule));

    private void Change(string thumbprint, string identity, Action<FileSecurity, FileSystemAccessRule> change)
    {
        var keyFile = GetPrivateKeyFile(thumbprint);
        if (keyFile == null)
        {
            return;
        }

        // The ACL is read, changed and written back as a whole, so all other entries are kept.
        var security = keyFile.GetAccessControl();
        change(security, new FileSystemAccessRule(new NTAccount(identity), FileSystemRights.Read, AccessControlType.Allow));
        keyFile.SetAccessControl(security);
        _logger.LogInformation("Access of {0} to {1} changed", identity, keyFile.FullName);
    }

    private FileInfo? GetPrivateKeyFile(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // validOnly is false, so expired or untrusted certificates are found too.
        var cert = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault();
        if (cert == null)
        {
            _logger.LogError("Certificate {0} not found in LocalMachine\\My", thumbprint);
            return null;
        }

        // RSA is tried first, then ECDSA; any other key type leaves key null and ends as not
        // found.
        using var key = (AsymmetricAlgorithm?)cert.GetRSAPrivateKey() ?? cert.GetECDsaPrivateKey();
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // CNG keys live under Crypto\Keys, legacy CryptoAPI keys under Crypto\RSA\MachineKeys.
        var file = key switch
        {
            RSACng rsa => Path.Combine(programData, @"Microsoft\Crypto\Keys", rsa.Key.UniqueName!),
            ECDsaCng ec => Path.Combine(programData, @"Microsoft\Crypto\Keys", ec.Key.UniqueName!),
            RSACryptoServiceProvider csp => Path.Combine(programData, @"Microsoft\Crypto\RSA\MachineKeys", csp.CspKeyContainerInfo.UniqueKeyContainerName),
            _ => null,
        };
        // A key from another provider type reaches here with file null.
        if (file == null || !File.Exists(file))
        {
            _logger.LogError("Private key file of {0} not found", thumbprint);
            return null;
        }

        return new FileInfo(file);
    }
}
