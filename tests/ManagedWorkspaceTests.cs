/*
 * Tests two operations: removing this tool's MCP server entry from a workspace config, and
 * checking a workspace folder before repair or validating it in full. xUnit builds a new instance
 * for each test, so the constructor gives every test its own temporary root. That root holds an
 * empty fake Python file and a workspace with a schema-1 marker, two header-led Markdown files and
 * a config. The config holds the managed entry beside unrelated settings. Each test changes one
 * piece of this fixture and checks either the exact result or a throw that leaves files unchanged.
 */
using System.Text.Json.Nodes;

namespace VideoToObsidian.Setup.Tests;

public sealed class ManagedWorkspaceTests
{
    private const string Header = "<!-- managed-by: video-to-obsidian -->";
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly string _workspace;
    private readonly string _python;
    private readonly string _config;

    public ManagedWorkspaceTests()
    {
        _workspace = Path.Combine(_root, "ws");
        _python = Path.Combine(_root, "python.exe");
        _config = Path.Combine(_workspace, ".zcode", "config.json");
        // Only the path matters here: it is the value the managed entry's command must equal.
        File.WriteAllText(_python, "");
        Directory.CreateDirectory(Path.GetDirectoryName(_config)!);
        File.WriteAllText(Path.Combine(_workspace, ".video-to-obsidian-workspace.json"),
            """{"schema_version": 1, "managed_by": "video-to-obsidian"}""");
        File.WriteAllText(Path.Combine(_workspace, "AGENTS.md"), Header + "\nrules");
        File.WriteAllText(Path.Combine(_workspace, "README.md"), Header + "\nreadme");
        WriteConfig(Managed());
    }

    /// <summary>
    /// Builds the entry shape the code under test accepts as its own: command equal to _python and
    /// args "-m video_to_obsidian mcp". Tests change one field of a fresh copy to build rejected
    /// variants.
    /// </summary>
    private JsonObject Managed() => new()
    {
        ["type"] = "stdio",
        ["enabled"] = true,
        ["command"] = _python,
        ["args"] = new JsonArray("-m", "video_to_obsidian", "mcp")
    };

    /// <summary>
    /// Passing null leaves out the "video-to-obsidian" key entirely. The "other" server, theme and
    /// timeout are siblings that removal must keep unchanged.
    /// </summary>
    private void WriteConfig(JsonObject? managed)
    {
        var servers = new JsonObject { ["other"] = new JsonObject { ["command"] = "node" } };
        if (managed is not null) servers["video-to-obsidian"] = managed;
        File.WriteAllText(_config, new JsonObject
        {
            ["theme"] = "dark",
            ["mcp"] = new JsonObject { ["servers"] = servers, ["timeout"] = 30 }
        }.ToJsonString());
    }

    [Fact]
    public void RemovesOnlyTheManagedEntryAndKeepsABackup()
    {
        // Captured before removal so the backup can be compared byte for byte with the config as
        // it was.
        var original = File.ReadAllBytes(_config);

        ManagedMcpRemoval.Remove(_config, _python, workspaceConfig: true);

        var config = JsonNode.Parse(File.ReadAllText(_config))!;
        Assert.Null(config["mcp"]!["servers"]!["video-to-obsidian"]);
        Assert.Equal("node", config["mcp"]!["servers"]!["other"]!["command"]!.GetValue<string>());
        Assert.Equal("dark", config["theme"]!.GetValue<string>());
        Assert.Equal(30, config["mcp"]!["timeout"]!.GetValue<int>());
        // The backup name has a varying suffix after a fixed prefix, so a wildcard is used, and
        // Single requires exactly one backup.
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(_config)!, "config.json.before-remove-video-to-obsidian-*.bak"));
        Assert.Equal(original, File.ReadAllBytes(backup));
    }

    [Fact]
    public void RemovalRefusesAnEntryItCannotProveIsItsOwn()
    {
        var elsewhere = Managed();
        elsewhere["command"] = Path.Combine(_root, "other.exe");
        var otherArgs = Managed();
        otherArgs["args"] = new JsonArray("-m", "video_to_obsidian", "serve");

        // Each variant differs from Managed() in one field only. The byte comparison shows that
        // refusal happens before any write.
        foreach (var managed in new[] { elsewhere, otherArgs })
        {
            WriteConfig(managed);
            var before = File.ReadAllBytes(_config);
            Assert.Throws<InvalidOperationException>(() => ManagedMcpRemoval.Remove(_config, _python, true));
            Assert.Equal(before, File.ReadAllBytes(_config));
        }
        WriteConfig(null);
        // A missing entry gives a different exception type than an entry that is present but
        // foreign.
        Assert.Throws<InvalidDataException>(() => ManagedMcpRemoval.Remove(_config, _python, true));
        // Only config.json remains, so none of the three refused calls wrote a backup.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(_config)!));
    }

    [Fact]
    public void RepairIsAllowedOnlyOnAnEmptyMissingOrMarkedFolder()
    {
        var empty = Directory.CreateDirectory(Path.Combine(_root, "empty")).FullName;
        var unmarked = Directory.CreateDirectory(Path.Combine(_root, "unmarked")).FullName;
        File.WriteAllText(Path.Combine(unmarked, "notes.txt"), "mine");

        ManagedWorkspace.CheckBeforeRepair(empty);
        ManagedWorkspace.CheckBeforeRepair(Path.Combine(_root, "missing"));
        ManagedWorkspace.CheckBeforeRepair(_workspace);
        // A folder with unmarked content throws, and so does a path that is a file rather than a
        // folder.
        Assert.Throws<InvalidOperationException>(() => ManagedWorkspace.CheckBeforeRepair(unmarked));
        Assert.Throws<InvalidOperationException>(() => ManagedWorkspace.CheckBeforeRepair(_python));
        File.WriteAllText(Path.Combine(_workspace, ".video-to-obsidian-workspace.json"),
            """{"schema_version": 2, "managed_by": "video-to-obsidian"}""");
        // The same marker with schema_version 2 is rejected.
        Assert.Throws<InvalidOperationException>(() => ManagedWorkspace.CheckBeforeRepair(_workspace));
    }

    [Fact]
    public void ValidatesAFullManagedWorkspace()
    {
        ManagedWorkspace.Validate(_workspace, _python);
    }

    [Fact]
    public void ValidationFailsOnAStringFlagOrAnUnmanagedReadme()
    {
        var enabledText = Managed();
        // The string "true" must fail where the boolean true passes.
        enabledText["enabled"] = "true";
        WriteConfig(enabledText);
        Assert.Throws<InvalidOperationException>(() => ManagedWorkspace.Validate(_workspace, _python));

        WriteConfig(Managed());
        // The header is still present but no longer first, and validation rejects it.
        File.WriteAllText(Path.Combine(_workspace, "README.md"), "readme\n" + Header);
        Assert.Throws<InvalidOperationException>(() => ManagedWorkspace.Validate(_workspace, _python));
    }
}
