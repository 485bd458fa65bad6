namespace VideoToObsidian.Setup;

/// <summary>One installable component of the offline package.</summary>
internal sealed record OfflineFile(string Role, string File, long Bytes, string Sha256, string Publisher);
