namespace Shared.Utility;

public static class Filesystem
{
    /// <summary>Creates the directory and its parents if they do not exist yet.</summary>
    public static void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }
}
