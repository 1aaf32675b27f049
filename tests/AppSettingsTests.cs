using System.Text.Json;
using MemoTree.Services;

namespace MemoTree.Tests;

public class AppSettingsTests
{
    [Fact]
    public void Save_BeforeAnyWindowPosition_WritesTheFile()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MemoTree", "settings.json");
        if (File.Exists(path)) File.Delete(path);

        new AppSettings().Save();

        var json = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        Assert.Equal("NaN", json.GetProperty("WindowLeft").GetString());
    }
}
