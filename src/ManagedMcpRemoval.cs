/*
 * Deletes the "video-to-obsidian" server entry from a ZCode JSON config, but only after confirming
 * the entry is a stdio launch of the expected Python with the arguments "-m video_to_obsidian
 * mcp". The original bytes go to a uniquely named backup, and the new JSON goes to a temporary
 * file. WritePrivate and CreatePrivateStream create both exclusively with owner-only permissions.
 * The temporary file replaces the config only if the config's SHA-256 still matches the bytes that
 * were parsed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoToObsidian.Setup;

/// <summary>
/// Removes only the exact ZCode MCP entry created by this installer from a
/// config file. All unrelated configuration is retained; any malformed or
/// modified value fails closed.
/// </summary>
internal static class ManagedMcpRemoval
{
    internal static void Remove(string configPath, string expectedPython, bool workspaceConfig)
    {
        if (workspaceConfig)
        {
            // For a workspace config, the path is taken to be <workspace>/.zcode/config.json, so
            // the parent of its directory is the workspace that must pass the managed-workspace
            // checks first.
            ManagedWorkspace.CheckBeforeRepair(Directory.GetParent(Path.GetDirectoryName(configPath)!)!.FullName);
        }
        // A linked config is refused so that the final move cannot replace a link.
        if ((File.GetAttributes(configPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("ZCode 配置是链接，已停止清理以保留现场。");
        }
        byte[] originalRaw = File.ReadAllBytes(configPath);
        JsonObject root = JsonNode.Parse(originalRaw)?.AsObject()
            ?? throw new InvalidDataException("ZCode 配置无效。");
        JsonObject servers = root["mcp"]?["servers"]?.AsObject()
            ?? throw new InvalidDataException("ZCode MCP 配置无效。");
        JsonObject managed = servers["video-to-obsidian"]?.AsObject()
            ?? throw new InvalidDataException("未找到受管 MCP。");
        // GetValue<string> throws if the value is not a JSON string, so a non-string command or
        // argument aborts before any write.
        string? command = managed["command"]?.GetValue<string>();
        string[]? args = managed["args"]?.AsArray().Select(x => x?.GetValue<string>()).ToArray();
        if (managed["type"]?.GetValue<string>() != "stdio"
            || string.IsNullOrEmpty(command)
            || !string.Equals(Path.GetFullPath(command), Path.GetFullPath(expectedPython),
                              OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            || args is null
            || !args.SequenceEqual(new[] { "-m", "video_to_obsidian", "mcp" }))
        {
            throw new InvalidOperationException("无法验证 MCP 属于本机视知库，已停止清理且未覆盖配置。");
        }

        servers.Remove("video-to-obsidian");
        // The whole tree is re-serialized with indentation, so other entries keep their content
        // but may not keep their original formatting.
        byte[] newRaw = JsonSerializer.SerializeToUtf8Bytes(root, new JsonSerializerOptions { WriteIndented = true });
        // A fresh 32-hex-digit tag keeps these names from colliding with files left by earlier
        // runs, which CreateNew would reject.
        string tag = Guid.NewGuid().ToString("N");
        string backupPath = configPath + ".before-remove-video-to-obsidian-" + tag + ".bak";
        string temporary = configPath + ".remove-" + tag + ".tmp";
        try
        {
            // Re-read the config before replacing it so a concurrent change is not overwritten.
            WritePrivate(backupPath, originalRaw);
            WritePrivate(temporary, newRaw);
            // The config is read again and hashed so that an edit made after the first read stops
            // the replacement and leaves both the config and the backup intact.
            if (!SHA256.HashData(File.ReadAllBytes(configPath)).AsSpan().SequenceEqual(SHA256.HashData(originalRaw)))
            {
                throw new IOException("ZCode 配置在清理过程中发生变化，已停止覆盖；请退出相关设置窗口后重试。");
            }
            // The backup is deliberately left on disk after the move.
            File.Move(temporary, configPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. On failure it is
            // removed, and delete errors are swallowed so they do not hide the original exception.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void WritePrivate(string path, byte[] data)
    {
        using (FileStream stream = CreatePrivateStream(path))
        {
            stream.Write(data);
            // The data is forced to storage before the hash check and move rely on it.
            stream.Flush(flushToDisk: true);
        }
    }

    private static FileStream CreatePrivateStream(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // 在创建新文件的同一次调用中设置受保护的 ACL：当前用户、SYSTEM 与管理员完全控制。
            FileSecurity security = new();
            // Inheritance is dropped, so only the three rules added below apply.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            SecurityIdentifier current = WindowsIdentity.GetCurrent().User
                ?? throw new InvalidOperationException("无法确认当前用户。");
            security.SetOwner(current);
            foreach (SecurityIdentifier sid in new[]
            {
                current,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl, AccessControlType.Allow));
            }
            // The ACL is applied in the same call that creates the file, and CreateNew fails if
            // the path already exists.
            return new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.FullControl,
                FileShare.None, 4096, FileOptions.None, security);
        }

        FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            // Outside Windows the file is restricted to owner read/write after creation. If that
            // fails, the stream is disposed so the handle is not leaked.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }
}
