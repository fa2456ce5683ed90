// Not a stand-in itself: what the stand-ins share about the machine they run on. Under Wine the
// Unix file system is the Z: drive, so a Unix path ("/tmp/x.png") is reached as "Z:\tmp\x.png".
namespace Solriria.Stubs;

internal static class Host
{
    /// <summary>A path as this process opens it: a Unix path becomes a Z: path under Windows/Wine.</summary>
    public static string Local(string path)
        => OperatingSystem.IsWindows() && path.StartsWith('/') ? "Z:" + path.Replace('/', '\\') : path;
}
