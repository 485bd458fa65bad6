using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace VideoToObsidian.Setup;

/// <summary>
/// The installer never silently claims a non-empty directory as its workspace,
/// and never overwrites an unmarked ZCode configuration/MCP definition. This
/// preserves the user's files if the wrong directory is chosen or another
/// product already owns that configuration.
/// </summary>
internal static class ManagedWorkspace
{
    private const string Marker = ".video-to-obsidian-workspace.json";
    private const string Header = "<!-- managed-by: video-to-obsidian -->";

    /// <summary>
    /// Guards a directory before the installer writes to it. A missing directory passes, since it
    /// holds nothing of the user's to preserve.
    /// </summary>
    internal static void CheckBeforeRepair(string directory)
    {
        if (!TryAttributes(directory, out FileAttributes directoryAttributes))
        {
            return;
        }
        if ((directoryAttributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("工作区目标是链接，已停止操作以保留现场。");
        }
        if ((directoryAttributes & FileAttributes.Directory) == 0)
        {
            throw new InvalidOperationException("工作区目标是文件，请保留现场并选择正确目录。");
        }
        // None of the control files or folders may be a link.
        foreach (string relative in new[] { Marker, "AGENTS.md", "README.md", ".zcode", ".zcode/config.json" })
        {
            // Control entries that do not exist are skipped; only existing links are rejected.
            if (TryAttributes(Path.Combine(directory, relative), out FileAttributes controlAttributes)
                && (controlAttributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("工作区包含链接文件或目录，已停止操作以保留现场。");
            }
        }

        // A completely empty directory is acceptable for installation. A
        // non-empty directory must carry a valid workspace marker.
        if (!Directory.EnumerateFileSystemEntries(directory).Any())
        {
            return;
        }
        ValidateMarker(directory);
    }

    private static bool TryAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            attributes = default;
            return false;
        }
    }

    /// <summary>
    /// Stricter than CheckBeforeRepair: the marker, both instruction files and an enabled, matching
    /// MCP entry must all exist, even in an empty directory.
    /// </summary>
    internal static void Validate(string directory, string expectedPython)
    {
        CheckBeforeRepair(directory);
        ValidateMarker(directory);
        // Both instruction files must start with the managed header.
        foreach (string relative in new[] { "AGENTS.md", "README.md" })
        {
            string file = File.ReadAllText(Path.Combine(directory, relative), Encoding.UTF8);
            if (!file.StartsWith(Header, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("工作区规则文件缺失或不是受管文件，请使用安装器修复。");
            }
        }
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(
            Path.Combine(directory, ".zcode", "config.json"), Encoding.UTF8));
        // An absent key throws KeyNotFoundException here rather than making healthy false.
        JsonElement managed = document.RootElement.GetProperty("mcp").GetProperty("servers")
            .GetProperty("video-to-obsidian");
        string? command = managed.GetProperty("command").GetString();
        string?[] args = managed.GetProperty("args").EnumerateArray()
            .Select(static x => x.GetString())
            .ToArray();
        // "enabled" must be the JSON literal true, so a string "true" or the number 1 fails. The
        // interpreter must also still exist on disk.
        bool healthy = managed.GetProperty("type").GetString() == "stdio"
            && managed.GetProperty("enabled").ValueKind == JsonValueKind.True
            && string.Equals(Path.GetFullPath(command ?? ""), Path.GetFullPath(expectedPython),
                             OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            && File.Exists(expectedPython)
            && args.SequenceEqual(new[] { "-m", "video_to_obsidian", "mcp" });
        if (!healthy)
        {
            throw new InvalidOperationException("工作区 MCP 未连接到本机已安装核心，已停止打开。");
        }
    }

    /// <summary>
    /// Every caught failure kind is rewrapped as a single InvalidOperationException, with the
    /// original kept as the inner exception.
    /// </summary>
    private static void ValidateMarker(string directory)
    {
        try
        {
            using JsonDocument marker = JsonDocument.Parse(
                File.ReadAllText(Path.Combine(directory, Marker), Encoding.UTF8));
            // A wrong version or owner reaches the catch below and gets the same message as an
            // unreadable marker.
            if (marker.RootElement.GetProperty("schema_version").GetInt32() != 1
                || marker.RootElement.GetProperty("managed_by").GetString() != "video-to-obsidian")
            {
                throw new InvalidDataException();
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new InvalidOperationException(
                "目标目录非空且无法确认是受管视知库工作区，已保留原文件。请导出诊断记录，勿自行覆盖。", ex);
        }
    }
}
