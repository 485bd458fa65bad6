/*
 * Turns a worker's JSON output into a typed report only when every structural and semantic rule
 * holds; otherwise TryRead returns false and leaves the report null. The envelope must have an
 * exact field set, schema version 1, the fixed operation name and three flags that are literally
 * false. The nested result then passes the same kind of field-set and flag checks, plus an allowed
 * status, a constrained reason, three booleans and status-specific verification rules. Diagnostics
 * parsing is handed to ZCodeProjectFailureDiagnostics.TryRead last.
 */
using System.Text.Json;

namespace VideoToObsidian.Setup;

internal sealed record ZCodeProjectWorkerReport(
    string Status,
    string Reason,
    bool ProcessVerified,
    bool ManagedWorkspaceVerified,
    bool TrustRootVerified,
    ZCodeProjectFailureDiagnostics Diagnostics)
{
    private static readonly HashSet<string> Statuses = new(StringComparer.Ordinal)
    {
        "Registered",
        "WaitingSignIn",
        "WaitingTrust",
        "WaitingStartup",
        "WaitingProjectVerification",
        "UnsupportedUI",
        "Failed"
    };

    internal static bool TryRead(
        JsonElement root,
        out ZCodeProjectWorkerReport? report)
    {
        report = null;
        var fields = new[]
        {
            "status",
            "reason",
            "process_verified",
            "managed_workspace_verified",
            "trust_root_verified",
            "trust_automatically_approved",
            "contains_secrets",
            "contains_local_paths",
            "paid_call_performed"
        };
        // Fields runs first so every later GetProperty targets a name known to exist; GetProperty
        // throws on a missing name, so reordering these checks would turn bad input into an
        // exception instead of false.
        if (!Fields(root, "schema_version", "operation", "result",
                "contains_secrets", "contains_local_paths",
                "paid_call_performed") ||
            root.GetProperty("schema_version").ValueKind !=
            JsonValueKind.Number ||
            !root.GetProperty("schema_version").TryGetInt32(out var version) ||
            version != 1 ||
            root.GetProperty("operation").ValueKind !=
            JsonValueKind.String ||
            root.GetProperty("operation").GetString() !=
            "zcode-native-project" ||
            !False(root, "contains_secrets") ||
            !False(root, "contains_local_paths") ||
            !False(root, "paid_call_performed"))
        {
            return false;
        }

        var result = root.GetProperty("result");
        // The result object may carry exactly the base fields or the base fields plus
        // "diagnostics", and nothing else.
        var diagnosticFields = fields.Append("diagnostics").ToArray();
        // A reason must be 1 to 100 characters of ASCII letters, digits or underscores, so
        // "window_pending" passes and "window pending" fails on the space.
        if (result.ValueKind != JsonValueKind.Object ||
            (!Fields(result, fields) && !Fields(result, diagnosticFields)) ||
            !False(result, "trust_automatically_approved") ||
            !False(result, "contains_secrets") ||
            !False(result, "contains_local_paths") ||
            !False(result, "paid_call_performed") ||
            !Text(result, "status", out var status) ||
            !Statuses.Contains(status) ||
            !Text(result, "reason", out var reason) ||
            reason.Length is < 1 or > 100 ||
            reason.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '_')) ||
            !Boolean(result, "process_verified", out var process) ||
            !Boolean(result, "managed_workspace_verified", out var workspace) ||
            !Boolean(result, "trust_root_verified", out var trust))
        {
            return false;
        }
        // Statuses that report progress on a verified target need both the process and the managed
        // workspace verified. UnsupportedUI and Failed carry no such requirement.
        if (status is "Registered" or "WaitingSignIn" or "WaitingTrust" or
            "WaitingProjectVerification")
        {
            if (!process || !workspace)
            {
                return false;
            }
        }
        if (status == "WaitingStartup" && !workspace)
        {
            return false;
        }
        // WaitingTrust additionally needs the trust root verified, on top of the process and
        // workspace checks above.
        if (status == "WaitingTrust" && !trust)
        {
            return false;
        }
        if (!ZCodeProjectFailureDiagnostics.TryRead(result, out var diagnostics))
        {
            return false;
        }

        report = new(
            status,
            reason,
            process,
            workspace,
            trust,
            diagnostics);
        return true;
    }

    private static bool Fields(
        JsonElement value,
        params string[] names)
    {
        // Both name lists are sorted ordinally before comparing, so field order does not matter. A
        // missing, extra or duplicated property name fails, because EnumerateObject yields
        // duplicates and the sequences then differ.
        return value.ValueKind == JsonValueKind.Object &&
            value.EnumerateObject().Select(p => p.Name)
                .OrderBy(n => n, StringComparer.Ordinal)
                .SequenceEqual(names.OrderBy(n => n, StringComparer.Ordinal));
    }
    /// <summary>
    /// Only the JSON false literal passes; null, true, the string "false" or 0 all fail.
    /// </summary>
    private static bool False(JsonElement value, string field) =>
        value.GetProperty(field).ValueKind == JsonValueKind.False;
    private static bool Text(
        JsonElement value,
        string field,
        out string text)
    {
        var element = value.GetProperty(field);
        // On a non-string value the out text is empty and the method reports false, so callers
        // must not use the text without checking the result.
        text = element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : string.Empty;
        return element.ValueKind == JsonValueKind.String;
    }
    private static bool Boolean(
        JsonElement value,
        string field,
        out bool boolean)
    {
        var element = value.GetProperty(field);
        // Null, numbers and strings are rejected; the out value is true only for the JSON true
        // literal.
        boolean = element.ValueKind == JsonValueKind.True;
        return element.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }
}
