/*
 * Runs the built Deploy tool straight from its build output with a --target option and checks the
 * text it prints for machine-level tasks: hosts entries, .NET runtime listing and install, process
 * errors, elevation, certificate trust, and access tasks that only warn on Linux. Run returns
 * stdout followed by stderr, so a message may come from either stream, and the exit code is never
 * checked. Several tests change the real machine (/etc/hosts, the ca-certificates folder) and put
 * it back in finally blocks, so they need root, which IsElevatedIsTrueForRoot also expects.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Deploy.Tests;

public class MachineTests
{
    private static string Run(params string[] args) => DeployTool.Run(DeployTool.BuildDir, args);

    [Fact]
    public void HostsEntriesAreAddedOnceListedAndRemoved()
    {
        // The file's text is kept so the finally block can write it back whichever assertion
        // fails.
        var saved = File.ReadAllText("/etc/hosts");
        try
        {
            Assert.Contains("was created", Run("--target=EnsureHostsEntry", "--ip=127.0.0.2", "--hostname=demo.local"));
            Assert.Contains("already exists", Run("--target=EnsureHostsEntry", "--ip=127.0.0.2", "--hostname=demo.local"));
            Assert.Single(File.ReadAllLines("/etc/hosts"), l => l == "127.0.0.2 demo.local");
            Assert.Contains("127.0.0.2 demo.local", Run("--target=ListHostsEntries"));

            Assert.Contains("was removed", Run("--target=RemoveHostsEntry", "--hostname=demo.local"));
            // After removal the file must match the saved text exactly, so the task may not change
            // any other line or line ending.
            Assert.Equal(saved, File.ReadAllText("/etc/hosts"));
            Assert.Contains("No entry for 'demo.local' found", Run("--target=RemoveHostsEntry", "--hostname=demo.local"));

            Assert.Contains("Ip must be provided", Run("--target=EnsureHostsEntry", "--hostname=demo.local"));
            Assert.Contains("Hostname must be provided", Run("--target=EnsureHostsEntry", "--ip=127.0.0.2"));
            Assert.Contains("Hostname must be provided", Run("--target=RemoveHostsEntry"));
        }
        finally
        {
            File.WriteAllText("/etc/hosts", saved);
        }
    }

    [Fact]
    public void DotnetInfoListsTheRuntimesWithVersions()
    {
        var output = Run("--target=DotnetInfo");
        // Each runtime needs its name, whitespace, "- " and a three-part version, e.g.
        // "Microsoft.NETCore.App   - 8.0.3".
        Assert.Matches(@"Microsoft\.NETCore\.App\s+- \d+\.\d+\.\d+", output);
        Assert.Matches(@"Microsoft\.AspNetCore\.App\s+- \d+\.\d+\.\d+", output);
    }

    [Fact]
    public void DotnetInstallAsksAptForTheMajorVersionsPackage()
    {
        var invalid = Run("--target=DotnetInstall", "--dotnetversion=5");
        // Version 5 is rejected before any install is started, so "installing" must not appear.
        Assert.Contains("Invalid version: 5", invalid);
        Assert.DoesNotContain("installing", invalid);

        // Debian has no aspnetcore-runtime packages: apt's error is logged, nothing throws.
        var output = Run("--target=DotnetInstall", "--dotnetversion=8.0.3");
        // 8.0.3 is cut to major.minor, giving the package name aspnetcore-runtime-8.0.
        Assert.Contains("installing aspnetcore-runtime-8.0", output);
        // The slice starts one character past the first "Fehler", so the package name must also
        // appear after it; without "Fehler", IndexOf gives -1 and the slice is the whole output.
        Assert.Contains("aspnetcore-runtime-8.0", output[(output.IndexOf("Fehler") + 1)..]);
        Assert.DoesNotContain("An error occurred", output);
    }

    [Fact]
    public void AFailingCommandIsReportedWithItsOwnMessage()
    {
        // lodctr does not exist here, so sudo's own error line must come through under the
        // RunProcess [ERR] prefix, with no exception text.
        var output = Run("--target=Lodctr");
        Assert.Contains("RunProcess [ERR]: sudo: lodctr: command not found", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void IsElevatedIsTrueForRoot()
    {
        Assert.Contains("IsElevated: true", Run("--target=IsElevated"));
    }

    [Fact]
    public void InitCertsTrustsTheRootAndTheCaFromServerOrVault()
    {
        Assert.Contains("no server-address provided", Run("--target=InitCerts"));

        // An 8-character random suffix keeps the certificate names apart from those of earlier
        // runs, so the checks and the cleanup only concern files made by this run.
        var id = Guid.NewGuid().ToString("N")[..8];
        var root = CreatePem("Root " + id);
        var ca = CreatePem("CA " + id);
        var port = DeployTool.FreePort();
        using var listener = new HttpListener();
        // Serves the root PEM at /certs/root and the CA PEM at /vault/v1/pki/ca/pem and answers
        // 404 elsewhere; the test expects the tool to fetch these under --server and --vault.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/certs/root" => root,
                    "/vault/v1/pki/ca/pem" => ca,
                    _ => null,
                };
                context.Response.StatusCode = body == null ? 404 : 200;
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(body ?? ""));
                context.Response.Close();
            }
        });

        // An HTTPS server whose certificate the machine doesn't trust is refused.
        using var key = RSA.Create(2048);
        using var serverCert = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Port 0 lets the system choose a free port, which the first InitCerts call reads back
        // from LocalEndpoint.
        var tls = new TcpListener(IPAddress.Loopback, 0);
        tls.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await tls.AcceptTcpClientAsync();
                using var ssl = new SslStream(client.GetStream());
                // A failed handshake is swallowed so the loop keeps accepting; if the tool did
                // accept this certificate, it would be handed the root PEM and Root_<id>.crt would
                // appear.
                try
                {
                    await ssl.AuthenticateAsServerAsync(serverCert);
                    // The request is read once and its content ignored before the fixed reply is
                    // sent.
                    await ssl.ReadAsync(new byte[4096]);
                    await ssl.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {root.Length}\r\nConnection: close\r\n\r\n{root}"));
                }
                catch (Exception)
                {
                }
            }
        });

        // The test expects each certificate here as its common name with the space replaced: "Root
        // <id>" becomes Root_<id>.crt.
        var dir = "/usr/local/share/ca-certificates/motile/";
        try
        {
            Run("--target=InitCerts", $"--server=https://127.0.0.1:{((IPEndPoint)tls.LocalEndpoint).Port}/");
            tls.Stop();
            // Nothing from the untrusted server may be installed.
            Assert.False(File.Exists($"{dir}Root_{id}.crt"));

            // Only this run supplies --vault, which the CA certificate is expected to come from.
            Run("--target=InitCerts", $"--server=http://127.0.0.1:{port}/", $"--vault=http://127.0.0.1:{port}/vault/");

            Assert.True(File.Exists($"{dir}Root_{id}.crt"));
            Assert.True(File.Exists($"{dir}CA_{id}.crt"));
            // update-ca-certificates links each new certificate into /etc/ssl/certs.
            Assert.True(File.Exists($"/etc/ssl/certs/CA_{id}.pem"));
        }
        finally
        {
            // Both deletes run even if a file was never written, and the forced
            // update-ca-certificates then rebuilds /etc/ssl/certs without them.
            File.Delete($"{dir}Root_{id}.crt");
            File.Delete($"{dir}CA_{id}.crt");
            System.Diagnostics.Process.Start("update-ca-certificates", "-f")!.WaitForExit();
        }
    }

    /// <summary>
    /// Each call makes a new key and a self-signed certificate valid from a day ago to a day ahead,
    /// returned as PEM text for the HTTP reply.
    /// </summary>
    private static string CreatePem(string commonName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        return new string(PemEncoding.Write("CERTIFICATE", cert.RawData));
    }

    [Theory]
    [InlineData("GrantDirectoryAccess", "--directory", "Not implemented: AddDirectorySecurity")]
    [InlineData("GrantFileAccess", "--file", "Not implemented: AddFileSecurity")]
    public void GrantAccessCreatesThePathAndWarnsOnLinux(string task, string option, string warning)
    {
        // NewRoot gives a fresh temporary folder, so neither "new" nor "item" exists and the task
        // must create the whole path.
        var path = Path.Combine(DeployTool.NewRoot(), "new", "item");
        Assert.Contains(warning, Run("--target=" + task, $"{option}={path}", "--account=nobody"));
        Assert.True(Path.Exists(path));
    }

    [Theory]
    [InlineData("RevokeDirectoryAccess", "--directory=/tmp", "Not implemented: RemoveDirectorySecurity")]
    [InlineData("RevokeFileAccess", "--file=/etc/hosts", "Not implemented: RemoveFileSecurity")]
    [InlineData("EnsureServiceUser", "--username=svc", "Not implemeted: EnsureServiceUserTask")]
    [InlineData("GrantPrivateKeyAccessForService", "--thumb=00", "Not implemented: SetPrivateKeyAccess")]
    [InlineData("RevokePrivateKeyAccessForService", "--thumb=00", "Not implemented: SetPrivateKeyAccess")]
    public void WindowsOnlyTasksWarnOnLinux(string task, string argument, string warning)
    {
        // Only the warning text is checked; nothing on the machine is looked at afterwards.
        Assert.Contains(warning, Run("--target=" + task, argument, "--account=nobody"));
    }
}
