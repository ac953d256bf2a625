using System.Text.RegularExpressions;

namespace FateDiagnostics;

/// <summary>
/// The game's rich-text quest strings as plain text for the teammate quest panel.
/// </summary>
internal static class QuestJournalText
{
    private static readonly Regex Tag = new Regex("<[^<>]*>", RegexOptions.Compiled);

    internal static string Plain(string text) => text == null ? "" : Tag.Replace(text, "").Trim();
}
