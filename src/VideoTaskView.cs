/*
 * Turns one JSON task summary into an immutable record that carries Chinese status text for
 * display. `Read` checks the identifier, platform and status, and throws on anything it does not
 * accept. It then copies timestamps, progress counters and flags, and keeps a result note path
 * only when that path passes `SafeLocalNotePath`. The computed properties (`Title`, `Details`,
 * `Caution`) build their strings on demand from those fields. The private formatters and
 * code-to-text tables supply those strings, and any unknown code falls through to a generic
 * message.
 */
using System.IO;
using System.Text.Json;

namespace VideoToObsidian.Setup;

/// <summary>Display-ready status for one owner-local video task.</summary>
internal sealed record VideoTaskView(
    string JobId,
    string Platform,
    string Status,
    string Stage,
    DateTimeOffset Created,
    DateTimeOffset Started,
    DateTimeOffset Updated,
    DateTimeOffset Observed,
    long Bytes,
    long? TotalBytes,
    bool CancelRequested,
    bool PaidStarted,
    bool ResultVerified,
    string? NotePath,
    string? OutputKind,
    string? ResultRoot,
    bool Stale,
    bool ExecutionUncertain,
    long? StageElapsedSeconds,
    string? ErrorCode)
{
    /// <summary>
    /// Checks only the prefix; `Read` has already required the full legacy shape before such an id
    /// can get here.
    /// </summary>
    internal bool Legacy => JobId.StartsWith("legacy_", StringComparison.Ordinal);
    internal bool Active => Status is "queued" or "running" or "cancelling";
    internal bool CanCancel => !Legacy && Status is "queued" or "running" && !CancelRequested;
    internal bool CanOpenResult => Status == "completed" && ResultVerified && NotePath is not null;
    /// <summary>
    /// `Read` admits only two platforms, so every value that is not bilibili gets the other label.
    /// </summary>
    public string Title => $"{(Legacy ? "此前完成的" : "")}{(Platform == "bilibili" ? "B站视频" : "抖音视频")} · {Created.ToLocalTime():MM-dd HH:mm}";
    public string Details
    {
        get
        {
            // Priority order: an uncertain execution state overrides everything, then a pending
            // cancel on an active task, then the plain status.
            string summary = ExecutionUncertain
                ? "后台状态尚未确认，请勿重复提交"
                : CancelRequested && Active
                    ? "已请求取消，等待停止确认"
                    : Status switch
                    {
                        "queued" => "等待处理",
                        "running" => StageText(Stage),
                        "cancelling" => "正在取消，等待停止确认",
                        "completed" when CanOpenResult =>
                            OutputKind == "candidate" ? "已完成 · 候选笔记已核验" : "已完成 · 笔记已核验",
                        "completed" => "处理已结束，笔记暂无法核验",
                        "cancelled" => "已取消",
                        "interrupted" => "任务已中断，未自动重试",
                        _ => "处理失败，未自动重试"
                    };
            // Active tasks measure up to the observation time passed to `Read`; finished ones
            // measure up to their last update. A negative span, where the start is later than the
            // end, is shown as zero.
            var elapsed = (Active ? Observed : Updated) - Started;
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            string duration = FormatDuration(elapsed);
            // The verb for the byte count follows the stage: upload stages read as uploaded, the
            // download stages as downloaded, and any other stage as processed.
            string amount = Stage is "upload" ? "已上传 " : Stage is "download" or "downloading" or "source_download" ? "已下载 " : "已处理 ";
            // A total is appended only when it is at least the current count, so "1.5 KB / 1.0 KB"
            // can never appear.
            string size = Bytes <= 0 ? ""
                : " · " + amount +
                  FormatBytes(Bytes) + (TotalBytes is { } total && total >= Bytes ? " / " + FormatBytes(total) : "");
            // Legacy tasks show no duration. Queued tasks label the span as waiting time. The
            // per-stage time appears only while the task is active and a value was read.
            return $"{summary} · {(Legacy ? "完成时间见上方" : (Status == "queued" ? "已等待 " : "总耗时 ") + duration)}{(Active && StageElapsedSeconds is { } current ? " · 本阶段 " + FormatDuration(TimeSpan.FromSeconds(current)) : "")}{size}";
        }
    }

    /// <summary>
    /// Never actually null. Parts are concatenated, so a task with no applicable part yields an
    /// empty string; the paid-call note begins with a space to separate it from the earlier text.
    /// </summary>
    public string? Caution =>
        (Status == "failed" ? ErrorText(ErrorCode) : "") +
        (Stale ? "进度暂未更新，正在继续核验；查看不会重新分析。" : "") +
        (PaidStarted && (Active || Status == "cancelled")
            ? " 模型请求已开始；取消不保证远端立即停止或退费。"
            : "");

    /// <summary>
    /// Uses 1024-based thresholds with one decimal place, for example 1536 gives "1.5 KB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes < 1024 ? $"{bytes} B" :
        bytes < 1024 * 1024 ? $"{bytes / 1024d:0.0} KB" :
        bytes < 1024L * 1024 * 1024 ? $"{bytes / (1024d * 1024):0.0} MB" :
        $"{bytes / (1024d * 1024 * 1024):0.0} GB";

    /// <summary>
    /// Hours are truncated and minutes kept, for example 3725 s gives "1小时2分". Below an hour, 90 s
    /// gives "1分30秒".
    /// </summary>
    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}小时{duration.Minutes}分" :
        duration.TotalMinutes >= 1 ? $"{(int)duration.TotalMinutes}分{duration.Seconds}秒" :
        $"{duration.Seconds}秒";

    /// <summary>
    /// Null or unrecognised codes fall to the final generic advice.
    /// </summary>
    private static string ErrorText(string? code) => code switch
    {
        "missing_kimi_key" => "没有可用的 Kimi Key，请检查第 2 步。",
        "missing_dependency" or "invalid_config" => "本机组件或配置尚不完整，请查看第 1、5 步。",
        "insufficient_disk_space" => "磁盘空间不足，请先检查可用空间。",
        "note_save_failed" or "task_result_invalid" => "笔记保存或结果核验未完成，请检查知识库并保留任务记录。",
        "bilibili_login_required" or "douyin_login_required" =>
            "请到第 3 步打开对应平台的专用 Firefox，亲自登录并确认视频可正常播放；完成后请向微信或 ZCode 中的视知库助手明确要求重试这条视频。",
        "douyin_human_verification_required" =>
            "请到第 3 步打开专用 Firefox，亲自完成平台验证码或安全验证并确认视频可播放；完成后请向微信或 ZCode 中的视知库助手明确要求重试这条视频。",
        "douyin_browser_failed" or "douyin_browser_capture_failed" or "douyin_browser_capture_missing" =>
            "浏览器尚未取得可用视频。请到第 3 步打开专用 Firefox，检查视频能否正常播放、是否需要登录或本人完成验证；确认后请向微信或 ZCode 中的视知库助手明确要求重试这条视频。",
        "browser_driver_integrity_failed" =>
            "专用浏览器组件未通过完整性检查。请回到第 1 步“安装 / 修复本机”；不要关闭安全软件或添加排除项。",
        "public_media_unavailable" or "bilibili_request_blocked" =>
            "平台未能提供视频。请到第 3 步的专用 Firefox 中检查视频能否正常播放、是否需要登录或本人验证；保留原任务，确认后请让视知库助手明确重试这条视频。",
        "download_timeout" or "download_stalled" or "kimi_upload_failed" or "douyin_rate_limited" or
        "kimi_transport_failed" or "bilibili_rate_limited" or "kimi_rate_limited" or "short_link_failed" or
        "kimi_upstream_failed" or "douyin_upstream_failed" or "bilibili_public_api_failed" or
        "bilibili_public_api_timeout" or "command_timeout" or "public_media_download_failed" =>
            "平台、网络或服务暂未完成处理。请保留原任务，稍后让视知库助手明确重试这条视频，不要反复提交链接；若上次模型请求已开始，重试前需再次同意可能产生的费用。",
        "unsupported_multi_video" or "unsupported_content" or "unsupported_url" or
        "unsupported_interactive_or_multi_video" or "missing_video" =>
            "已停止处理。请只提交一条可正常播放的普通单视频链接；图文、合集、播放列表或多视频链接不适用。",
        "part_selection_required" or "invalid_part" =>
            "分P选择尚未明确，已停止处理。请只提交一个明确指定分P的单视频链接。",
        "unsupported_mode" =>
            "分析档位不受支持，已停止处理。请只提交一条普通单视频链接，并使用默认分析档位。",
        "identity_mismatch" or "download_boundary_violation" =>
            "视频身份或单文件边界未能通过核验，已停止处理。请只提交一条普通单视频链接，并在第 3 步的专用 Firefox 中确认目标视频；不要强行继续。",
        "task_duplicate_request" =>
            "同一视频已有任务，请先查看原任务和已有结果。若原任务失败，解决原因后再明确重试原任务，不要反复提交链接。",
        "task_worker_start_failed" =>
            "后台任务未能启动。请保留原任务，先到第 5 步运行免费检查；完成后明确重试，不要反复提交链接。",
        _ => "请保留原任务，运行第 5 步免费检查或导出脱敏诊断；查看任务不会重新分析。"
    };

    /// <summary>
    /// Several backend stage names share one label; unknown stages show a generic in-progress text.
    /// </summary>
    private static string StageText(string stage) => stage switch
    {
        "resolve" => "识别视频链接",
        "queued" => "等待处理",
        "metadata" => "读取视频信息",
        "download" or "downloading" or "source_download" => "下载视频",
        "probe" => "检查视频文件",
        "checkpoint" or "preprocess" or "source_checkpointed" or "archive_checkpointed" => "准备视频素材",
        "archive" => "处理原视频归档",
        "prepare_video" => "准备模型视频素材",
        "upload" => "上传模型输入",
        "transcript" or "transcript_complete" => "处理逐字稿",
        "transcript_disabled" or "kimi_input_ready" => "准备模型输入",
        "analyze" or "vision" or "model" or "kimi" => "模型分析中",
        "vision_complete" or "note_saved" or "save" or "save_note" => "整理并保存笔记",
        "cleanup" => "清理临时文件",
        "finished" or "completed" => "正在核验结果",
        _ => "后台处理中"
    };

    /// <summary>
    /// Throws when a required property is missing or has the wrong JSON kind, when a timestamp
    /// cannot be parsed, or when the id, platform or status is outside the accepted sets.
    /// </summary>
    internal static VideoTaskView Read(JsonElement task, DateTimeOffset now)
    {
        string jobId = task.GetProperty("job_id").GetString() ?? "";
        string platform = task.GetProperty("platform").GetString() ?? "";
        string status = task.GetProperty("status").GetString() ?? "";
        // A legacy id is the 7-character prefix plus 64 hex characters, and is accepted only if
        // the task is completed and flagged as a legacy result.
        bool legacy = jobId.StartsWith("legacy_", StringComparison.Ordinal) && jobId.Length == 71
            && jobId[7..].All(char.IsAsciiHexDigit) && Flag(task, "legacy_result") && status == "completed";
        // Non-legacy ids must be a 32-hex-digit GUID in "N" form, with no hyphens or braces.
        if ((!Guid.TryParseExact(jobId, "N", out _) && !legacy) || platform is not ("bilibili" or "douyin") ||
            status is not ("queued" or "running" or "cancelling" or "completed" or "failed" or "cancelled" or "interrupted"))
            throw new InvalidDataException("Invalid task summary.");
        DateTimeOffset created = task.GetProperty("created_at").GetDateTimeOffset();
        DateTimeOffset updated = task.GetProperty("updated_at").GetDateTimeOffset();
        // A missing or non-string start time falls back to the creation time, so durations then
        // count from creation.
        DateTimeOffset started = task.TryGetProperty("started_at", out var startedProperty) && startedProperty.ValueKind == JsonValueKind.String
            ? startedProperty.GetDateTimeOffset()
            : created;
        long bytes = 0;
        long? total = null;
        if (task.TryGetProperty("progress", out var progress) && progress.ValueKind == JsonValueKind.Object)
        {
            // Negative, fractional or oversized byte counts are ignored and leave 0. A total must
            // be positive, otherwise it stays null.
            if (progress.TryGetProperty("bytes", out var count) && count.ValueKind == JsonValueKind.Number && count.TryGetInt64(out var currentBytes) && currentBytes >= 0) bytes = currentBytes;
            if (progress.TryGetProperty("total_bytes", out var totalProperty) && totalProperty.ValueKind == JsonValueKind.Number &&
                totalProperty.TryGetInt64(out var totalBytes) && totalBytes > 0) total = totalBytes;
        }
        bool resultVerified = false;
        string? notePath = null;
        string? outputKind = null;
        string? root = null;
        long? stageElapsed = null;
        // Accepts any finite value in 0..int.MaxValue and truncates it, for example 12.9 becomes
        // 12.
        if (task.TryGetProperty("stage_elapsed_seconds", out var elapsedProperty) && elapsedProperty.ValueKind == JsonValueKind.Number &&
            elapsedProperty.TryGetDouble(out var elapsed) && double.IsFinite(elapsed) && elapsed is >= 0 and <= int.MaxValue)
            stageElapsed = (long)elapsed;
        // The result block is read only when the task is completed, a result is flagged available,
        // and the result itself is flagged path-verified.
        if (status == "completed" && Flag(task, "result_available") &&
            task.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object &&
            Flag(result, "path_verified"))
        {
            // These properties are required once the block is entered; their absence throws.
            outputKind = result.GetProperty("output_kind").GetString();
            notePath = result.GetProperty("saved_to").GetString();
            root = result.GetProperty("root_path").GetString();
            // `outputKind` and `root` are kept even when verification fails; clearing only
            // `notePath` is enough to make `CanOpenResult` false.
            resultVerified = outputKind is "formal_note" or "candidate" && SafeLocalNotePath(notePath);
            if (!resultVerified) notePath = null;
        }
        return new(
            jobId, platform, status,
            task.GetProperty("stage").GetString() ?? "",
            created, started, updated, now, bytes, total,
            Flag(task, "cancel_requested"),
            Flag(task, "paid_call_started") || Flag(task, "may_have_incurred_cost"),
            resultVerified, notePath, outputKind, root, Flag(task, "stale"), Flag(task, "execution_state_uncertain"), stageElapsed,
            task.TryGetProperty("error_code", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString() : null);
    }

    /// <summary>
    /// Only a literal JSON true counts; a missing property, false, or the string "true" all give
    /// false.
    /// </summary>
    private static bool Flag(JsonElement value, string name) =>
        value.TryGetProperty(name, out var flag) && flag.ValueKind == JsonValueKind.True;

    internal static bool SafeLocalNotePath(string? path)
    {
        // Requires a drive-letter absolute path such as `C:\...`. UNC and relative paths, and
        // anything 4 characters or shorter, are rejected.
        if (path is null || path.Length is <= 4 or >= 32768 || !char.IsAsciiLetter(path[0]) ||
            path[1] != ':' || path[2] != '\\') return false;
        // Forward slashes, control characters and any extension other than .md (compared
        // case-insensitively) are rejected.
        if (path.Any(char.IsControl) || path.Contains('/') || !path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) return false;
        string rest = path[3..];
        // Every segment after the drive root must be non-empty, must not be "." or "..", and must
        // contain no colon. For example `C:\Vault\a.md` passes, while `C:\Vault\..\a.md` and
        // `C:\Vault\\a.md` fail.
        return !rest.Split('\\').Any(part => part is "" or "." or ".." || part.Contains(':'));
    }
}
