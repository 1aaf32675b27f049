/*
 * Finds case-insensitive substring matches in memo trees, giving one result for each matching
 * title and one for each matching body line. The scope picks the selected node's subtree, the
 * active document's roots, or all three documents. For the active document it searches the
 * in-memory roots, so unsaved edits are included. Other documents are read from disk through
 * DataService.Load, which also rotates their backups. Body text is found by turning stored HTML
 * into lines with HtmlToLines.
 */
using System.Text.RegularExpressions;
using MemoTree.Models;

namespace MemoTree.Services;

public class SearchResult
{
    public int    DocIndex    { get; set; }
    public string DocName     { get; set; } = string.Empty;
    public string NodeId      { get; set; } = string.Empty;
    public string NodeTitle   { get; set; } = string.Empty;
    public string LineText    { get; set; } = string.Empty;
    public bool   IsTitleMatch { get; set; }

    /// <summary>
    /// A title match shows a fixed marker instead of text. Otherwise tabs become spaces, the line
    /// is trimmed, and anything over 80 characters is cut to 80 plus an ellipsis.
    /// </summary>
    public string Display
    {
        get
        {
            if (IsTitleMatch)
                return $"[{DocName}] {NodeTitle}  ：（タイトル一致）";
            var preview = (LineText ?? string.Empty).Replace("\t", " ").Trim();
            if (preview.Length > 80) preview = preview[..80] + "…";
            return $"[{DocName}] {NodeTitle}  ：{preview}";
        }
    }
}

public static class SearchService
{
    public static List<SearchResult> Search(
        string term, SearchScope scope,
        int activeDocIndex,
        IEnumerable<MemoNode> activeRootNodes, MemoNode? selectedNode)
    {
        var results  = new List<SearchResult>();
        // A blank term gives an empty list, and trimming makes surrounding spaces irrelevant.
        if (string.IsNullOrWhiteSpace(term)) return results;
        term = term.Trim();

        switch (scope)
        {
            case SearchScope.Node:
                if (selectedNode != null)
                    SearchNode(selectedNode, term, activeDocIndex,
                               AppSettings.Current.GetDocName(activeDocIndex), results);
                break;

            case SearchScope.Document:
                foreach (var root in activeRootNodes)
                    SearchNode(root, term, activeDocIndex,
                               AppSettings.Current.GetDocName(activeDocIndex), results);
                break;

            case SearchScope.AllDocuments:
                for (int i = 0; i < 3; i++)
                {
                    // The loop covers fixed indexes 0 to 2, using the live roots in place of a
                    // disk read for the active one.
                    var nodes   = i == activeDocIndex ? activeRootNodes : DataService.Load(i);
                    var docName = AppSettings.Current.GetDocName(i);
                    foreach (var root in nodes)
                        SearchNode(root, term, i, docName, results);
                }
                break;
        }
        return results;
    }

    /// <summary>
    /// One node can yield a title result plus several line results, and repeated matching lines
    /// each get their own result. Only Memo nodes have their content searched, but children are
    /// always visited.
    /// </summary>
    private static void SearchNode(MemoNode node, string term,
        int docIndex, string docName, List<SearchResult> results)
    {
        // タイトルに一致
        if (!string.IsNullOrEmpty(node.Title) &&
            node.Title.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            results.Add(new SearchResult
            {
                DocIndex = docIndex, DocName = docName,
                NodeId = node.Id, NodeTitle = node.Title,
                LineText = node.Title, IsTitleMatch = true
            });
        }

        // 本文に一致（HTML→プレーンテキスト変換して行検索）
        if (node.NodeType == NodeType.Memo && !string.IsNullOrEmpty(node.Content))
        {
            foreach (var line in HtmlToLines(node.Content))
            {
                if (line.Length == 0) continue;
                if (line.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    results.Add(new SearchResult
                    {
                        DocIndex = docIndex, DocName = docName,
                        NodeId = node.Id, NodeTitle = node.Title,
                        LineText = line, IsTitleMatch = false
                    });
            }
        }

        foreach (var child in node.Children)
            SearchNode(child, term, docIndex, docName, results);
    }

    /// <summary>HTML文字列をプレーンテキスト行に変換する</summary>
    public static IEnumerable<string> HtmlToLines(string html)
    {
        if (string.IsNullOrEmpty(html)) yield break;

        // <br> や </p> などのブロック要素を改行に変換
        var text = html;
        // Line breaks and the closing tags of block elements become newlines before all tags are
        // removed. For example, <p>a &amp; b</p><p>c</p> yields a & b, c and a final empty line,
        // which the search skips.
        text = Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</(p|div|li|h[1-6]|blockquote|tr|pre)\s*>", "\n", RegexOptions.IgnoreCase);
        // Entities are decoded last, after tags are stripped, so an encoded '&lt;' in the text is
        // not taken for a tag.
        text = Regex.Replace(text, @"<[^>]+>", string.Empty);
        text = System.Net.WebUtility.HtmlDecode(text);

        foreach (var line in text.Split('\n'))
            yield return line.Replace("\r", string.Empty).Trim();
    }
}
