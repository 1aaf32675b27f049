/*
 * Checks SearchService against a small in-memory tree. A root holds a plain child and a PDF child,
 * with case-insensitive, trimmed matching on titles and body lines. Search is narrowed by scope,
 * and for all-document searches, documents are read from disk. It also checks how HTML is split
 * into lines and how results are displayed.
 */
using System.Collections.ObjectModel;
using MemoTree.Models;
using MemoTree.Services;

namespace MemoTree.Tests;

public class SearchServiceTests : DataFolderTest
{
    private readonly MemoNode _root = new() { Title = "Project", Content = "<p>Alpha line</p><p>beta</p>" };
    private readonly MemoNode _child = new() { Title = "alpha child", Content = "<p>nothing</p>" };
    /// <summary>
    /// The body contains "alpha", but no test expects a hit from it, so PDF nodes' content is not
    /// searched.
    /// </summary>
    private readonly MemoNode _pdf = new() { Title = "scan", NodeType = NodeType.Pdf, Content = "<p>alpha hidden</p>" };
    private readonly ObservableCollection<MemoNode> _doc;

    public SearchServiceTests()
    {
        _root.Children.Add(_child);
        _root.Children.Add(_pdf);
        _doc = new() { _root };
    }

    /// <summary>
    /// Flattens each result to index, title and either "title" or the line, so order and content
    /// are checked in one array comparison.
    /// </summary>
    private static string[] Hits(IEnumerable<SearchResult> results) =>
        results.Select(r => $"{r.DocIndex}:{r.NodeTitle}:{(r.IsTitleMatch ? "title" : r.LineText)}").ToArray();

    [Fact]
    public void Document_FindsTitlesAndMemoBodyLines_IgnoringCase()
    {
        // The padded, upper-case term still matches. The selected child does not narrow Document
        // scope.
        var results = SearchService.Search(" ALPHA ", SearchScope.Document, 0, _doc, _child);

        Assert.Equal(new[] { "0:Project:Alpha line", "0:alpha child:title" }, Hits(results));
        Assert.All(results, r => Assert.Equal("文書1", r.DocName));
    }

    [Fact]
    public void Node_SearchesOnlyTheSelectedSubtree()
    {
        Assert.Equal(new[] { "0:alpha child:title" }, Hits(SearchService.Search("alpha", SearchScope.Node, 0, _doc, _child)));
        Assert.Empty(SearchService.Search("alpha", SearchScope.Node, 0, _doc, null));
    }

    [Fact]
    public void AllDocuments_SearchesActiveInMemoryAndOthersFromDisk()
    {
        // Documents 0 and 2 come from disk; index 1 is the active one, served from _doc. Results
        // come back in document-index order.
        DataService.Save(new ObservableCollection<MemoNode> { new() { Title = "x", Content = "<p>ALPHA remote</p>" } }, 0);
        DataService.Save(new ObservableCollection<MemoNode> { new() { Title = "alpha far" } }, 2);

        var results = SearchService.Search("alpha", SearchScope.AllDocuments, 1, _doc, null);

        Assert.Equal(new[] { "0:x:ALPHA remote", "1:Project:Alpha line", "1:alpha child:title", "2:alpha far:title" }, Hits(results));
        Assert.Equal(new[] { "文書1", "文書2", "文書3" }, results.Select(r => r.DocName).Distinct());
    }

    [Theory]
    [InlineData("")]
    [InlineData("  ")]
    public void BlankTerm_FindsNothing(string term) =>
        Assert.Empty(SearchService.Search(term, SearchScope.Document, 0, _doc, null));

    [Fact]
    public void HtmlToLines_BreaksAtBlocksAndDecodesEntitiesAfterStrippingTags()
    {
        var lines = SearchService.HtmlToLines("<h2>T</h2><p>a &lt;b&gt;<br/>c</p><ul><li> x </li></ul>");

        // Decoding happens after tag stripping, so "&lt;b&gt;" survives as the text "<b>". Closing
        // the list leaves a trailing empty line.
        Assert.Equal(new[] { "T", "a <b>", "c", "x", "" }, lines);
    }

    [Fact]
    public void Display_MarksTitleMatches_AndCutsLongLines()
    {
        var title = new SearchResult { DocName = "D", NodeTitle = "N", LineText = "N", IsTitleMatch = true };
        var line = new SearchResult { DocName = "D", NodeTitle = "N", LineText = "\t" + new string('a', 79) + "\tbc" };

        Assert.Equal("[D] N  ：（タイトル一致）", title.Display);
        // Tabs become spaces and the ends are trimmed, giving 82 characters. This is cut to 80 (79
        // a's and a space) and an ellipsis is appended.
        Assert.Equal("[D] N  ：" + new string('a', 79) + " …", line.Display);
    }
}
