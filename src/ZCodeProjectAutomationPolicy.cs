using System.Runtime.InteropServices;

namespace VideoToObsidian.Setup;

internal enum ZCodeProjectAction
{
    None,
    Wait,
    OpenCreateProject,
    FillProjectName,
    OpenFolderPicker,
    SelectExactManagedFolder,
    SubmitRequestedFolderPath,
    ConfirmFolderSelection,
    RequestCreate,
    SelectExistingProject,
    OpenProjectInspector,
    CloseProjectInspector
}
internal enum ZCodeContinuationKind
{ None, SignIn, Trust, Startup }
internal enum RuntimeMoveStep
{ CurrentToBackup, StagedToCurrent, NewToRejected, BackupToCurrent }
internal enum ZCodeProjectOutcome
{ Continue, WaitingForUser, Registered, Stopped }
internal enum ZCodeProjectDiagnosticStage
{
    PathValidation, WorkspaceValidation, ApplicationVerification,
    ProviderInitialization, ApplicationRevalidation, DesktopEnumeration,
    TargetWindowEnumeration, NativeDialogObservation, MainTreeObservation,
    TrustObservation, InspectorObservation, EditorObservation,
    StartupClassification, SidebarObservation, WindowBindingValidation,
    PolicyObservation, PreActionValidation, ExecuteAction, NameWrite,
    FolderSelection, FolderPathWrite, InvokeAcquire, InvocationWait,
    WorkerPreflight, WorkerLaunch, WorkerWait, WorkerReportRead
}
internal enum ZCodeProjectReason
{
    WindowPending, SignInRequired, OpenCreationForm, SetProjectName,
    ChooseSourceFolder, SetExactFolder, SubmitExactFolderRequest,
    ConfirmExactFolder, CreateWithVerifiedRoot,
    SelectRegisteredProject, ActionPending, CreationPending,
    TrustRequired, RegistrationObserved, UnknownSurface, UnexpectedError,
    Timeout, InvalidObservationTime, ProcessNotVerified,
    ManagedWorkspaceNotVerified, AmbiguousWindows, AmbiguousControls,
    RootMismatch, AmbiguousProjects, InvalidTrustRoots,
    UnexpectedTransition, ProjectNameMismatch,
    InspectExistingProject, CloseVerifiedProjectInspector,
    ProjectInspectionUnavailable, RegistrationVerifiedByInspector,
    AwaitingFreshProjectName, RecoverLostProjectName,
    ProjectNameRecoveryExhausted
}


/// <summary>
/// Bounds retries after transient UI-reading errors: at most 3 in a row and 6 in total, all before
/// the deadline.
/// </summary>
internal sealed class ZCodeUiObservationRetryBudget(TimeSpan deadline)
{
    internal const int MaximumConsecutiveRetries = 3;
    internal const int MaximumTotalRetries = 6;
    private int _consecutive, _total;
    private TimeSpan _lastElapsed;
    internal bool TryRetry(
        Exception error,
        TimeSpan elapsed)
    {
        // Elapsed time must be non-negative and not earlier than the last retry, so a reset or
        // reordered clock cannot reopen the budget.
        if (!ZCodeUiObservationPolicy.IsTransientObservationFailure(error) ||
            elapsed < TimeSpan.Zero || elapsed < _lastElapsed ||
            elapsed >= deadline || _consecutive >= MaximumConsecutiveRetries ||
            _total >= MaximumTotalRetries)
        {
            return false;
        }

        _lastElapsed = elapsed;
        _consecutive++;
        _total++;
        // A retry still performs only a complete fresh observation.  Its
        // result is also semantically gated by the public decision table, so
        // error recovery never promotes stale or unverified UI facts into an
        // authorization merely by treating the error as retryable.
        return true;
    }
    /// <summary>
    /// Only the consecutive count resets on success; the total keeps counting, so alternating
    /// failures still stop after 6.
    /// </summary>
    internal void ObservationSucceeded() => _consecutive = 0;
}

internal static class ZCodeUiObservationPolicy
{
    /// <summary>
    /// The unchecked casts turn these HRESULTs, which exceed int.MaxValue, into the negative values
    /// COMException.HResult reports.
    /// </summary>
    private const int RpcCallRejected = unchecked((int)0x80010001);
    private const int RpcDisconnected = unchecked((int)0x80010108);
    private const int RpcServerCallRetryLater = unchecked((int)0x8001010A);
    private const int UiaElementNotAvailable = unchecked((int)0x80040201);
    private const int RpcServerUnavailable = unchecked((int)0x800706BA);
    private const int UiaTimeout = unchecked((int)0x80131505);

    internal static IReadOnlyList<TObserved>
        InspectVerifiedWindows<THandle, TObserved>(
            IEnumerable<THandle> handles,
            Func<THandle, bool> visible,
            Func<THandle, int> processId,
            Func<int, bool> processVerified,
            Func<THandle, string> className,
            Func<THandle, int, string, TObserved?> inspect)
        where TObserved : class
    {
        var observed = new List<TObserved>();
        // Windows are kept in input order; a null result from inspect drops that window without
        // stopping the scan.
        foreach (var handle in handles)
        {
            if (!visible(handle))
            {
                continue;
            }
            var pid = processId(handle);
            // A non-positive process id is skipped before the verification callback is asked.
            if (pid <= 0 || !processVerified(pid))
            {
                continue;
            }
            // The process gate normally rejects every unrelated desktop.
            // Keeping this exact cheap class guard also prevents a direct,
            // non-injectable caller from presenting an arbitrary same-PID
            // visible window as project evidence.
            var handleClass = className(handle);
            if (handleClass != "Chrome_WidgetWin_1" &&
                handleClass != "#32770")
            {
                continue;
            }
            var item = inspect(handle, pid, handleClass);
            if (item is not null)
            {
                // Preserve every presentable verified candidate.  The
                // orchestrator still requires exactly one managed workspace
                // and exactly one target root before acting; capping or
                // privileging one category could otherwise hide a legitimate
                // project/trust transition or manufacture ambiguity.
                observed.Add(item);
            }
        }
        return observed;
    }

    internal static bool IsTransientObservationFailure(Exception error)
    {
        // Keep this seam independent of a persistent UIA subscription.
        // These exact failures are provider errors, not UI state or user
        // abandonment: a later wait must start a fresh observation before
        // deriving a fact or permitting the existing BeginningAuthorized
        // invocation gate.  Other framework exceptions retain today's no
        // action/diagnostic behavior.
        return error.GetType().FullName ==
            "System.Windows.Automation.ElementNotAvailableException" ||
            error is COMException com && com.HResult is RpcCallRejected
                or RpcDisconnected or RpcServerCallRetryLater
                or UiaElementNotAvailable or RpcServerUnavailable
                or UiaTimeout;
    }
}
