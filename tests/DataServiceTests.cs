using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using MemoTree.Models;
using MemoTree.Services;

namespace MemoTree.Tests;

public class DataServiceTests : DataFolderTest
{
    private static ObservableCollection<MemoNode> Tree()
    {
        var root = new MemoNode { Title = "root", Content = "<p>r</p>", IsExpanded = true, IsLocked = true };
        var child = new MemoNode { Title = "child", Parent = root };
        var pdf = new MemoNode { Title = "doc", NodeType = NodeType.Pdf, PdfPath = @"C:\x\doc.pdf", Parent = child };
        child.Children.Add(pdf);
        root.Children.Add(child);
        return new ObservableCollection<MemoNode> { root };
    }

    [Fact]
    public void SaveThenLoad_GivesTheTreeBackWithParents()
    {
        var saved = Tree();
        saved[0].IsSelected = true;
        DataService.Save(saved, 1);

        var root = Assert.Single(DataService.Load(1));
        Assert.Equal((saved[0].Id, "root", "<p>r</p>", true, true), (root.Id, root.Title, root.Content, root.IsExpanded, root.IsLocked));
        Assert.False(root.IsSelected);
        Assert.Null(root.Parent);
        var child = Assert.Single(root.Children);
        Assert.Same(root, child.Parent);
        var pdf = Assert.Single(child.Children);
        Assert.Same(child, pdf.Parent);
        Assert.Equal((NodeType.Pdf, @"C:\x\doc.pdf"), (pdf.NodeType, pdf.PdfPath));
    }

    [Fact]
    public void Load_MissingFile_GivesDefaultTree()
    {
        var root = Assert.Single(DataService.Load(2));
        Assert.Equal("文書3", root.Title);
        var welcome = Assert.Single(root.Children);
        Assert.Equal("文書3へようこそ", welcome.Title);
        Assert.Same(root, welcome.Parent);
        Assert.False(File.Exists(DataFile(2)));
    }

    [Fact]
    public void Load_OldFileName_IsMovedToFirstDocument()
    {
        DataService.Save(Tree(), 0);
        File.Move(DataFile(0), Path.Combine(Dir, "memo_data.json"));

        Assert.Equal("root", Assert.Single(DataService.Load(0)).Title);
        Assert.True(File.Exists(DataFile(0)));
        Assert.False(File.Exists(Path.Combine(Dir, "memo_data.json")));
    }

    [Fact]
    public void Load_CorruptFile_GivesDefaultTreeAndKeepsTextAsGeneration1()
    {
        File.WriteAllText(DataFile(0), "{ not json");

        Assert.Equal("文書1", Assert.Single(DataService.Load(0)).Title);
        var newest = DataService.ListBackups(0)[0];
        Assert.EndsWith("memo_data1.bak.1.json", newest.Path);
        Assert.Equal("{ not json", File.ReadAllText(newest.Path));
    }

    [Fact]
    public void Load_KeepsFiveBackupGenerations_NewestFirst()
    {
        for (int i = 1; i <= 7; i++)
        {
            File.WriteAllText(DataFile(0), $"v{i}");
            DataService.Load(0);
        }

        Assert.Equal(new[] { "v7", "v6", "v5", "v4", "v3" },
            DataService.ListBackups(0).Select(b => File.ReadAllText(b.Path)));
        Assert.False(File.Exists(Path.Combine(Dir, "memo_data1.bak.6.json")));
    }

    [Fact]
    public void Load_MigratesRtfAndPlainTextMemosToHtml_AndWritesThemBack()
    {
        var base64 = new MemoNode { Content = "RTF:" + Convert.ToBase64String(Encoding.ASCII.GetBytes(@"{\rtf1 hello\par world}")) };
        base64.Children.Add(new MemoNode { Content = @"{\rtf1{\fonttbl{\f0 Arial;}}{\colortbl;\red0\green0\blue0;}{\stylesheet{\s0 Normal;}}{\*\generator x;}a\u26085?b}" });
        DataService.Save(new ObservableCollection<MemoNode>
        {
            base64,
            new MemoNode { Content = "x < y\r\n\r\nz" },
            new MemoNode { Content = "<p>keep</p>" },
        }, 0);

        var expected = new[] { "<p>hello</p><p>world</p>", "<p>a日b</p>", "<p>x &lt; y</p><p><br></p><p>z</p>", "<p>keep</p>" };
        string[] Contents(IEnumerable<MemoNode> loaded) =>
            loaded.SelectMany(n => n.Children.Prepend(n)).Select(n => n.Content).ToArray();
        Assert.Equal(expected, Contents(DataService.Load(0)));
        Assert.Equal(expected, Contents(JsonSerializer.Deserialize<List<MemoNode>>(File.ReadAllText(DataFile(0)))!));
    }

    [Fact]
    public void Load_UnreadableFile_ThrowsAndLeavesFileAndBackupsAlone()
    {
        DataService.Save(Tree(), 0);
        using (new FileStream(DataFile(0), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => DataService.Load(0));

        Assert.Empty(DataService.ListBackups(0));
        Assert.Equal("root", Assert.Single(DataService.Load(0)).Title);
    }

    [Fact]
    public void ChangedDataFolder_IsReadAndWrittenOnTheNextCall()
    {
        DataService.Save(Tree(), 0);
        var other = Directory.CreateDirectory(Path.Combine(Dir, "other")).FullName;
        AppSettings.Current.DataFolder = other;

        Assert.Equal("文書1", Assert.Single(DataService.Load(0)).Title);
        DataService.Save(Tree(), 0);
        Assert.True(File.Exists(Path.Combine(other, "memo_data1.json")));

        AppSettings.Current.DataFolder = "";
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MemoTree"),
            DataService.AppDataDir);
    }

    [Fact]
    public void CopyAttachment_CopiesIntoAttachmentsUnderNewNameKeepingExtension()
    {
        var source = Path.Combine(Dir, "report.xlsx");
        File.WriteAllText(source, "data");

        var copied = DataService.CopyAttachment(source);

        Assert.Equal(Path.Combine(Dir, "attachments"), Path.GetDirectoryName(copied));
        Assert.NotEqual("report.xlsx", Path.GetFileName(copied));
        Assert.Equal(".xlsx", Path.GetExtension(copied));
        Assert.Equal("data", File.ReadAllText(copied));
    }

    [Fact]
    public void CopyPdf_CopiesIntoPdfsWithPdfExtension()
    {
        var source = Path.Combine(Dir, "scan.bin");
        File.WriteAllText(source, "%PDF");

        var copied = DataService.CopyPdf(source);

        Assert.Equal(Path.Combine(Dir, "pdfs"), Path.GetDirectoryName(copied));
        Assert.Equal(".pdf", Path.GetExtension(copied));
        Assert.Equal("%PDF", File.ReadAllText(copied));
    }

    [Fact]
    public void RestoreBackup_PutsBackupInPlace_AndKeepsReplacedFileAsGeneration0()
    {
        File.WriteAllText(DataFile(0), "[{\"Title\":\"old\"}]");
        DataService.Load(0);
        File.WriteAllText(DataFile(0), "[{\"Title\":\"new\"}]");

        Assert.True(DataService.RestoreBackup(DataService.ListBackups(0)[0].Path, 0));
        Assert.Equal("old", Assert.Single(DataService.Load(0)).Title);
        Assert.Equal("[{\"Title\":\"new\"}]", File.ReadAllText(Path.Combine(Dir, "memo_data1.bak.0.json")));

        Assert.False(DataService.RestoreBackup(Path.Combine(Dir, "missing.json"), 0));
        Assert.Equal("old", Assert.Single(DataService.Load(0)).Title);
    }

    [Fact]
    public void CloneNode_AppendedToAnotherDocument_IsDeepCopyWithParents()
    {
        var original = Tree()[0];
        var clone = DataService.CloneNode(original);
        DataService.AppendRootNode(clone, 2);

        Assert.NotSame(original.Children[0], clone.Children[0]);
        clone.Children[0].Title = "changed";
        Assert.Equal("child", original.Children[0].Title);

        var roots = DataService.Load(2);
        Assert.Equal(new[] { "文書3", "root" }, roots.Select(r => r.Title));
        var child = Assert.Single(roots[1].Children);
        Assert.Same(roots[1], child.Parent);
        Assert.Same(child, Assert.Single(child.Children).Parent);
    }
}
