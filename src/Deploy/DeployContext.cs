/*
 * Finds the service executable inside the service base directory by looking for a file named after
 * that directory, with an .exe suffix on Windows. The exact name is tried before a wildcard match,
 * and an empty string means no file matched.
 */
using Cake.Common;
using Cake.Core;
using Cake.Frosting;
using Telbezo.Deploy;
using Telbezo.Deploy.Helper;

namespace Deploy;

public class DeployContext : FrostingContext
{
    public DeployContext(ICakeContext context)
        : base(context)
    {
    }

    internal string GetServiceExecutable()
    {
        var appDir = this.GetServiceBaseDir();
        var dirName = RegexHelpers.ParseDirectory(new DirectoryInfo(appDir.FullPath)).dirName;
       
        // Example: a directory named "App" gives "App.exe" and then "App.*.exe" on Windows, and
        // "App" and then "App.*" elsewhere.
        string[] patterns = [
            dirName + (this.IsRunningOnWindows() ? ".exe" : ""),
            dirName + ".*" + (this.IsRunningOnWindows() ? ".exe" : ""),
        ];
      
        foreach (string pattern in patterns)
        {
            // Datei mit dem passenden Namen suchen
            var fullPath = Directory.GetFiles(appDir.FullPath, pattern)
                                    .FirstOrDefault();
            if(string.IsNullOrEmpty(fullPath) == false)
            {
                return fullPath;
            }
        }

        return string.Empty;
    }
}
