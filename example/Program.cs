// Prints the task summaries of a JSON file as the wizard shows them, with the link of each
// verified note. Usage: dotnet run --project example -- TASKS.json VAULT_ID
using System.Text.Json;
using VideoToObsidian.Setup;

using var document = JsonDocument.Parse(File.ReadAllText(args[0]));
foreach (var summary in document.RootElement.EnumerateArray())
{
    try
    {
        var task = VideoTaskView.Read(summary, DateTimeOffset.Now);
        Console.WriteLine(task.Title);
        Console.WriteLine("  " + task.Details);
        if (!string.IsNullOrEmpty(task.Caution))
        {
            Console.WriteLine("  " + task.Caution.Trim());
        }
        if (task.CanOpenResult)
        {
            // The link names the note by its path under the result root, with '/' separators.
            var root = (task.ResultRoot ?? "").TrimEnd('\\') + "\\";
            var relative = task.NotePath!.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                ? task.NotePath[root.Length..].Replace('\\', '/')
                : "";
            Console.WriteLine("  " + VerifiedNoteOpenRequest.BuildUri(args[1], root, relative));
        }
    }
    catch (Exception error) when (error is KeyNotFoundException or InvalidDataException)
    {
        Console.WriteLine("Skipped: " + error.Message);
    }
}
