// Stand-in for the Cake.FileHelpers add-in, which NuGet does not serve here: only the alias that
// ListHostsEntriesTask calls, reading the file for real.
using Cake.Core;
using Cake.Core.IO;

namespace Cake.FileHelpers;

public static class FileHelperAliases
{
    public static string FileReadText(this ICakeContext context, FilePath file)
        => File.ReadAllText(file.MakeAbsolute(context.Environment).FullPath);
}
