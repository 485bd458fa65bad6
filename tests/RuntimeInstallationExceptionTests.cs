/*
 * Checks how RuntimeInstallationException builds its message from the failed stage, the original
 * exception, a recovery status and up to two move diagnostics. It also checks that the original
 * exception is kept as InnerException.
 */
namespace VideoToObsidian.Setup.Tests;

public sealed class RuntimeInstallationExceptionTests
{
    [Fact]
    public void InUseMessageLeadsAndBothMovesAreListed()
    {
        // When the original is a RuntimeInUseException, its own text opens the message, ahead of
        // the stage and original-type line.
        var original = new RuntimeInUseException("请先关闭正在运行的视知库。");

        // The first diagnostic is reported as the move step and the second as the
        // automatic-recovery move, each with its attempt count; the second one ends the message.
        var error = new RuntimeInstallationException("swap", original, "restored", null,
            new RuntimeMoveDiagnostic("当前目录移入备份", "ERROR_SHARING_VIOLATION", 3),
            new RuntimeMoveDiagnostic("备份移回当前目录", "OK", 1));

        Assert.StartsWith("请先关闭正在运行的视知库。\n失败阶段：swap；原始类型：RuntimeInUseException；", error.Message);
        Assert.Contains("原核心已恢复。", error.Message);
        Assert.Contains("\n移动步骤：当前目录移入备份（ERROR_SHARING_VIOLATION）；尝试次数：3。", error.Message);
        Assert.EndsWith("\n自动恢复移动步骤：备份移回当前目录（OK）；尝试次数：1。", error.Message);
        Assert.Same(original, error.InnerException);
    }

    [Fact]
    public void AdviceFollowsTheOriginalTypeAndStatusFallsBackToUnfinished()
    {
        // Without an in-use original, the leading advice is chosen from the original exception's
        // type: access denied, IO, or other. The status word changes the closing recovery
        // sentence.
        var denied = new RuntimeInstallationException("copy", new UnauthorizedAccessException(), "failed", null);
        var io = new RuntimeInstallationException("copy", new IOException("x", -2147024864), "skipped", new IOException());
        var other = new RuntimeInstallationException("verify", new FormatException(), "restored", null);

        Assert.StartsWith("Windows 拒绝访问运行时。", denied.Message);
        Assert.Contains("自动恢复尚未完成，已保留新旧目录供排查。", denied.Message);
        Assert.StartsWith("运行时文件无法操作，可能仍被占用；", io.Message);
        // The IOException's HResult -2147024864 is printed in unsigned hex as 0x80070020.
        Assert.EndsWith("HResult：0x80070020。本次准备未完成。", io.Message);
        Assert.StartsWith("核心校验未通过，请保留诊断记录。", other.Message);
    }
}
