/*
 * Checks ZCodeStartupSurface.Classify, which maps the text and button nodes of a startup window to
 * a surface kind and reason. It also checks ZCodeStartupPending, which keeps the last pending
 * reason fresh for a short time. Each screen is recognized only from its expected mix of texts and
 * buttons. Mixed screens, extra status text, an unknown modal or too many nodes give Unknown.
 */
namespace VideoToObsidian.Setup.Tests;

public sealed class ZCodeStartupSurfaceTests
{
    private const string Help = "准备完成后将自动进入 ZCode。历史记录较多时可能需要较长时间，请保持应用运行。";
    private static readonly string[] SkipAndExit = ["B:跳过", "B:退出引导"];

    /// <summary>
    /// Names prefixed "B:" become buttons with the prefix stripped, and all others become text
    /// nodes.
    /// </summary>
    private static ZCodeStartupNode[] Nodes(params string[] names) => names
        .Select(n => n.StartsWith("B:")
            ? new ZCodeStartupNode(ZCodeStartupNodeKind.Button, n[2..])
            : new ZCodeStartupNode(ZCodeStartupNodeKind.Text, n))
        .ToArray();

    private static ZCodeStartupClassification Classify(params string[] names) => ZCodeStartupSurface.Classify(Nodes(names));

    [Fact]
    public void RecognisesEachStartupScreen()
    {
        var signIn = new ZCodeStartupClassification(ZCodeStartupSurfaceKind.SignIn, ZCodeStartupReason.SignInRequired);
        var onboarding = new ZCodeStartupClassification(ZCodeStartupSurfaceKind.Onboarding, ZCodeStartupReason.FirstRunSetupRequired);

        // The first sign-in case has a line break and extra spaces inside its texts and is still
        // recognized.
        Assert.Equal(signIn, Classify("欢迎来到\nZCode", " 连接账号， 开始使用 ZCode", "B:连接 Z.ai 继续使用"));
        Assert.Equal(signIn, Classify("欢迎来到 ZCode", "连接账号，开始使用 ZCode", "B:取消", "等待 OAuth 完成认证..."));
        Assert.Equal(onboarding, Classify("欢迎使用 ZCode", "B:开始使用 ZCode", "B:数据迁移向导"));
        // The onboarding steps share the skip and exit buttons and differ in their texts.
        Assert.Equal(onboarding, Classify([.. SkipAndExit, "你的主要工作方向是？", "选择最接近你日常工作的一项，让 ZCode 更懂你的工作。", "B:下一步"]));
        Assert.Equal(onboarding, Classify([.. SkipAndExit, "选择适合你的 UI 模式", "你希望 ZCode 如何呈现工作过程？", "B:下一步"]));
        Assert.Equal(onboarding, Classify([.. SkipAndExit, "选择你的工作助手偏好", "按需开启以下功能。", "B:正在保存…"]));
        Assert.Equal(new(ZCodeStartupSurfaceKind.StartupFailed, ZCodeStartupReason.StartupPreparationFailed),
            Classify("无法完成启动准备", "B:复制诊断信息", "B:退出"));
        Assert.Equal(new(ZCodeStartupSurfaceKind.LocalDataStartup, ZCodeStartupReason.LocalDataUpgrading),
            Classify(Help, "B:退出", "正在升级本地数据"));
    }

    [Fact]
    public void AmbiguousOrClutteredScreensAreUnknown()
    {
        var unknown = new ZCodeStartupClassification(ZCodeStartupSurfaceKind.Unknown, ZCodeStartupReason.UnknownSurface);
        var upgrading = Nodes(Help, "B:退出", "正在升级本地数据");

        // An extra status text makes the upgrade screen Unknown, and the status text without the
        // help line is not enough either.
        Assert.Equal(unknown, Classify(Help, "B:退出", "正在升级本地数据", "正在保存更新"));
        Assert.Equal(unknown, Classify("正在升级本地数据", "B:退出"));
        // Texts from two onboarding steps together give Unknown. The preference step is recognized
        // only while its button shows the saving label, not the next-step label.
        Assert.Equal(unknown, Classify([.. SkipAndExit, "你的主要工作方向是？", "选择适合你的 UI 模式", "你希望 ZCode 如何呈现工作过程？", "B:下一步"]));
        Assert.Equal(unknown, Classify([.. SkipAndExit, "选择你的工作助手偏好", "按需开启以下功能。", "B:下一步"]));
        Assert.Equal(unknown, ZCodeStartupSurface.Classify(upgrading, hasUnknownModal: true));
        // The node limit is 4000: three nodes plus 3997 still classify, while three plus 3998
        // (4001 nodes) give Unknown.
        Assert.Equal(unknown, ZCodeStartupSurface.Classify([.. upgrading, .. Enumerable.Repeat(upgrading[0], 3998)]));
        Assert.Equal(ZCodeStartupSurfaceKind.LocalDataStartup, ZCodeStartupSurface.Classify([.. upgrading, .. Enumerable.Repeat(upgrading[0], 3997)]).Kind);
    }

    [Fact]
    public void APendingReasonStaysFreshForTwoSeconds()
    {
        var pending = new ZCodeStartupPending();
        // A reason observed at 10 s stays fresh through 12 s inclusive and is stale just after. It
        // is not reported for a time before the observation.
        pending.Observe(Classify(Help, "B:退出", "正在准备本地数据"), windowMissing: false, TimeSpan.FromSeconds(10));

        Assert.True(pending.TryGetFreshReason(TimeSpan.FromSeconds(12), out var reason));
        Assert.Equal(ZCodeStartupReason.LocalDataPreparing, reason);
        Assert.False(pending.TryGetFreshReason(TimeSpan.FromSeconds(12.001), out _));
        Assert.False(pending.TryGetFreshReason(TimeSpan.FromSeconds(9), out _));

        // A failure screen clears the pending reason, while a missing window sets
        // StartupWindowNotReady.
        pending.Observe(Classify("无法完成启动准备", "B:复制诊断信息", "B:退出"), false, TimeSpan.FromSeconds(13));
        Assert.False(pending.TryGetFreshReason(TimeSpan.FromSeconds(13), out _));
        pending.Observe(Classify(), windowMissing: true, TimeSpan.FromSeconds(14));
        Assert.True(pending.TryGetFreshReason(TimeSpan.FromSeconds(14), out reason));
        Assert.Equal(ZCodeStartupReason.StartupWindowNotReady, reason);
    }
}
