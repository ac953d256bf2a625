namespace FateDiagnostics;

/// <summary>
/// Asset names and keys as both sides of a session compare them: runtime copies carry suffixes
/// such as " (Instance)" or "(Clone)" that the shared asset on the other side does not.
/// </summary>
internal static class AssetIdentity
{
    private static readonly string[] Suffixes = { " (Instance)", "(Instance)", " (Clone)", "(Clone)" };

    internal static string Name(string name)
    {
        name = (name ?? "").Trim();
        for (var cut = true; cut;)
        {
            cut = false;
            foreach (var suffix in Suffixes)
                if (name.EndsWith(suffix, System.StringComparison.Ordinal)) { name = name.Substring(0, name.Length - suffix.Length).TrimEnd(); cut = true; }
        }
        return name;
    }

    /// <summary>
    /// Normalises the name part of name|verts|submeshes or name|shader and keeps the rest.
    /// </summary>
    internal static string Key(string key)
    {
        var cut = (key ?? "").IndexOf('|');
        return cut < 0 ? Name(key) : Name(key.Substring(0, cut)) + key.Substring(cut);
    }
}
