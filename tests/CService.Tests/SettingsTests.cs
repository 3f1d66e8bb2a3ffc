/*
 * Round-trips appsettings.json through Settings. Every leaf value of the shipped file is altered,
 * the result is loaded from the test folder, and Save is called. The file in the app base
 * directory is then compared with the altered JSON using JsonNode.DeepEquals. The shipped text is
 * written back in finally, whether or not the assertion passes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CService.Model.Shared;
using Microsoft.Extensions.Configuration;

namespace CService.Tests;

public class SettingsTests
{
    /// <summary>Every key of the shipped file gets another value; Save must write all of them back unchanged.</summary>
    [Fact]
    public void SettingsReadFromJsonAndSavedBackKeepEveryValue()
    {
        using var folder = new TestFolder();
        // Save is expected to write to this path, not to the file the settings were loaded from.
        var target = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var shipped = File.ReadAllText(target);
        var changed = JsonNode.Parse(shipped)!.AsObject();
        Change(changed);
        var source = Path.Combine(folder.Path, "appsettings.json");
        File.WriteAllText(source, changed.ToJsonString());
        try
        {
            new Settings(new ConfigurationBuilder().AddJsonFile(source).Build()).Save();
            Assert.True(JsonNode.DeepEquals(changed, JsonNode.Parse(File.ReadAllText(target))));
        }
        finally
        {
            File.WriteAllText(target, shipped);
        }
    }

    /// <summary>
    /// Recurses into nested objects and changes every other value in place. Booleans are negated,
    /// numbers are read as int and raised by 7 (25 becomes 32), and anything else becomes "x" plus
    /// its key. RatesValSource is the exception and becomes "Local".
    /// </summary>
    private static void Change(JsonObject json)
    {
        // Enumerating a copy lets the loop assign json[key] without changing the collection being
        // enumerated.
        foreach (var (key, value) in json.ToArray())
        {
            if (value is JsonObject child)
            {
                Change(child);
                continue;
            }
            json[key] = value!.GetValueKind() switch
            {
                JsonValueKind.True or JsonValueKind.False => !value.GetValue<bool>(),
                JsonValueKind.Number => value.GetValue<int>() + 7,
                _ => key == "RatesValSource" ? "Local" : "x" + key
            };
        }
    }
}
