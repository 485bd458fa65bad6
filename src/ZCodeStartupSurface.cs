/*
 * Sorts a flat list of observed UI nodes (kind plus name) into one startup surface: sign-in,
 * onboarding, startup failure, a local-data startup phase or Unknown. Classify tests the surfaces
 * in a fixed order and matches texts and buttons by whitespace-insensitive equality against fixed
 * strings. It falls back to Unknown on an unknown modal, more than 4000 nodes, or any ambiguity
 * such as two onboarding panels or two data phases shown together. ZCodeStartupPending keeps the
 * last local-data or missing-window reason and hands it out only for two seconds after it was
 * observed.
 */
namespace VideoToObsidian.Setup;

internal sealed record ZCodeStartupNode(
    ZCodeStartupNodeKind Kind,
    string Name);

internal sealed record ZCodeStartupClassification(
    ZCodeStartupSurfaceKind Kind,
    ZCodeStartupReason Reason);

internal static class ZCodeStartupSurface
{
    private const string StartupHelp =
        "准备完成后将自动进入 ZCode。历史记录较多时可能需要较长时间，请保持应用运行。";
    internal static ZCodeStartupClassification Classify(
        IReadOnlyList<ZCodeStartupNode> nodes,
        bool hasUnknownModal = false)
    {
        if (hasUnknownModal || nodes.Count > 4000)
        {
            return Unknown();
        }

        // Both sides are normalized, so matching is exact apart from whitespace. Each lookup
        // rescans the whole list, and the 4000-node cap above bounds that cost.
        bool Has(ZCodeStartupNodeKind kind, string name) => nodes.Any(n =>
            n.Kind == kind && Normalize(n.Name) == Normalize(name));
        bool Text(string name) => Has(ZCodeStartupNodeKind.Text, name);
        bool Button(string name) => Has(ZCodeStartupNodeKind.Button, name);
        var providerChoice =
            Button("连接 Z.ai 继续使用") ||
            Button("连接 Z.ai 继续使用 全球") ||
            Button("连接 BigModel 继续使用") ||
            Button("连接 BigModel 继续使用 中国");
        // The dialog may begin with its provider pane acquiring its catalog
        // rather than with a ready provider radio.  Either state performs no
        // account action, so actual sign-in startup remains eligible for the
        // fixed framework-provided Cancel diagnosis without weakening the
        // exact dialog identity required above.  The ready state retains the
        // original provider-choice requirement.
        var providerFlow =
            Text("正在加载登录提供方...") ||
            Text("当前没有可用的登录提供方，请稍后重试。") ||
            Button("取消") && (
                Text("等待 Z.ai 完成认证...") ||
                Text("等待 BigModel 完成认证...") ||
                Text("等待 OAuth 完成认证..."));
        // Sign-in needs both fixed heading texts together with either a ready provider button or a
        // provider-loading or waiting-for-authentication state.
        if (Text("欢迎来到 ZCode") &&
            Text("连接账号，开始使用 ZCode") &&
            (providerChoice || providerFlow))
        {
            return new(
                ZCodeStartupSurfaceKind.SignIn,
                ZCodeStartupReason.SignInRequired);
        }
        if (Text("欢迎使用 ZCode") && Button("开始使用 ZCode") &&
            Button("数据迁移向导"))
        {
            return new(
                ZCodeStartupSurfaceKind.Onboarding,
                ZCodeStartupReason.FirstRunSetupRequired);
        }
        // Each tuple holds a panel heading, its prompt and its advance button. Only panels whose
        // heading is visible survive the filter.
        var setupPanels = new[]
        {
            ("你的主要工作方向是？", "选择最接近你日常工作的一项，让 ZCode 更懂你的工作。", "下一步"),
            ("选择适合你的 UI 模式", "你希望 ZCode 如何呈现工作过程？", "下一步"),
            ("选择你的工作助手偏好", "按需开启以下功能。", "开始使用")
        }
            .Where(p => Text(p.Item1))
            .ToArray();
        // With exactly one panel heading, its prompt, its advance button and both the skip and
        // exit-guide buttons must all be present. On the final panel, the saving button may stand
        // in for the advance button while a save is in progress.
        if (setupPanels.Length == 1)
        {
            var (_, prompt, action) = setupPanels[0];
            var savingAction = action == "开始使用" && Button("正在保存…");
            if (Text(prompt) && (Button(action) || savingAction) &&
                Button("跳过") && Button("退出引导"))
            {
                return new(
                    ZCodeStartupSurfaceKind.Onboarding,
                    ZCodeStartupReason.FirstRunSetupRequired);
            }
            return Unknown();
        }
        else if (setupPanels.Length > 1)
        {
            return Unknown();
        }
        if (Text("无法完成启动准备") &&
            Button("复制诊断信息") && Button("退出"))
        {
            return new(
                ZCodeStartupSurfaceKind.StartupFailed,
                ZCodeStartupReason.StartupPreparationFailed);
        }
        // Every surface left to check is a local-data phase, which requires the fixed help text
        // and the exit button.
        if (!Text(StartupHelp) || !Button("退出")) return Unknown();

        var localData = new[]
        {
            ("正在初始化本地数据",
                ZCodeStartupReason.LocalDataInitializing),
            ("正在升级本地数据",
                ZCodeStartupReason.LocalDataUpgrading),
            ("正在等待数据库准备",
                ZCodeStartupReason.LocalDataWaiting),
            ("正在保存更新",
                ZCodeStartupReason.LocalDataSaving),
            ("正在完成启动",
                ZCodeStartupReason.LocalDataFinishing),
            ("正在准备本地数据",
                ZCodeStartupReason.LocalDataPreparing)
        }
            .Where(p => Text(p.Item1))
            .ToArray();
        // Exactly one phase text must be present; for example, showing the upgrading and the
        // saving text at the same time yields Unknown.
        return localData.Length == 1
            ? new(
                ZCodeStartupSurfaceKind.LocalDataStartup,
                localData[0].Item2)
            : Unknown();
    }

    /// <summary>
    /// Removes all whitespace, including interior whitespace, so "A B" compares equal to "AB".
    /// </summary>
    private static string Normalize(string value) =>
        new(value.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static ZCodeStartupClassification Unknown() => new(
        ZCodeStartupSurfaceKind.Unknown,
        ZCodeStartupReason.UnknownSurface);
}

internal sealed class ZCodeStartupPending
{
    private ZCodeStartupReason? _reason;
    private TimeSpan _observedAt;

    internal void Observe(
        ZCodeStartupClassification classification,
        bool windowMissing,
        TimeSpan elapsed)
    {
        // A missing window takes precedence over the classification. Any non-local-data
        // classification clears the reason to null, so TryGetFreshReason then fails.
        _reason = windowMissing
            ? ZCodeStartupReason.StartupWindowNotReady
            : classification.Kind == ZCodeStartupSurfaceKind.LocalDataStartup
                ? classification.Reason
                : null;
        _observedAt = elapsed;
    }

    internal bool TryGetFreshReason(
        TimeSpan elapsed,
        out ZCodeStartupReason reason)
    {
        reason = _reason ?? default;
        // A reason observed at 10s counts as fresh for queries from 10s through 12s inclusive. It
        // is rejected at 12.001s, and also at 9s because time running backwards is not trusted.
        // When no reason is held, the out value is the enum default and the method returns false.
        return _reason.HasValue &&
            elapsed >= _observedAt &&
            elapsed - _observedAt <= TimeSpan.FromSeconds(2);
    }
}
