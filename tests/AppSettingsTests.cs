using System.Text.Json;
using MemoTree.Services;

namespace MemoTree.Tests;

public class AppSettingsTests
{
    [Fact]
    public void Save_BeforeAnyWindowPosition_WritesTheFile()
    {
        var settings = new AppSettings { DocName1 = "Work" };
        settings.Save();

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MemoTree", "settings.json");
        var json = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        Assert.Equal("Work", json.GetProperty("DocName1").GetString());
        Assert.Equal("NaN", json.GetProperty("WindowLeft").GetString());
    }
}
