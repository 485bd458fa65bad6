/*
 * Builds task-summary JSON, parses it back through JsonDocument and checks what VideoTaskView.Read
 * derives from it: title, details line, caution, and whether the task can be cancelled or its note
 * opened. Unknown platforms or statuses raise InvalidDataException, as do legacy ids on a task
 * that is not both completed and flagged. VerifiedNoteOpenRequestTests checks that BuildUri
 * escapes each query value and rejects bad vault ids, UNC roots and note paths that are not plain
 * vault-relative markdown paths.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoToObsidian.Setup.Tests;

public sealed class VideoTaskViewTests
{
    /// <summary>
    /// Created equals the created_at string below, so elapsed times can be set relative to it.
    /// </summary>
    private static readonly DateTimeOffset Created = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);

    private static JsonObject Task(string status, string stage = "finished") => new()
    {
        ["job_id"] = "0123456789abcdef0123456789abcdef",
        ["platform"] = "bilibili",
        ["status"] = status,
        ["stage"] = stage,
        ["created_at"] = "2026-12-01T08:00:00+00:00",
        ["updated_at"] = "2026-12-01T08:05:00+00:00"
    };

    private static JsonObject Completed(bool pathVerified)
    {
        var task = Task("completed");
        task["result_available"] = true;
        task["result"] = new JsonObject
        {
            ["path_verified"] = pathVerified,
            ["output_kind"] = "formal_note",
            ["saved_to"] = @"C:\Vault\Inbox\a.md",
            ["root_path"] = @"C:\Vault"
        };
        return task;
    }

    /// <summary>
    /// Round-tripping through a string hands Read a JsonElement. now defaults to two hours after
    /// creation.
    /// </summary>
    private static VideoTaskView Read(JsonObject task, DateTimeOffset? now = null)
    {
        using var document = JsonDocument.Parse(task.ToJsonString());
        return VideoTaskView.Read(document.RootElement, now ?? Created.AddHours(2));
    }

    [Fact]
    public void ShowsARunningDownload()
    {
        var task = Task("running", "download");
        task["progress"] = new JsonObject { ["bytes"] = 1572864, ["total_bytes"] = 3145728 };
        task["stage_elapsed_seconds"] = 45.9;
        task["paid_call_started"] = true;

        // 3725 s is 1 h 2 min 5 s and shows as 1小时2分. The 45.9 s of stage time shows as 45秒, and
        // 1572864 of 3145728 bytes shows as 1.5 MB / 3.0 MB.
        var view = Read(task, Created.AddSeconds(3725));

        // The title's time is the creation time converted to local time, so the expectation
        // formats it the same way.
        Assert.Equal($"B站视频 · {Created.ToLocalTime():MM-dd HH:mm}", view.Title);
        Assert.Equal("下载视频 · 总耗时 1小时2分 · 本阶段 45秒 · 已下载 1.5 MB / 3.0 MB", view.Details);
        // The caution starts with a space; callers that print it alone trim it.
        Assert.Equal(" 模型请求已开始；取消不保证远端立即停止或退费。", view.Caution);
        Assert.True(view.CanCancel);
        Assert.False(view.CanOpenResult);
    }

    [Fact]
    public void OnlyAPathVerifiedResultCanBeOpened()
    {
        var verified = Read(Completed(true));
        var unverified = Read(Completed(false));

        Assert.True(verified.CanOpenResult);
        Assert.Equal(@"C:\Vault\Inbox\a.md", verified.NotePath);
        // A completed task's total is updated_at minus created_at (5 minutes), not the time until
        // now, which is two hours.
        Assert.Equal("已完成 · 笔记已核验 · 总耗时 5分0秒", verified.Details);
        Assert.False(verified.CanCancel);
        Assert.False(unverified.CanOpenResult);
        Assert.StartsWith("处理已结束，笔记暂无法核验", unverified.Details);
    }

    [Fact]
    public void AcceptsALegacyIdOnlyForAFlaggedCompletedTask()
    {
        var legacy = Completed(true);
        // A legacy id is "legacy_" followed by 64 hex characters, instead of the usual
        // 32-character job id.
        legacy["job_id"] = "legacy_" + new string('a', 64);
        legacy["legacy_result"] = true;

        Assert.StartsWith("此前完成的B站视频", Read(legacy).Title);
        Assert.EndsWith("完成时间见上方", Read(legacy).Details);
        // The same id is refused once the status is not completed, and again when legacy_result is
        // removed.
        legacy["status"] = "running";
        Assert.Throws<InvalidDataException>(() => Read(legacy));
        legacy["status"] = "completed";
        legacy.Remove("legacy_result");
        Assert.Throws<InvalidDataException>(() => Read(legacy));
    }

    [Theory]
    [InlineData("platform", "youtube")]
    [InlineData("status", "paused")]
    public void RejectsAnUnknownPlatformOrStatus(string field, string value)
    {
        // Starting from a valid queued task means only the changed field makes the read fail.
        var task = Task("queued");
        task[field] = value;

        Assert.Throws<InvalidDataException>(() => Read(task));
    }

    [Fact]
    public void AFailedTaskCautionCarriesItsErrorText()
    {
        var task = Task("failed");
        task["error_code"] = "insufficient_disk_space";
        task["stale"] = true;

        var view = Read(task);

        // The error code's text comes first, then the stale notice.
        Assert.Equal("磁盘空间不足，请先检查可用空间。进度暂未更新，正在继续核验；查看不会重新分析。", view.Caution);
        Assert.StartsWith("处理失败，未自动重试", view.Details);
    }
}

public sealed class VerifiedNoteOpenRequestTests
{
    /// <summary>
    /// Vault ids are 16 lowercase hex characters. The first rejected case replaces the last one
    /// with 'g'.
    /// </summary>
    private const string Vault = "0123456789abcdef";

    [Fact]
    public void BuildsAnEscapedLink()
    {
        // The root's trailing backslash is dropped, and each value is percent-encoded, including
        // the UTF-8 bytes of non-ASCII names.
        Assert.Equal(
            "obsidian://shizhiku-open?vault=0123456789abcdef&root=C%3A%5CVault&file=Inbox%2F%E7%AC%94%E8%AE%B0.md",
            VerifiedNoteOpenRequest.BuildUri(Vault, @"C:\Vault\", "Inbox/笔记.md"));
    }

    [Theory]
    [InlineData("0123456789abcdeg", @"C:\Vault", "a.md")]
    [InlineData(Vault, @"\\server\Vault", "a.md")]
    [InlineData(Vault, @"C:\Vault", @"Inbox\a.md")]
    [InlineData(Vault, @"C:\Vault", "../a.md")]
    [InlineData(Vault, @"C:\Vault", "Inbox//a.md")]
    [InlineData(Vault, @"C:\Vault", ".obsidian/a.md")]
    [InlineData(Vault, @"C:\Vault", ".Trash/a.md")]
    [InlineData(Vault, @"C:\Vault", "Inbox/a.txt")]
    public void RejectsUnsafeInput(string vault, string root, string path)
    {
        Assert.Throws<InvalidDataException>(() => VerifiedNoteOpenRequest.BuildUri(vault, root, path));
    }
}
