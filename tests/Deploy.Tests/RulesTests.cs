/*
 * Checks the deploy tool's naming rules and small parsers. A release folder under
 * products/<client> is parsed into name, branch, version, client, detail and canary. Those parts
 * are joined into a service name and parsed back. Service state words are mapped to ServiceState,
 * and HostsBuilder edits hosts file text in place. Every test works on values held in memory and
 * asserts on what the calls return.
 */
using Telbezo.Deploy;
using Telbezo.Deploy.Helper;

namespace Deploy.Tests;

public class RulesTests
{
    [Fact]
    public void ReleaseFolderAndItsFilesParseAlikeAndNameTheService()
    {
        // The folder name has the shape name_branch-version_detail-canary, and the folder above it
        // gives the client. Here that yields Alarm, main, 1.4.2, a1b2c3 and pre, with client01
        // taken from the parent.
        var release = new DirectoryInfo("/srv/products/client01/Alarm_main-1.4.2_a1b2c3-pre");
        var parsed = release.ParseDirectory();

        Assert.Equal(new ParsedDirectory("Alarm", "main", "1.4.2", "client01", "a1b2c3", "pre"), parsed);
        // A path one level inside the release folder parses to the same record as the folder
        // itself.
        Assert.Equal(parsed, new DirectoryInfo(release.FullName + "/Alarm").ParseDirectory());
        Assert.Equal("Alarm", parsed.dirName);
        // GetName puts the client right after the branch: Alarm_main + -client01 + -1.4.2 +
        // _a1b2c3 + -pre.
        Assert.Equal("Alarm_main-client01-1.4.2_a1b2c3-pre", parsed.GetName());
        // ParseArtifactName returns seven parts. The seventh is empty because this name has
        // nothing after the canary.
        Assert.Equal(("Alarm", "main", "1.4.2", "client01", "a1b2c3", "pre", ""), parsed.GetName().ParseArtifactName());
    }

    [Fact]
    public void NamesLeaveOutEmptyPartsAndParseBack()
    {
        // With no branch, detail or canary, only name, client and version are written. So Alarm-3
        // under client01 becomes Alarm-client01-3.
        Assert.Equal("Alarm-client01-3", new DirectoryInfo("/x/products/client01/Alarm-3").ParseDirectory().GetName());
        // Without a version the detail is left out too, and a canary is not taken for a version.
        var name = RegexHelpers.GetName("Alarm", "", "", "client01", "a1", "pre", "");
        Assert.Equal("Alarm-client01-pre", name);
        Assert.Equal(("Alarm", "", "", "client01", "", "pre", ""), name.ParseArtifactName());
        // A dotted name and a seventh part, web, both come back unchanged.
        Assert.Equal(("Telbezo.Deploy.Worker", "", "2", "c1", "", "pre", "web"), RegexHelpers.GetName("Telbezo.Deploy.Worker", "", "2", "c1", "", "pre", "web").ParseArtifactName());
        Assert.True(DeployConstants.IsWorker("Telbezo.Deploy.Worker"));
    }

    [Fact]
    public void APathOutsideProductsParsesToEmptyParts()
    {
        // The folder sits under /tmp/release rather than products/<client>. Every part is
        // therefore empty, and the name built from them is empty too.
        var parsed = new DirectoryInfo("/tmp/release/Alarm-3").ParseDirectory();
        Assert.All(new[] { parsed.name, parsed.branch, parsed.version, parsed.client, parsed.detail, parsed.canary }, Assert.Empty);
        Assert.Equal("", parsed.GetName());
    }

    [Theory]
    [InlineData("running", ServiceState.Running)]
    [InlineData("Running", ServiceState.Running)]
    [InlineData("dead", ServiceState.Stopped)]
    [InlineData("exited", ServiceState.Stopped)]
    [InlineData("Stopped", ServiceState.Stopped)]
    [InlineData("failed", ServiceState.Failed)]
    [InlineData("Start Pending", ServiceState.Unspecified)]
    public void ServiceStatesParseFromSystemdAndWindows(string text, ServiceState state)
    {
        // Matching ignores case, and both dead and exited count as Stopped. A word it does not
        // know, such as Start Pending, gives Unspecified.
        Assert.Equal(state, ServiceStateParser.Parse(text));
    }

    [Fact]
    public void HostsBuilderKeepsTheTextByteForByteWhenNothingChanges()
    {
        // The text mixes CRLF line ends, contains a blank line and has no final line break, so any
        // reformatting would show up.
        var text = "# hosts\r\n127.0.0.1 localhost\r\n\r\n127.0.0.2 demo.local";
        var builder = new HostsBuilder(text);
        // Adding an entry that is already there and removing a host that is absent both leave the
        // text as it was. Build then returns the very same string instance, as Assert.Same checks.
        builder.Add("127.0.0.2", "demo.local");
        builder.Remove("other.local");
        Assert.Same(text, builder.Build());
    }

    [Fact]
    public void HostsBuilderAddsRemovesAndListsEntries()
    {
        var builder = new HostsBuilder("# hosts\n127.0.0.1 localhost\n\n10.0.0.1 a.local demo.local # web\n127.0.0.2 demo.local\n");
        builder.Add("127.0.0.3", "new.local");
        // Removing demo.local takes it off the shared line, which keeps a.local and its comment.
        // The line that named only demo.local goes entirely, and the new entry ends up last.
        builder.Remove("demo.local");

        Assert.Equal("# hosts\n127.0.0.1 localhost\n\n10.0.0.1 a.local # web\n127.0.0.3 new.local\n", builder.Build());
        // The listed entries leave out comments and blank lines and come sorted by host name:
        // a.local, localhost, new.local.
        Assert.Equal(
            [new("a.local", "10.0.0.1"), new("localhost", "127.0.0.1"), new("new.local", "127.0.0.3")],
            new HostsBuilder(builder.Build()).GetEntries(true));
    }
}
