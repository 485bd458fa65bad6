/*
 * Tracks a ten-minute continuation of project preparation, deciding when a background worker may
 * start, probe, finish, be saved and be restored, and turns failures into diagnostics drawn from a
 * fixed vocabulary. BeginExplicit opens a window, CompleteWorker records a validated pending kind,
 * TryBeginProbe starts follow-up workers at ten-second spacing until expiry, and Snapshot and
 * TryRestore carry pending state across restarts. Generation rises on each new window, restore and
 * stop, so a worker result or restore tagged with an older generation is ignored. Exceptions
 * become diagnostics through a context object, SafeReport writes them with snake_case keys, and
 * TryRead accepts only that exact shape back.
 */
using System.Text.Json;

namespace VideoToObsidian.Setup;

internal sealed record ZCodePreparationFeedback(
    string Message, bool NativeProjectVerified, bool ShowDialog, bool IsWarning)
{
    /// <summary>
    /// Constant false whatever the other fields hold.
    /// </summary>
    internal bool UserOnboardingComplete => false;
}

/// <summary>
/// What the wizard keeps of a pending continuation across restarts; TryRestore checks it.
/// </summary>
internal sealed record ZCodeContinuationSnapshot(
    int Schema, string Kind, DateTimeOffset StartedAtUtc, DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Single-threaded state machine; callers must pair each successful BeginExplicit or TryBeginProbe
/// with a CompleteWorker, because WorkerRunning blocks every other start until then.
/// </summary>
internal sealed class ZCodeProjectContinuation
{
    internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(10);
    internal ZCodeContinuationKind Kind { get; private set; }
    /// <summary>
    /// Kind stays None from BeginExplicit until a worker completes validated, so a first worker's
    /// window is not pending and cannot be probed or snapshotted.
    /// </summary>
    internal bool HasPending => Kind != ZCodeContinuationKind.None && !IsClosed;
    internal bool WorkerRunning { get; private set; }
    internal bool MayShowCompletionDialog => !HasPending && !WorkerRunning;
    /// <summary>
    /// True only for a worker opened as a fresh window; resumed, probing and restored work all
    /// clear it.
    /// </summary>
    internal bool CurrentWorkerMayLaunch { get; private set; }
    internal bool IsClosed { get; private set; }
    internal int Generation { get; private set; }
    internal DateTimeOffset StartedAtUtc { get; private set; }
    internal DateTimeOffset ExpiresAtUtc { get; private set; }
    internal DateTimeOffset NextProbeAtUtc { get; private set; }

    /// <summary>
    /// Exact, case-sensitive match: "Registered" is the only status giving a verified result, the
    /// three waiting statuses show no dialog, and failure or any unknown string, including empty,
    /// gives a warning dialog.
    /// </summary>
    internal static ZCodePreparationFeedback DescribeLocalPreparation(string nativeStatus) => nativeStatus switch
    {
        "Registered" => new(
            "本机文件与专用目录已完成，ZCode 原生项目及专用目录已核验。" +
            "项目范围 MCP、模型、扫码和微信连接仍需分别确认。",
            true, true, false),
        "WaitingSignIn" or "WaitingStartup" or "WaitingTrust" => new(
            "本机文件与专用目录已完成；ZCode 项目准备仍在进行。" +
            "请按第 4 步提示完成所需操作，本向导会在后台继续核验。",
            false, false, false),
        "Failed" or "UnsupportedUI" => new(
            "本机文件与专用目录已完成，但 ZCode 项目准备失败，当前部署尚未完成。" +
            "请保留现场，查看第 4 步并导出脱敏诊断；不要反复创建项目。",
            false, true, true),
        _ => new(
            "本机文件与专用目录已完成，但 ZCode 项目及目录尚未核验，当前部署尚未完成。" +
            "请查看第 4 步的具体结果并保留诊断。",
            false, true, true),
    };

    /// <summary>
    /// Returns false while closed or while a worker runs; otherwise resumes a live pending window
    /// or opens a new one.
    /// </summary>
    internal bool BeginExplicit(DateTimeOffset now)
    {
        if (IsClosed || WorkerRunning) return false;
        if (HasPending)
        {
            // A clock earlier than the window start discards the pending state rather than
            // trusting it.
            if (now < StartedAtUtc) { Stop(); return false; }
            // Resumes inside the live window without extending it, and the worker may not launch.
            if (now < ExpiresAtUtc)
            {
                WorkerRunning = true;
                CurrentWorkerMayLaunch = false;
                return true;
            }
            Stop();
        }

        // Example: now 12:00 gives expiry 12:10 and first probe 12:00:10; Generation rises so
        // older workers become stale.
        Generation++;
        StartedAtUtc = now.ToUniversalTime();
        ExpiresAtUtc = StartedAtUtc + Lifetime;
        NextProbeAtUtc = now + ProbeInterval;
        Kind = ZCodeContinuationKind.None;
        WorkerRunning = true;
        CurrentWorkerMayLaunch = true;
        return true;
    }

    /// <summary>
    /// Needs an idle, pending, unexpired window, a reached probe time and a valid workspace; only
    /// then marks a worker running.
    /// </summary>
    internal bool TryBeginProbe(DateTimeOffset now, bool workspaceValid)
    {
        if (IsClosed || !HasPending || WorkerRunning) return false;
        // Out-of-window pending state is stopped here, so a stale window never yields a probe.
        if (Expire(now)) return false;
        if (now < NextProbeAtUtc || !workspaceValid) return false;
        WorkerRunning = true;
        CurrentWorkerMayLaunch = false;
        return true;
    }

    /// <summary>
    /// When expectedGeneration is omitted the result is applied unconditionally.
    /// </summary>
    internal void CompleteWorker(
        ZCodeContinuationKind pending, DateTimeOffset now, bool validated, int? expectedGeneration = null)
    {
        // A result from a superseded generation leaves the current state untouched.
        if (expectedGeneration is not null && expectedGeneration != Generation) return;
        WorkerRunning = false;
        CurrentWorkerMayLaunch = false;
        if (IsClosed) return;
        // Any unvalidated, None, undefined or out-of-window result stops the continuation;
        // example: started 12:00, finishing exactly 12:10 fails because expiry is exclusive.
        if (!validated || pending == ZCodeContinuationKind.None
            || !Enum.IsDefined(typeof(ZCodeContinuationKind), pending)
            || now < StartedAtUtc || now >= ExpiresAtUtc)
        { Stop(); return; }
        Kind = pending;
        // Next probe is timed from completion, not from the previous probe start.
        NextProbeAtUtc = now + ProbeInterval;
    }

    /// <summary>
    /// Returns true only when it stopped a pending window because now fell before its start or at
    /// or after its expiry.
    /// </summary>
    internal bool Expire(DateTimeOffset now)
    {
        if (!HasPending || (now >= StartedAtUtc && now < ExpiresAtUtc)) return false;
        Stop();
        return true;
    }

    /// <summary>
    /// Clamped so an expired window reports zero rather than a negative span.
    /// </summary>
    internal TimeSpan Remaining(DateTimeOffset now) => now >= ExpiresAtUtc
        ? TimeSpan.Zero : ExpiresAtUtc - now;

    /// <summary>
    /// Null when nothing is pending, so a first worker still in flight is never persisted.
    /// </summary>
    internal ZCodeContinuationSnapshot? Snapshot() => HasPending
        ? new ZCodeContinuationSnapshot(
            1, Kind.ToString(), StartedAtUtc, ExpiresAtUtc)
        : null;

    /// <summary>
    /// Restores only into an idle, unclosed instance with no pending state, and only when both
    /// environment checks pass.
    /// </summary>
    internal bool TryRestore(
        ZCodeContinuationSnapshot snapshot, DateTimeOffset now,
        bool workspaceValid, bool fixedApplicationValid, int? expectedGeneration = null)
    {
        // The text comparison rejects spellings Enum.TryParse also accepts, such as digits or
        // other casing, and the window must be exactly Lifetime long and contain now.
        if (IsClosed || WorkerRunning || HasPending || !workspaceValid || !fixedApplicationValid
            || (expectedGeneration is not null && expectedGeneration != Generation)
            || snapshot.Schema != 1
            || !Enum.TryParse(snapshot.Kind, out ZCodeContinuationKind kind)
            || !Enum.IsDefined(typeof(ZCodeContinuationKind), kind)
            || kind == ZCodeContinuationKind.None || snapshot.Kind != kind.ToString()
            || snapshot.ExpiresAtUtc - snapshot.StartedAtUtc != Lifetime
            || now < snapshot.StartedAtUtc || now >= snapshot.ExpiresAtUtc)
            return false;

        Generation++;
        Kind = kind;
        StartedAtUtc = snapshot.StartedAtUtc.ToUniversalTime();
        ExpiresAtUtc = snapshot.ExpiresAtUtc.ToUniversalTime();
        // A restored window may be probed at once instead of waiting an interval.
        NextProbeAtUtc = now;
        // No worker is started here; the caller begins one through TryBeginProbe.
        CurrentWorkerMayLaunch = false;
        return true;
    }

    /// <summary>
    /// Raising Generation makes any outstanding worker's completion stale; IsClosed is left as is.
    /// </summary>
    internal void Stop()
    {
        Generation++;
        Kind = ZCodeContinuationKind.None;
        WorkerRunning = false;
        CurrentWorkerMayLaunch = false;
    }

    /// <summary>
    /// Permanent: afterwards begins, probes and restores return false, and CompleteWorker only
    /// clears the running flags.
    /// </summary>
    internal void Close()
    {
        Stop();
        IsClosed = true;
    }
}

internal sealed record ZCodeProjectFailureDiagnostics(
    ZCodeProjectDiagnosticStage Stage, string ExceptionType, int HResult, ZCodeProjectAction LastAction,
    bool? LastNameMatchesExpected = null, bool? LastEditorEnabled = null, bool NativePickerObserved = false)
{
    /// <summary>
    /// Ordinal whitelist of short type names; anything else is recorded as "OtherException", which
    /// is itself listed so reports written by Capture read back.
    /// </summary>
    private static readonly HashSet<string> ExceptionTypes = new(StringComparer.Ordinal)
    {
        "Exception", "OtherException", "ElementNotAvailableException", "ElementNotEnabledException",
        "COMException", "InvalidOperationException", "NullReferenceException", "ArgumentException",
        "ArgumentNullException", "ArgumentOutOfRangeException", "IOException", "FileNotFoundException",
        "DirectoryNotFoundException", "UnauthorizedAccessException", "Win32Exception", "SecurityException",
        "NotSupportedException", "TimeoutException", "ObjectDisposedException", "TypeInitializationException",
        "FileLoadException", "BadImageFormatException", "OutOfMemoryException", "DllNotFoundException",
        "InvalidCastException", "TypeLoadException", "ReflectionTypeLoadException", "TargetInvocationException",
        "FormatException", "AggregateException", "OperationCanceledException", "TaskCanceledException"
    };

    internal static ZCodeProjectFailureDiagnostics Capture(
        Exception error, ZCodeProjectDiagnosticStage stage, ZCodeProjectAction lastAction = ZCodeProjectAction.None,
        bool? lastNameMatchesExpected = null, bool? lastEditorEnabled = null, bool nativePickerObserved = false)
    {
        // Uses the runtime type's Name without namespace, so an unlisted subclass such as a custom
        // IO error becomes "OtherException".
        var type = error.GetType().Name;
        return new(stage, ExceptionTypes.Contains(type) ? type : "OtherException",
            error.HResult, lastAction, lastNameMatchesExpected, lastEditorEnabled, nativePickerObserved);
    }

    /// <summary>
    /// Key names match exactly the set TryRead demands, so a report round-trips.
    /// </summary>
    internal object SafeReport() => new
    {
        stage = Stage.ToString(),
        exception_type = ExceptionType,
        hresult = HResult,
        last_action = LastAction.ToString(),
        last_name_matches_expected = LastNameMatchesExpected,
        last_editor_enabled = LastEditorEnabled,
        native_picker_observed = NativePickerObserved
    };

    /// <summary>
    /// Returns true with null diagnostics when the key is absent or null, and false for any
    /// malformed value.
    /// </summary>
    internal static bool TryRead(JsonElement result, out ZCodeProjectFailureDiagnostics? diagnostics)
    {
        diagnostics = null;
        if (!result.TryGetProperty("diagnostics", out var value)
            || value.ValueKind == JsonValueKind.Null)
            return true;
        if (value.ValueKind != JsonValueKind.Object) return false;
        // Sorted ordinal comparison demands exactly these seven keys; an extra, missing or
        // repeated key fails.
        if (!value.EnumerateObject()
                .Select(p => p.Name)
                .OrderBy(n => n, StringComparer.Ordinal)
                .SequenceEqual(new[]
                {
                    "exception_type", "hresult", "last_action", "last_editor_enabled",
                    "last_name_matches_expected", "native_picker_observed", "stage"
                }))
            return false;
        // hresult must be an integer that fits Int32; a value like 1.5 fails.
        if (value.GetProperty("stage").ValueKind != JsonValueKind.String
            || value.GetProperty("last_action").ValueKind != JsonValueKind.String
            || value.GetProperty("exception_type").ValueKind != JsonValueKind.String
            || value.GetProperty("hresult").ValueKind != JsonValueKind.Number
            || !value.GetProperty("hresult").TryGetInt32(out var raw))
            return false;
        var stageText = value.GetProperty("stage").GetString()!;
        var actionText = value.GetProperty("last_action").GetString()!;
        var type = value.GetProperty("exception_type").GetString()!;
        // Text must equal the enum name exactly, as in TryRestore, and the exception type must be
        // whitelisted.
        if (!Enum.TryParse(stageText, out ZCodeProjectDiagnosticStage stage)
            || !Enum.IsDefined(typeof(ZCodeProjectDiagnosticStage), stage) || stageText != stage.ToString()
            || !Enum.TryParse(actionText, out ZCodeProjectAction action)
            || !Enum.IsDefined(typeof(ZCodeProjectAction), action) || actionText != action.ToString()
            || !ExceptionTypes.Contains(type))
            return false;
        var nameValue = value.GetProperty("last_name_matches_expected");
        var editorValue = value.GetProperty("last_editor_enabled");
        var pickerValue = value.GetProperty("native_picker_observed");
        // The name and editor flags allow null, true or false; the picker flag must be a boolean.
        if (nameValue.ValueKind is not JsonValueKind.Null and not JsonValueKind.True
            and not JsonValueKind.False || editorValue.ValueKind is not JsonValueKind.Null
            and not JsonValueKind.True and not JsonValueKind.False
            || pickerValue.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            return false;
        diagnostics = new(stage, type, raw, action,
            nameValue.ValueKind == JsonValueKind.Null ? null : nameValue.GetBoolean(),
            editorValue.ValueKind == JsonValueKind.Null ? null : editorValue.GetBoolean(),
            pickerValue.GetBoolean());
        return true;
    }
}

/// <summary>
/// Mutable context the preparation steps update as they go; Capture copies its current values into
/// an immutable diagnostic.
/// </summary>
internal sealed class ZCodeProjectDiagnosticContext
{
    internal ZCodeProjectDiagnosticStage Stage { get; set; }
    internal ZCodeProjectAction LastAction { get; set; }
    internal bool? LastNameMatchesExpected { get; set; }
    internal bool? LastEditorEnabled { get; set; }
    internal bool NativePickerObserved { get; set; }

    internal ZCodeProjectFailureDiagnostics Capture(Exception error) => ZCodeProjectFailureDiagnostics.Capture(
        error, Stage, LastAction, LastNameMatchesExpected, LastEditorEnabled, NativePickerObserved);
}
