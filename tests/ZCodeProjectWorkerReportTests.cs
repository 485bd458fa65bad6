/*
 * Checks ZCodeProjectWorkerReport.TryRead against report JSON built here. A report is accepted
 * only with schema version 1, no unknown keys, and a status whose verification flags back it up.
 * An optional diagnostics object must use listed exception type names and named stages. The
 * diagnostics come from ZCodeProjectDiagnosticContext.Capture and its SafeReport, so writer and
 * reader are exercised together.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoToObsidian.Setup.Tests;

public sealed class ZCodeProjectWorkerReportTests
{
    /// <summary>
    /// The defaults describe a Registered result with process and workspace verified and trust
    /// unverified, which TryRead accepts.
    /// </summary>
    private static JsonObject Report(string status = "Registered", bool process = true, bool workspace = true, bool trust = false) => new()
    {
        ["schema_version"] = 1,
        ["operation"] = "zcode-native-project",
        ["contains_secrets"] = false,
        ["contains_local_paths"] = false,
        ["paid_call_performed"] = false,
        ["result"] = new JsonObject
        {
            ["status"] = status,
            ["reason"] = "native_ok",
            ["process_verified"] = process,
            ["managed_workspace_verified"] = workspace,
            ["trust_root_verified"] = trust,
            ["trust_automatically_approved"] = false,
            ["contains_secrets"] = false,
            ["contains_local_paths"] = false,
            ["paid_call_performed"] = false
        }
    };

    /// <summary>
    /// TryRead reports rejection by returning false, and read is inspected only after a true
    /// result.
    /// </summary>
    private static bool Read(JsonNode report, out ZCodeProjectWorkerReport? read)
    {
        using var document = JsonDocument.Parse(report.ToJsonString());
        return ZCodeProjectWorkerReport.TryRead(document.RootElement, out read);
    }

    private static JsonObject WithDiagnostics(Exception error)
    {
        var context = new ZCodeProjectDiagnosticContext
        {
            Stage = ZCodeProjectDiagnosticStage.FolderSelection,
            LastAction = ZCodeProjectAction.SelectExactManagedFolder,
            LastEditorEnabled = true,
            NativePickerObserved = true
        };
        var report = Report("Failed");
        // The diagnostics object is the serialized SafeReport of the captured error, placed under
        // result.
        report["result"]!["diagnostics"] = JsonNode.Parse(JsonSerializer.Serialize(context.Capture(error).SafeReport()));
        return report;
    }

    [Fact]
    public void DiagnosticsFromACapturedErrorReadBack()
    {
        Assert.True(Read(WithDiagnostics(new TimeoutException()), out var report));

        Assert.Equal("Failed", report!.Status);
        Assert.Equal("native_ok", report.Reason);
        // What reads back is the context's stage, action and flags, plus TimeoutException's type
        // name and HResult.
        Assert.Equal(new ZCodeProjectFailureDiagnostics(ZCodeProjectDiagnosticStage.FolderSelection, "TimeoutException",
            new TimeoutException().HResult, ZCodeProjectAction.SelectExactManagedFolder, null, true, true), report.Diagnostics);
    }

    [Fact]
    public void AcceptsAReportWithoutDiagnostics()
    {
        Assert.True(Read(Report(), out var report));
        Assert.Null(report!.Diagnostics);
        Assert.True(report.ProcessVerified && report.ManagedWorkspaceVerified);
    }

    [Fact]
    public void RefusesAnUnlistedExceptionTypeAndANumericStage()
    {
        var unlisted = WithDiagnostics(new KeyNotFoundException());
        var diagnostics = unlisted["result"]!["diagnostics"]!;
        // An unlisted exception type is written as "OtherException" and reads back fine. Putting
        // the real type name in by hand makes TryRead refuse the report, as does a stage given as
        // the string "3".
        Assert.Equal("OtherException", diagnostics["exception_type"]!.GetValue<string>());
        Assert.True(Read(unlisted, out _));
        diagnostics["exception_type"] = "KeyNotFoundException";
        var numeric = WithDiagnostics(new TimeoutException());
        numeric["result"]!["diagnostics"]!["stage"] = "3";

        Assert.False(Read(unlisted, out _));
        Assert.False(Read(numeric, out _));
    }

    [Fact]
    public void RefusesAnExtraKeyAWrongSchemaAndUnverifiedClaims()
    {
        var extra = Report();
        extra["note"] = "x";
        var schema = Report();
        schema["schema_version"] = 2;

        Assert.False(Read(extra, out _));
        Assert.False(Read(schema, out _));
        // Registered needs both process and workspace verified, and WaitingTrust needs
        // trust_root_verified.
        Assert.False(Read(Report("Registered", process: false), out _));
        Assert.False(Read(Report("Registered", workspace: false), out _));
        Assert.False(Read(Report("WaitingTrust"), out _));
        Assert.True(Read(Report("WaitingTrust", trust: true), out _));
    }
}
