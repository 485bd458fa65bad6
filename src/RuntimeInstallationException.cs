/*
 * Wraps a failed runtime installation step in an InvalidOperationException whose message is built
 * once in the constructor. That message combines advice for the user, the failing phase, the
 * original error type and HResult, the rollback outcome and optional move diagnostics. The same
 * facts are exposed as properties, so callers can log them without parsing the message.
 */
using System.IO;

namespace VideoToObsidian.Setup;

internal sealed class RuntimeInstallationException : InvalidOperationException
{
    public string Phase { get; }
    public string RollbackStatus { get; }
    /// <summary>
    /// InnerException is set here because the constructor always passes the non-nullable original
    /// to the base.
    /// </summary>
    public int OriginalHResult => InnerException!.HResult;
    public string OriginalErrorType => InnerException!.GetType().Name;
    public int? RollbackHResult { get; }
    internal RuntimeMoveDiagnostic? Move { get; }
    internal RuntimeMoveDiagnostic? RollbackMove { get; }

    public RuntimeInstallationException(
        string phase,
        Exception original,
        string rollbackStatus,
        Exception? rollbackError,
        RuntimeMoveDiagnostic? move = null,
        RuntimeMoveDiagnostic? rollbackMove = null)
        : base(Describe(phase, original, rollbackStatus, move, rollbackMove), original)
    {
        Phase = phase;
        RollbackStatus = rollbackStatus;
        // Only the rollback error's HResult is kept; the rollback exception itself is not stored.
        RollbackHResult = rollbackError?.HResult;
        Move = move;
        RollbackMove = rollbackMove;
    }

    private static string Describe(
        string phase,
        Exception original,
        string rollback,
        RuntimeMoveDiagnostic? move,
        RuntimeMoveDiagnostic? rollbackMove)
    {
        // RuntimeInUseException derives from IOException, so it is tested first to show its own
        // advice instead of the generic file-in-use text.
        var action = original is RuntimeInUseException ? original.Message
            : original is UnauthorizedAccessException
                ? "Windows 拒绝访问运行时。请保留诊断记录，核查目录权限和防护事件。"
            : original is IOException
                ? "运行时文件无法操作，可能仍被占用；请保留诊断记录后重试。"
            : "核心校验未通过，请保留诊断记录。";
        // Any rollback status other than "restored" or "failed" is reported as an unfinished
        // preparation.
        var state = rollback == "restored" ? "原核心已恢复。"
            : rollback == "failed" ? "自动恢复尚未完成，已保留新旧目录供排查。"
            : "本次准备未完成。";
        var moveResult = move == null ? ""
            : $"\n移动步骤：{move.Description}（{move.Code}）；尝试次数：{move.Attempts}。";
        var rollbackResult = rollbackMove == null ? ""
            : $"\n自动恢复移动步骤：{rollbackMove.Description}（{rollbackMove.Code}）；尝试次数：{rollbackMove.Attempts}。";
        // The HResult is written as eight uppercase hex digits, and the move lines appear only
        // when those diagnostics were given.
        return $"{action}\n失败阶段：{phase}；原始类型：{original.GetType().Name}；HResult：0x{original.HResult:X8}。{state}{moveResult}{rollbackResult}";
    }
}

/// <summary>One move step of the runtime installation, with its error code and attempt count.</summary>
internal sealed record RuntimeMoveDiagnostic(string Description, string Code, int Attempts);

/// <summary>
/// The runtime is still in use; its message is the advice shown to the user.
/// </summary>
internal sealed class RuntimeInUseException : IOException
{
    public RuntimeInUseException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
