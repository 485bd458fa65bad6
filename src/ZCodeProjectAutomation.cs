/*
 * Decides, one observation at a time, the next UI step for getting a desktop app to register a
 * project whose root is one fixed Windows workspace folder. A caller builds ZCodeProjectFlow with
 * that folder, then repeatedly passes a ZCodeProjectObservation and the elapsed time to Observe,
 * performs the returned action, and observes again. Observe runs the global guards first, then
 * branches on the observed state, using private flags to remember which path has been taken:
 * creating a new project, or inspecting an existing one. Stop and a verified registration latch
 * into a terminal decision that every later call returns unchanged. All path checks compare
 * against the form produced by TryNormalizeWindowsPath.
 */
namespace VideoToObsidian.Setup;

/// <summary>
/// Snapshot of the UI supplied by the caller for each Observe call; nullable strings mean the value
/// was not read, and an empty string is treated differently from null in the editor branch.
/// </summary>
internal sealed record ZCodeProjectObservation(
    ZCodeProjectState State)
{
    internal bool TargetProcessVerified { get; init; }
    internal bool ManagedWorkspaceVerified { get; init; }
    internal int CandidateWindowCount { get; init; }
    internal bool ControlsUnambiguous { get; init; }
    internal bool CanOpenCreateProject { get; init; }
    internal bool CanOpenProjectInspector { get; init; }
    internal string? ProjectName { get; init; }
    internal string? SelectedRoot { get; init; }
    internal string? RequestedFolderPath { get; init; }
    internal int MatchingProjectCount { get; init; }
    internal IReadOnlyList<string>? TrustRoots { get; init; }
}

internal sealed record ZCodeProjectDecision(
    ZCodeProjectState State,
    ZCodeProjectAction Action,
    ZCodeProjectOutcome Outcome,
    ZCodeProjectReason Reason)
{
    /// <summary>
    /// WaitingForUser is not terminal, so the caller keeps observing while the user signs in or
    /// grants trust.
    /// </summary>
    internal bool IsTerminal => Outcome is ZCodeProjectOutcome.Registered or ZCodeProjectOutcome.Stopped;
    internal bool RequiresUser => Outcome == ZCodeProjectOutcome.WaitingForUser;

    /// <summary>
    /// Emits only enum names; the four Present flags are fixed at false whatever the flow has
    /// observed.
    /// </summary>
    internal object SafeReport() => new
    {
        State = State.ToString(),
        Action = Action.ToString(),
        Outcome = Outcome.ToString(),
        Reason = Reason.ToString(),
        ProjectNamePresent = false,
        SelectedRootPresent = false,
        RequestedFolderPresent = false,
        TrustRootsPresent = false
    };
}

internal sealed class ZCodeProjectFlow
{
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Records every action let through by Once; later branches also query it to learn whether the
    /// folder picker was opened or the exact folder already chosen.
    /// </summary>
    private readonly HashSet<ZCodeProjectAction> _issued = [];
    /// <summary>
    /// Elapsed times must never go backwards; a smaller value stops the flow.
    /// </summary>
    private TimeSpan _lastElapsed;
    /// <summary>
    /// Once set, by Stop or by a verified registration, Observe returns this decision on every
    /// call.
    /// </summary>
    private ZCodeProjectDecision? _terminal;
    private bool _nativeCreationStarted;
    private bool _creationRequested;
    private bool _existingSelected;
    private bool _projectInspectorOpened;
    private bool _projectInspectorRootVerified;
    private bool _projectInspectorCloseRequested;
    private bool _projectNameObserved;
    private bool _lostNameRepairIssued;
    /// <summary>
    /// Elapsed time at which the editor first showed an empty project name; it drives the
    /// one-second grace period before a name repair.
    /// </summary>
    private TimeSpan? _emptyNameSince;

    internal string WorkspacePath { get; }
    internal string ProjectName { get; }

    /// <summary>
    /// The workspace path is stored in normalized form, so any path the app shows must normalize to
    /// the same string to count as a match.
    /// </summary>
    internal ZCodeProjectFlow(string workspacePath, string projectName = "视知库助手", TimeSpan? timeout = null)
    {
        if (!TryNormalizeWindowsPath(workspacePath, out var normalized))
        {
            throw new ArgumentException("A canonical local Windows workspace path is required.", nameof(workspacePath));
        }
        if (string.IsNullOrWhiteSpace(projectName) || projectName.Any(char.IsControl))
        {
            throw new ArgumentException("A nonempty project name is required.", nameof(projectName));
        }

        WorkspacePath = normalized;
        ProjectName = projectName;
        // With no timeout given the limit is 90 seconds; any value that is zero or less, or over
        // ten minutes, is rejected.
        _timeout = timeout ?? TimeSpan.FromSeconds(90);
        if (_timeout <= TimeSpan.Zero || _timeout > TimeSpan.FromMinutes(10))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
    }

    /// <summary>
    /// Guards run in a fixed order: time, process, workspace, window count, then state, so the
    /// earliest failing check decides the stop reason. For example, elapsed 5s followed by 4s stops
    /// with InvalidObservationTime, and that stop is then latched.
    /// </summary>
    internal ZCodeProjectDecision Observe(ZCodeProjectObservation observation, TimeSpan elapsed)
    {
        if (_terminal is not null)
        {
            return _terminal;
        }
        var state = observation.State;
        if (elapsed < TimeSpan.Zero || elapsed < _lastElapsed)
        {
            return Stop(state, ZCodeProjectReason.InvalidObservationTime);
        }
        // Recorded before the timeout test, so an observation at or past the timeout still
        // advances the clock it is compared against.
        _lastElapsed = elapsed;
        if (elapsed >= _timeout)
        {
            return Stop(state, ZCodeProjectReason.Timeout);
        }
        if (!observation.TargetProcessVerified)
        {
            return Stop(state, ZCodeProjectReason.ProcessNotVerified);
        }
        if (!observation.ManagedWorkspaceVerified)
        {
            return Stop(state, ZCodeProjectReason.ManagedWorkspaceNotVerified);
        }
        if (observation.CandidateWindowCount > 1 || observation.CandidateWindowCount < 0)
        {
            return Stop(state, ZCodeProjectReason.AmbiguousWindows);
        }
        // IsDefined catches integers cast to the enum that name no member.
        if (state == ZCodeProjectState.Unknown || !Enum.IsDefined(state))
        {
            return Stop(state, ZCodeProjectReason.UnknownSurface);
        }
        if (state == ZCodeProjectState.Error)
        {
            return Stop(state, ZCodeProjectReason.UnexpectedError);
        }
        // Zero windows is acceptable only while waiting for the window to appear; in any other
        // state it counts as ambiguity and stops the flow.
        if (observation.CandidateWindowCount == 0)
        {
            return state == ZCodeProjectState.WaitingWindow
                ? Wait(state, ZCodeProjectReason.WindowPending)
                : Stop(state, ZCodeProjectReason.AmbiguousWindows);
        }
        // Leaving the editor restarts the empty-name grace period from scratch on the next editor
        // visit.
        if (state != ZCodeProjectState.Editor)
        {
            _emptyNameSince = null;
        }

        if (state == ZCodeProjectState.WaitingSignIn)
        {
            return new ZCodeProjectDecision(
                state,
                ZCodeProjectAction.None,
                ZCodeProjectOutcome.WaitingForUser,
                ZCodeProjectReason.SignInRequired);
        }
        // The prompt must list exactly one root, and that root must be the workspace; the trust
        // decision is left to the user.
        if (state == ZCodeProjectState.TrustPrompt)
        {
            return observation.TrustRoots is not { Count: 1 } roots || !PathMatches(roots[0])
                ? Stop(state, ZCodeProjectReason.InvalidTrustRoots)
                : new ZCodeProjectDecision(
                    state,
                    ZCodeProjectAction.None,
                    ZCodeProjectOutcome.WaitingForUser,
                    ZCodeProjectReason.TrustRequired);
        }
        // Success needs exactly one matching project whose selected root is the workspace; the
        // success decision is latched like a stop.
        if (state == ZCodeProjectState.Registered)
        {
            if (observation.MatchingProjectCount != 1)
            {
                return Stop(state, ZCodeProjectReason.AmbiguousProjects);
            }
            if (!PathMatches(observation.SelectedRoot))
            {
                return Stop(state, ZCodeProjectReason.RootMismatch);
            }
            return _terminal = new ZCodeProjectDecision(
                state,
                ZCodeProjectAction.None,
                ZCodeProjectOutcome.Registered,
                ZCodeProjectReason.RegistrationObserved);
        }
        // From here on every state needs unambiguous controls before any action is issued.
        if (!observation.ControlsUnambiguous)
        {
            return Stop(state, ZCodeProjectReason.AmbiguousControls);
        }

        // Name and root are checked only when the observation carries them; a missing root leads
        // to the inspector instead.
        if (state == ZCodeProjectState.ExistingProject)
        {
            if (observation.MatchingProjectCount != 1)
            {
                return Stop(state, ZCodeProjectReason.AmbiguousProjects);
            }
            if (observation.ProjectName is not null && observation.ProjectName != ProjectName)
            {
                return Stop(state, ZCodeProjectReason.ProjectNameMismatch);
            }
            if (observation.SelectedRoot is not null && !PathMatches(observation.SelectedRoot))
            {
                return Stop(state, ZCodeProjectReason.RootMismatch);
            }
            // Once the inspector has shown the right name and root and been asked to close,
            // returning to this list finishes the flow as Registered.
            if (_projectInspectorRootVerified && _projectInspectorCloseRequested)
            {
                _terminal = new ZCodeProjectDecision(
                    ZCodeProjectState.Registered,
                    ZCodeProjectAction.None,
                    ZCodeProjectOutcome.Registered,
                    ZCodeProjectReason.RegistrationVerifiedByInspector);
                return _terminal;
            }
            if (_projectInspectorOpened)
            {
                return Wait(state, ZCodeProjectReason.ActionPending);
            }
            // The inspector is opened at most once; while it is pending, the check above turns
            // further visits into waits.
            if (observation.SelectedRoot is null)
            {
                if (!observation.CanOpenProjectInspector)
                {
                    return Stop(state, ZCodeProjectReason.ProjectInspectionUnavailable);
                }
                _projectInspectorOpened = true;
                return Once(state, ZCodeProjectAction.OpenProjectInspector, ZCodeProjectReason.InspectExistingProject);
            }
            if (_creationRequested)
            {
                return Wait(state, ZCodeProjectReason.CreationPending);
            }
            // Marks the existing-project route, so every later state outside this list and the
            // inspector just waits.
            _existingSelected = true;
            return Once(state, ZCodeProjectAction.SelectExistingProject, ZCodeProjectReason.SelectRegisteredProject);
        }
        // Reachable only after this flow opened the inspector; here the name must match exactly,
        // so a null name also stops.
        if (state == ZCodeProjectState.ProjectInspector)
        {
            if (!_projectInspectorOpened)
            {
                return Stop(state, ZCodeProjectReason.UnexpectedTransition);
            }
            if (observation.MatchingProjectCount != 1)
            {
                return Stop(state, ZCodeProjectReason.AmbiguousProjects);
            }
            if (observation.ProjectName != ProjectName)
            {
                return Stop(state, ZCodeProjectReason.ProjectNameMismatch);
            }
            if (!PathMatches(observation.SelectedRoot))
            {
                return Stop(state, ZCodeProjectReason.RootMismatch);
            }
            _projectInspectorRootVerified = true;
            _projectInspectorCloseRequested = true;
            return Once(state, ZCodeProjectAction.CloseProjectInspector, ZCodeProjectReason.CloseVerifiedProjectInspector);
        }
        if (_existingSelected)
        {
            return Wait(state, ZCodeProjectReason.ActionPending);
        }

        // The create form is requested only once and only when the observation says it can be
        // opened; otherwise the flow keeps waiting.
        if (state == ZCodeProjectState.WaitingWindow)
        {
            if (_creationRequested)
            {
                return Wait(state, ZCodeProjectReason.CreationPending);
            }
            if (!observation.CanOpenCreateProject)
            {
                return Wait(state, ZCodeProjectReason.WindowPending);
            }
            _nativeCreationStarted = true;
            return Once(state, ZCodeProjectAction.OpenCreateProject, ZCodeProjectReason.OpenCreationForm);
        }
        // The editor is expected only after this flow started native creation; an editor reached
        // any other way stops the flow.
        if (state == ZCodeProjectState.Editor)
        {
            if (!_nativeCreationStarted)
            {
                return Stop(state, ZCodeProjectReason.UnexpectedTransition);
            }
            if (observation.SelectedRoot is not null && !PathMatches(observation.SelectedRoot))
            {
                return Stop(state, ZCodeProjectReason.RootMismatch);
            }
            if (_creationRequested)
            {
                return Wait(state, ZCodeProjectReason.CreationPending);
            }
            if (observation.ProjectName != ProjectName)
            {
                // Until the correct name has been seen and the folder picker opened, a wrong name
                // asks for the name to be filled; repeats become ActionPending waits through Once.
                if (!_projectNameObserved || !_issued.Contains(ZCodeProjectAction.OpenFolderPicker))
                {
                    return Once(state, ZCodeProjectAction.FillProjectName, ZCodeProjectReason.SetProjectName);
                }
                if (observation.ProjectName is null)
                {
                    _emptyNameSince = null;
                    return Wait(state, ZCodeProjectReason.AwaitingFreshProjectName);
                }
                // A nonempty name other than the expected one is never repaired; it stops the
                // flow.
                if (observation.ProjectName.Length != 0)
                {
                    return Stop(state, ZCodeProjectReason.ProjectNameMismatch);
                }
                if (observation.SelectedRoot is null)
                {
                    _emptyNameSince = null;
                    return Wait(state, ZCodeProjectReason.AwaitingFreshProjectName);
                }
                // Only one repair is allowed; after it the flow waits with a reason the caller can
                // see.
                if (_lostNameRepairIssued)
                {
                    return Wait(state, ZCodeProjectReason.ProjectNameRecoveryExhausted);
                }
                // Example: the name first shows empty at 10.2s, so the clock starts at 10.2; at
                // 10.8s the gap is 0.6s and the flow waits; at 11.3s the gap is 1.1s and a repair
                // is issued.
                var emptySince = _emptyNameSince ??= elapsed;
                if (elapsed - emptySince < TimeSpan.FromSeconds(1))
                {
                    return Wait(state, ZCodeProjectReason.AwaitingFreshProjectName);
                }
                _lostNameRepairIssued = true;
                // Built directly instead of through Once, because FillProjectName is already
                // recorded in the issued set and Once would turn it into a wait.
                return new ZCodeProjectDecision(
                    state,
                    ZCodeProjectAction.FillProjectName,
                    ZCodeProjectOutcome.Continue,
                    ZCodeProjectReason.RecoverLostProjectName);
            }
            // The correct name has now been seen, which is what allows the lost-name repair logic
            // above to take effect later.
            _projectNameObserved = true;
            _emptyNameSince = null;
            if (observation.SelectedRoot is null)
            {
                return Once(state, ZCodeProjectAction.OpenFolderPicker, ZCodeProjectReason.ChooseSourceFolder);
            }
            // Setting this first makes later editor visits wait and makes a reappearing folder
            // picker stop the flow.
            _creationRequested = true;
            return Once(state, ZCodeProjectAction.RequestCreate, ZCodeProjectReason.CreateWithVerifiedRoot);
        }
        // The picker is valid only after this flow opened it and before creation was requested.
        if (state == ZCodeProjectState.FolderPicker)
        {
            if (!_nativeCreationStarted || !_issued.Contains(ZCodeProjectAction.OpenFolderPicker) || _creationRequested)
            {
                return Stop(state, ZCodeProjectReason.UnexpectedTransition);
            }
            if (observation.SelectedRoot is not null && !PathMatches(observation.SelectedRoot))
            {
                return Stop(state, ZCodeProjectReason.RootMismatch);
            }
            if (observation.RequestedFolderPath is not null && !PathMatches(observation.RequestedFolderPath))
            {
                return Stop(state, ZCodeProjectReason.RootMismatch);
            }
            // The first visit selects the exact folder; after that, once the picker shows the
            // requested path, which has just been checked against the workspace, that path is
            // submitted; otherwise Once yields ActionPending.
            if (observation.SelectedRoot is null)
            {
                if (_issued.Contains(ZCodeProjectAction.SelectExactManagedFolder)
                    && observation.RequestedFolderPath is not null)
                {
                    return Once(
                        state,
                        ZCodeProjectAction.SubmitRequestedFolderPath,
                        ZCodeProjectReason.SubmitExactFolderRequest);
                }
                return Once(state, ZCodeProjectAction.SelectExactManagedFolder, ZCodeProjectReason.SetExactFolder);
            }
            return Once(state, ZCodeProjectAction.ConfirmFolderSelection, ZCodeProjectReason.ConfirmExactFolder);
        }
        // Defined states without a branch above stop the flow instead of guessing an action.
        return Stop(state, ZCodeProjectReason.UnknownSurface);
    }

    /// <summary>
    /// Null or unnormalizable text never matches; the comparison ignores case, so c:/Work/Vault/
    /// matches C:\work\vault.
    /// </summary>
    private bool PathMatches(string? observed)
    {
        return observed is not null
            && TryNormalizeWindowsPath(observed, out var normalized)
            && string.Equals(normalized, WorkspacePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives each action a single chance to be issued; asking for it again returns a wait rather
    /// than a repeat of the action.
    /// </summary>
    private ZCodeProjectDecision Once(
        ZCodeProjectState state,
        ZCodeProjectAction action,
        ZCodeProjectReason reason)
    {
        if (!_issued.Add(action))
        {
            return Wait(state, ZCodeProjectReason.ActionPending);
        }
        return new ZCodeProjectDecision(state, action, ZCodeProjectOutcome.Continue, reason);
    }

    private static ZCodeProjectDecision Wait(ZCodeProjectState state, ZCodeProjectReason reason)
    {
        return new ZCodeProjectDecision(state, ZCodeProjectAction.Wait, ZCodeProjectOutcome.Continue, reason);
    }

    private ZCodeProjectDecision Stop(ZCodeProjectState state, ZCodeProjectReason reason)
    {
        return _terminal = new ZCodeProjectDecision(
            state,
            ZCodeProjectAction.None,
            ZCodeProjectOutcome.Stopped,
            reason);
    }

    /// <summary>
    /// Accepts only drive-letter absolute paths with at least one folder below the drive; forward
    /// slashes become backslashes, trailing backslashes are removed, and the drive letter is
    /// upper-cased.
    /// </summary>
    internal static bool TryNormalizeWindowsPath(string? value, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl))
        {
            return false;
        }

        var candidate = value.Replace('/', '\\');
        if (candidate.Length < 4 || !char.IsAsciiLetter(candidate[0]) || candidate[1] != ':' || candidate[2] != '\\')
        {
            return false;
        }

        // A drive root such as C:\ trims to C:, which has length 2 and is rejected.
        candidate = candidate.TrimEnd('\\');
        if (candidate.Length < 4)
        {
            return false;
        }

        var parts = candidate[3..].Split('\\');
        // Empty segments reject doubled separators: d:/Data//x becomes d:\Data\\x, whose split
        // yields an empty part. Dot segments, trailing spaces or dots, and reserved characters are
        // also refused.
        if (parts.Length == 0 || parts.Any(part => part.Length == 0
            || part is "." or ".."
            || part.EndsWith(' ') || part.EndsWith('.')
            || part.IndexOfAny(['<', '>', ':', '"', '|', '?', '*']) >= 0))
        {
            return false;
        }

        // Only the drive letter changes case; the remaining characters keep their case, which is
        // why PathMatches compares without regard to case.
        normalized = char.ToUpperInvariant(candidate[0]) + candidate[1..];
        return true;
    }
}
