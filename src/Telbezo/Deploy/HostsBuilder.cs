namespace Telbezo.Deploy;

/// <summary>
/// Edits the text of a hosts file line by line; comments, blank lines and untouched lines stay as
/// they are, so Build returns the text unchanged, byte for byte, when nothing changed.
/// </summary>
public class HostsBuilder
{
    private readonly string _text;
    private readonly string _newLine;
    private readonly List<string> _lines;
    private bool _changed;

    public HostsBuilder(string text)
    {
        _text = text ?? string.Empty;
        _newLine = _text.Contains("\r\n") ? "\r\n" : "\n";
        _lines = [.. _text.Split(_newLine)];
    }

    /// <summary>
    /// Appends "ip hostname" unless that pair is there already.
    /// </summary>
    public void Add(string ip, string hostname)
    {
        if (_lines.Any(l => Parse(l) is var (address, names) && address == ip && names.Contains(hostname, StringComparer.OrdinalIgnoreCase)))
        {
            return;
        }

        // A text ending with a line break keeps it after the new line.
        var index = _lines[^1].Length == 0 ? _lines.Count - 1 : _lines.Count;
        _lines.Insert(index, $"{ip} {hostname}");
        _changed = true;
    }

    /// <summary>
    /// Drops the name from every line, and a line left with no name.
    /// </summary>
    public void Remove(string hostname)
    {
        for (var i = _lines.Count - 1; i >= 0; i--)
        {
            var (address, names) = Parse(_lines[i]);
            if (!names.Contains(hostname, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var left = names.Where(n => !n.Equals(hostname, StringComparison.OrdinalIgnoreCase)).ToArray();
            var comment = _lines[i].IndexOf('#') is var c && c >= 0 ? " " + _lines[i][c..] : string.Empty;
            if (left.Length == 0)
            {
                _lines.RemoveAt(i);
            }
            else
            {
                _lines[i] = address + " " + string.Join(" ", left) + comment;
            }
            _changed = true;
        }
    }

    public string Build() => _changed ? string.Join(_newLine, _lines) : _text;

    /// <summary>
    /// Every hostname as key with its address as value, in file order or ordered by hostname.
    /// </summary>
    public List<KeyValuePair<string, string>> GetEntries(bool orderByHostname)
    {
        var entries = _lines.Select(Parse)
            .SelectMany(e => e.names.Select(n => new KeyValuePair<string, string>(n, e.address)));
        return orderByHostname ? [.. entries.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)] : [.. entries];
    }

    private static (string address, string[] names) Parse(string line)
    {
        var hash = line.IndexOf('#');
        var parts = (hash >= 0 ? line[..hash] : line).Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 2 ? (string.Empty, []) : (parts[0], parts[1..]);
    }
}
