using System;
using System.IO;
using System.Linq;

namespace VideoToObsidian.Setup;

/// <summary>
/// Builds a validated launch URI for opening a Markdown note in a vault.
/// </summary>
internal static class VerifiedNoteOpenRequest
{
    internal static string BuildUri(string vaultId, string root, string relativePath)
    {
        // The root is tested by passing a hypothetical probe.md inside it to
        // VideoTaskView.SafeLocalNotePath. The relative path must use forward slashes.
        if (vaultId.Length != 16
            || !vaultId.All(char.IsAsciiHexDigit)
            || !VideoTaskView.SafeLocalNotePath(root.TrimEnd('\\') + "\\probe.md")
            || string.IsNullOrEmpty(relativePath)
            || relativePath.Contains('\\')
            || relativePath.Any(char.IsControl)
            || !relativePath.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException();
        }
        string[] parts = relativePath.Split('/');
        // Empty segments are rejected, so "/notes/a.md" splitting to ["", "notes", "a.md"] fails,
        // as does "a//b.md".
        if (parts.Any(part => part is "" or "." or ".." || part.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            || parts[0].Equals(".obsidian", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals(".trash", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException();
        }
        string uri = "obsidian://shizhiku-open?vault=" + Uri.EscapeDataString(vaultId)
                    + "&root=" + Uri.EscapeDataString(root.TrimEnd('\\'))
                    + "&file=" + Uri.EscapeDataString(relativePath);
        // Length is checked after escaping, because each escaped character can grow into several
        // %XX triplets.
        if (uri.Length > 32767)
        {
            throw new InvalidDataException();
        }
        return uri;
    }
}
