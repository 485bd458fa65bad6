/*
 * Drives ZCodeProjectFlow with a sequence of observations and an advancing clock, checking the
 * action chosen at each step and the final outcome. Seen gives a baseline observation in which
 * every safety check passes, and tests change single fields with 'with'. The flow turns a repeated
 * action into a wait. It stops for good on unsafe input, a clock that moves backward, or a
 * timeout.
 */
using System.Text.Json;

namespace VideoToObsidian.Setup.Tests;

public sealed class ZCodeProjectFlowTests
{
    private const string Workspace = @"C:\Work\Vault";
    private const string Name = "视知库助手";
    /// <summary>
    /// This spelling normalizes to Workspace, as the last test shows for the same string.
    /// </summary>
    private readonly ZCodeProjectFlow _flow = new("c:/Work/Vault/");
    private TimeSpan _clock;

    /// <summary>
    /// The baseline has one candidate window, a verified process and workspace, unambiguous
    /// controls and one matching project.
    /// </summary>
    private static ZCodeProjectObservation Seen(ZCodeProjectState state) => new(state)
    {
        TargetProcessVerified = true,
        ManagedWorkspaceVerified = true,
        CandidateWindowCount = 1,
        ControlsUnambiguous = true,
        CanOpenCreateProject = true,
        CanOpenProjectInspector = true,
        MatchingProjectCount = 1
    };

    private ZCodeProjectDecision Step(ZCodeProjectObservation observation, double seconds = 1)
    {
        // Observe takes elapsed time. Step adds seconds before each call, and a negative value
        // moves the clock backward.
        _clock += TimeSpan.FromSeconds(seconds);
        return _flow.Observe(observation, _clock);
    }

    private void Expect(ZCodeProjectAction action, ZCodeProjectObservation observation) =>
        Assert.Equal(action, Step(observation).Action);

    /// <summary>
    /// Walks the create path up to the folder picker: a waiting window opens create, an empty
    /// editor gets the name filled, and an editor showing Name opens the picker.
    /// </summary>
    private void OpenPickerWithName()
    {
        Expect(ZCodeProjectAction.OpenCreateProject, Seen(ZCodeProjectState.WaitingWindow));
        Expect(ZCodeProjectAction.FillProjectName, Seen(ZCodeProjectState.Editor));
        Expect(ZCodeProjectAction.OpenFolderPicker, Seen(ZCodeProjectState.Editor) with { ProjectName = Name });
    }

    [Fact]
    public void CreatesAndRegistersTheProject()
    {
        OpenPickerWithName();
        Expect(ZCodeProjectAction.SelectExactManagedFolder, Seen(ZCodeProjectState.FolderPicker));
        Expect(ZCodeProjectAction.ConfirmFolderSelection, Seen(ZCodeProjectState.FolderPicker) with { SelectedRoot = Workspace });
        // The root comparison ignores case and a trailing separator, so c:\work\vault\ matches
        // Workspace.
        Expect(ZCodeProjectAction.RequestCreate, Seen(ZCodeProjectState.Editor) with { ProjectName = Name, SelectedRoot = @"c:\work\vault\" });

        var done = Step(Seen(ZCodeProjectState.Registered) with { SelectedRoot = Workspace });

        Assert.Equal(ZCodeProjectOutcome.Registered, done.Outcome);
        Assert.True(done.IsTerminal);
        // The serialized report holds only enum names and presence flags, with no name or path
        // text.
        Assert.Equal(
            """{"State":"Registered","Action":"None","Outcome":"Registered","Reason":"RegistrationObserved","ProjectNamePresent":"""
            + """false,"SelectedRootPresent":false,"RequestedFolderPresent":false,"TrustRootsPresent":false}""",
            JsonSerializer.Serialize(done.SafeReport()));
    }

    [Fact]
    public void VerifiesAnExistingProjectThroughTheInspector()
    {
        // An existing project is checked by opening the inspector, reading name and root there and
        // closing it. Seeing ExistingProject again then counts as registered.
        Expect(ZCodeProjectAction.OpenProjectInspector, Seen(ZCodeProjectState.ExistingProject));
        Expect(ZCodeProjectAction.CloseProjectInspector,
            Seen(ZCodeProjectState.ProjectInspector) with { ProjectName = Name, SelectedRoot = Workspace });

        var done = Step(Seen(ZCodeProjectState.ExistingProject));

        Assert.Equal(ZCodeProjectReason.RegistrationVerifiedByInspector, done.Reason);
        Assert.Equal(ZCodeProjectOutcome.Registered, done.Outcome);
    }

    [Fact]
    public void StopsForGoingBackInTimeAndStaysStopped()
    {
        // The clock goes to 5 s and then to 4 s. The backward step stops the flow, and every later
        // observation repeats that reason.
        Step(Seen(ZCodeProjectState.WaitingWindow), 5);

        Assert.Equal(ZCodeProjectReason.InvalidObservationTime, Step(Seen(ZCodeProjectState.WaitingWindow), -1).Reason);
        var after = Step(Seen(ZCodeProjectState.WaitingWindow));
        Assert.Equal(ZCodeProjectOutcome.Stopped, after.Outcome);
        Assert.Equal(ZCodeProjectReason.InvalidObservationTime, after.Reason);
    }

    [Fact]
    public void StopsOnAnUnsafeObservation()
    {
        // Each case uses a fresh flow. 90 s already exceeds the flow's time limit; the other cases
        // are two candidate windows, a trust prompt for another root, and a registered project
        // under a different root.
        var cases = new (ZCodeProjectObservation Observation, double Seconds, ZCodeProjectReason Reason)[]
        {
            (Seen(ZCodeProjectState.WaitingWindow), 90, ZCodeProjectReason.Timeout),
            (Seen(ZCodeProjectState.WaitingWindow) with { CandidateWindowCount = 2 }, 1, ZCodeProjectReason.AmbiguousWindows),
            (Seen(ZCodeProjectState.TrustPrompt) with { TrustRoots = [@"C:\Other"] }, 1, ZCodeProjectReason.InvalidTrustRoots),
            (Seen(ZCodeProjectState.Registered) with { SelectedRoot = @"C:\Work\Vault2" }, 1, ZCodeProjectReason.RootMismatch)
        };
        foreach (var (observation, seconds, reason) in cases)
        {
            var decision = new ZCodeProjectFlow(Workspace).Observe(observation, TimeSpan.FromSeconds(seconds));

            Assert.Equal((ZCodeProjectOutcome.Stopped, reason), (decision.Outcome, decision.Reason));
        }
    }

    [Fact]
    public void WaitsForTheUserOnAPromptForItsOwnRoot()
    {
        // A trust prompt that lists only the workspace, written with forward slashes, is handed to
        // the user instead of being acted on.
        var decision = Step(Seen(ZCodeProjectState.TrustPrompt) with { TrustRoots = ["C:/Work/Vault"] });

        Assert.True(decision.RequiresUser);
        Assert.Equal(ZCodeProjectReason.TrustRequired, decision.Reason);
    }

    [Fact]
    public void ARepeatedActionBecomesAWait()
    {
        Expect(ZCodeProjectAction.OpenCreateProject, Seen(ZCodeProjectState.WaitingWindow));

        // Seeing the same state right after OpenCreateProject gives Wait instead of a second
        // click.
        var again = Step(Seen(ZCodeProjectState.WaitingWindow));

        Assert.Equal((ZCodeProjectAction.Wait, ZCodeProjectReason.ActionPending), (again.Action, again.Reason));
    }

    [Fact]
    public void RefillsALostNameOnceAfterOneSecond()
    {
        OpenPickerWithName();
        var emptied = Seen(ZCodeProjectState.Editor) with { ProjectName = "", SelectedRoot = Workspace };

        // The name goes empty at t, and the flow keeps waiting at t and at t+0.9 s. At t+1 s it
        // refills the name once. A later empty observation ends with recovery exhausted.
        Assert.Equal(ZCodeProjectReason.AwaitingFreshProjectName, Step(emptied).Reason);
        Assert.Equal(ZCodeProjectReason.AwaitingFreshProjectName, Step(emptied, 0.9).Reason);
        var refill = Step(emptied, 0.1);
        Assert.Equal((ZCodeProjectAction.FillProjectName, ZCodeProjectReason.RecoverLostProjectName), (refill.Action, refill.Reason));
        Assert.Equal(ZCodeProjectReason.ProjectNameRecoveryExhausted, Step(emptied, 5).Reason);
    }

    [Theory]
    [InlineData("c:/Work/Vault/", true)]
    [InlineData(@"C:\", false)]
    [InlineData(@"\\server\share\Vault", false)]
    [InlineData(@"C:\Work\..\Vault", false)]
    public void NormalizesOnlyCanonicalDrivePaths(string path, bool accepted)
    {
        Assert.Equal(accepted, ZCodeProjectFlow.TryNormalizeWindowsPath(path, out var normalized));
        Assert.Equal(accepted ? Workspace : "", normalized);
    }
}
