using System.Text.RegularExpressions;

namespace Telbezo.Deploy.Helper;

/// <summary>
/// The parts of a release folder <c>products/&lt;client&gt;/&lt;name&gt;[_&lt;branch&gt;]-&lt;version&gt;[_&lt;detail&gt;][-&lt;canary&gt;]</c>;
/// every part is empty when the path holds no such folder.
/// </summary>
public record ParsedDirectory(string name, string branch, string version, string client, string detail, string canary)
{
    /// <summary>
    /// The name part, which the service executable is named after.
    /// </summary>
    public string dirName => name;
}

public static class RegexHelpers
{
    private static readonly Regex DirectoryPattern = new(
        @"[/\\]products[/\\](?<client>[^/\\]+)[/\\](?<name>[^-_/\\]+)(_(?<branch>[^-/\\]+))?-(?<version>[^-_/\\]+)(_(?<detail>[^-/\\]+))?(-(?<canary>[^-/\\]+))?([/\\]|$)",
        RegexOptions.IgnoreCase);

    // A version starts with a digit, which tells it apart from a canary or type part.
    private static readonly Regex ArtifactPattern = new(
        @"^(?<name>[^-_]+)(_(?<branch>[^-]+))?-(?<client>[^-]+)(-(?<version>\d[^-_]*)(_(?<detail>[^-]+))?)?(-(?<canary>[^-]+))?(-(?<type>[^-]+))?$");

    /// <summary>
    /// Finds products/&lt;client&gt;/&lt;release&gt; in the path, so the release folder and anything inside it
    /// parse alike.
    /// </summary>
    public static ParsedDirectory ParseDirectory(this DirectoryInfo directory)
    {
        var m = DirectoryPattern.Match(directory.FullName);
        if (!m.Success)
        {
            return new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        return new(m.Groups["name"].Value, m.Groups["branch"].Value, m.Groups["version"].Value, m.Groups["client"].Value, m.Groups["detail"].Value, m.Groups["canary"].Value);
    }

    public static string GetName(this ParsedDirectory d)
        => GetName(d.name, d.branch, d.version, d.client, d.detail, d.canary, string.Empty);

    /// <summary>
    /// &lt;name&gt;[_&lt;branch&gt;]-&lt;client&gt;[-&lt;version&gt;[_&lt;detail&gt;]][-&lt;canary&gt;][-&lt;type&gt;], e.g. Alarm-client01-3-pre.
    /// </summary>
    public static string GetName(string name, string branch, string version, string client, string detail, string canary, string type)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(name);
        Append("_", branch);
        Append("-", client);
        if (!string.IsNullOrEmpty(version))
        {
            Append("-", version);
            Append("_", detail);
        }
        Append("-", canary);
        Append("-", type);
        return sb.ToString();

        void Append(string separator, string part)
        {
            if (!string.IsNullOrEmpty(part))
            {
                sb.Append(separator).Append(part);
            }
        }
    }

    /// <summary>
    /// The inverse of GetName: name, branch, version, client, detail, canary, type.
    /// </summary>
    public static (string name, string branch, string version, string client, string detail, string canary, string type) ParseArtifactName(this string artifactName)
    {
        var m = ArtifactPattern.Match(artifactName ?? string.Empty);
        return (m.Groups["name"].Value, m.Groups["branch"].Value, m.Groups["version"].Value, m.Groups["client"].Value, m.Groups["detail"].Value, m.Groups["canary"].Value, m.Groups["type"].Value);
    }
}
