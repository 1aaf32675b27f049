/*
 * Stores each memo tree as an indented JSON file per document index, inside a data folder that
 * settings can redirect. Load first moves a legacy file name into place for the first document. It
 * then rotates up to five backup generations from the raw text it read, deserializes it, rebuilds
 * Parent links from the Children nesting, and rewrites the file when content was converted to
 * HTML. Save writes the whole tree and never touches backups, so a new generation appears only
 * when a later Load reads different text. Other helpers list and restore backups, clone nodes,
 * move a node into another document, and copy files into subfolders.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.ObjectModel;
using MemoTree.Models;

namespace MemoTree.Services;

public static class DataService
{
    // MigrateToHtml decodes old RTF memos as code page 1252, which .NET has only through this provider.
    static DataService() => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

    // AppDataDir はデータフォルダ変更に対応したプロパティ
    public static string AppDataDir
        => string.IsNullOrWhiteSpace(AppSettings.Current.DataFolder)
           ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MemoTree")
           : AppSettings.Current.DataFolder;

    /// <summary>
    /// Every read and write here uses these options, so data files, migration write-backs and
    /// clones share one format. Properties holding null are left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>docIndex = 0,1,2 (document 1, 2, 3)</summary>
    private static string DataFilePath(int docIndex)
        => Path.Combine(AppDataDir, $"memo_data{docIndex + 1}.json");

    /// <summary>
    /// The folder is created first because AppDataDir may name a custom folder that does not exist
    /// yet. The whole file is replaced, and write errors reach the caller.
    /// </summary>
    public static void Save(ObservableCollection<MemoNode> nodes, int docIndex = 0)
    {
        Directory.CreateDirectory(AppDataDir);
        var path = DataFilePath(docIndex);
        File.WriteAllText(path, JsonSerializer.Serialize(nodes, JsonOptions));
    }

    /// <summary>
    /// A missing, corrupt or null-deserializing file yields the default tree instead, and the next
    /// Save overwrites that file. A file that exists but cannot be read throws, so that its data is
    /// never replaced by the default tree.
    /// </summary>
    public static ObservableCollection<MemoNode> Load(int docIndex = 0)
    {
        var path = DataFilePath(docIndex);

        // マイグレーション: 旧ファイル名 memo_data.json → memo_data1.json
        if (docIndex == 0 && !File.Exists(path))
        {
            var old = Path.Combine(AppDataDir, "memo_data.json");
            // A failed move is ignored. The check below then finds no new file and returns the
            // default tree, leaving the old file where it was.
            if (File.Exists(old)) { try { File.Move(old, path); } catch { } }
        }

        if (!File.Exists(path))
            return CreateDefaultData(docIndex);

        var json = File.ReadAllText(path);
        // Rotation runs on the raw text before parsing. Even content that fails to deserialize is
        // kept as generation 1 before the next Save replaces the main file with the default tree.
        try
        {
            // 読み込んだJSONをバックアップ世代にローテーション
            RotateBackups(json, docIndex);

            var nodes = JsonSerializer.Deserialize<ObservableCollection<MemoNode>>(json, JsonOptions);
            // Null comes back when the file holds the JSON literal null, and that case falls
            // through to the default tree.
            if (nodes != null)
            {
                // Parent links are rebuilt before migration and before returning. Every node then
                // points at its container, and roots get null.
                RestoreParents(nodes, null);
                // RTF → HTML 移行（旧バージョンのデータを新形式に変換）
                if (MigrateToHtml(nodes))
                {
                    // 移行済みデータを即座に保存してマイグレーションを確定
                    try { File.WriteAllText(path, JsonSerializer.Serialize(nodes, JsonOptions)); } catch { }
                }
                return nodes;
            }
        }
        catch { }
        // Reached on any exception from parse or migration.
        return CreateDefaultData(docIndex);
    }

    // ─── バックアップ管理 ────────────────────────────────────────────────

    /// <summary>現在のJSONをバックアップ世代にローテーションして保存する</summary>
    private static void RotateBackups(string currentJson, int docIndex)
    {
        // Every I/O failure here is swallowed, so Load never fails because of backups. Generation
        // 1 is the newest copy and generation 5 the oldest.
        try
        {
            // 1世代目と同じ内容なら、同じ写しで古い世代を押し出さない
            var gen1 = BackupPath(docIndex, 1);
            if (File.Exists(gen1) && File.ReadAllText(gen1) == currentJson) return;

            // 5世代目を削除
            var gen5 = BackupPath(docIndex, 5);
            if (File.Exists(gen5)) File.Delete(gen5);

            // 4→5, 3→4, 2→3, 1→2 とシフト
            for (int i = 4; i >= 1; i--)
            {
                // The loop runs from 4 down to 1 so that each move lands in a slot already
                // emptied. With generations 1 to 3 present, it moves 3 to 4, 2 to 3 and 1 to 2,
                // then writes the new generation 1, leaving generations 1 to 4.
                var src = BackupPath(docIndex, i);
                var dst = BackupPath(docIndex, i + 1);
                if (File.Exists(src)) File.Move(src, dst, overwrite: true);
            }

            // 現在のJSONを1世代目として保存
            File.WriteAllText(BackupPath(docIndex, 1), currentJson, System.Text.Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Generation 0 is the copy RestoreBackup keeps. It lies outside the 1 to 5 range, so rotation
    /// never moves it and ListBackups never lists it. Document index 1, generation 3 gives
    /// memo_data2.bak.3.json.
    /// </summary>
    private static string BackupPath(int docIndex, int generation)
        => Path.Combine(AppDataDir, $"memo_data{docIndex + 1}.bak.{generation}.json");

    /// <summary>アクティブなバックアップ一覧（世代1〜5・存在するもの）を返す</summary>
    public static (string Path, DateTime Modified)[] ListBackups(int docIndex = 0)
    {
        var list = new List<(string, DateTime)>();
        // Results come in generation order, newest first, and skip generations that have no file.
        for (int i = 1; i <= 5; i++)
        {
            var p = BackupPath(docIndex, i);
            if (File.Exists(p)) list.Add((p, File.GetLastWriteTime(p)));
        }
        return list.ToArray();
    }

    /// <summary>指定バックアップでメインデータを復元する（現在データは世代0バックアップに退避）</summary>
    public static bool RestoreBackup(string backupPath, int docIndex = 0)
    {
        // Only files change here; a tree already loaded in memory keeps its old content until Load
        // runs again. Any failure returns false.
        try
        {
            // 退避用ファイルに現在データを残す
            var currentPath = DataFilePath(docIndex);
            // Each restore overwrites generation 0, so it holds only the data from just before the
            // latest restore.
            var preserve = BackupPath(docIndex, 0);
            if (File.Exists(currentPath))
                File.Copy(currentPath, preserve, overwrite: true);

            // If this copy fails, generation 0 has already been overwritten. On the next Load,
            // restored text that differs from generation 1 is rotated in as the new generation 1.
            // For example, restoring generation 3 makes its text generation 1 and pushes the older
            // generations down by one.
            File.Copy(backupPath, currentPath, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// ノード内の全 RTF+Base64 コンテンツを HTML に変換する。
    /// </summary>
    private static bool MigrateToHtml(ObservableCollection<MemoNode> nodes)
    {
        // Walks the tree depth-first and returns true when any node was rewritten, which tells
        // Load to save. The case is chosen by how the content starts: an RTF: prefix, raw RTF, or
        // anything not starting with '<' after leading whitespace. Content that does start with
        // '<' is treated as HTML and left alone.
        bool changed = false;
        foreach (var node in nodes)
        {
            if (!string.IsNullOrEmpty(node.Content))
            {
                if (node.Content.StartsWith("RTF:"))
                {
                    // 旧RTF+Base64形式 → プレーンテキスト経由でHTMLに変換
                    try
                    {
                        // The text after the four-character prefix is Base64 of the RTF bytes. Bad
                        // Base64 clears the content but still counts as a change, so the emptied
                        // node is saved.
                        var data    = System.Convert.FromBase64String(node.Content[4..]);
                        var rtfText = System.Text.Encoding.GetEncoding(1252).GetString(data);
                        var plain   = ExtractPlainFromRtf(rtfText);
                        node.Content = PlainToHtml(plain);
                        changed = true;
                    }
                    catch { node.Content = string.Empty; changed = true; }
                }
                else if (node.Content.StartsWith("{\\rtf"))
                {
                    // 生のRTF形式（Base64なし）→ プレーンテキスト経由でHTMLに変換
                    var plain = ExtractPlainFromRtf(node.Content);
                    node.Content = PlainToHtml(plain);
                    changed = true;
                }
                else if (!node.Content.TrimStart().StartsWith("<"))
                {
                    // プレーンテキスト（HTMLでも RTF でもない）→ HTMLに変換
                    node.Content = PlainToHtml(node.Content);
                    // Plain text becomes one paragraph per line; two lines a and b become
                    // <p>a</p><p>b</p>.
                    changed = true;
                }
            }
            // 子ノードも再帰処理
            if (MigrateToHtml(node.Children)) changed = true;
        }
        return changed;
    }

    /// <summary>プレーンテキストをHTMLに変換する（段落ごとに <p> タグで囲む）</summary>
    public static string PlainToHtml(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var paragraphs = text.Split('\n');
        var sb = new System.Text.StringBuilder();
        foreach (var para in paragraphs)
        {
            // Splitting on \n and dropping a trailing \r makes CRLF and LF text give the same
            // result. Blank lines become <br> paragraphs so they keep their height: x<y, a blank
            // line and z give <p>x&lt;y</p><p><br></p><p>z</p>.
            var encoded = System.Net.WebUtility.HtmlEncode(para.TrimEnd('\r'));
            sb.Append("<p>").Append(string.IsNullOrEmpty(encoded) ? "<br>" : encoded).Append("</p>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// RTF文字列からプレーンテキストを抽出する。
    /// Unicode エスケープ (\uNNNN?) を正しく処理し、日本語などを復元する。
    /// </summary>
    private static string ExtractPlainFromRtf(string rtf)
    {
        // Scans the RTF once, character by character, keeping only body text. Braces open and
        // close groups, control words are consumed, and only par and line produce newlines. Any
        // exception yields an empty string.
        try
        {
            var sb = new System.Text.StringBuilder();
            int i = 0;
            // skipDest is true while inside a group opened with {\*, {\fonttbl, {\colortbl or
            // {\stylesheet. Text there is metadata, not body content.
            bool skipDest = false;   // \* destination group を読み飛ばす
            var groupStack = new System.Collections.Generic.Stack<bool>(); // true = skip

            while (i < rtf.Length)
            {
                char ch = rtf[i];

                if (ch == '{')
                {
                    // The outer group's skip state is pushed before this group can turn skipping
                    // on. The matching '}' then restores it, so skipping ends when the skipped
                    // group closes.
                    groupStack.Push(skipDest);
                    // 次が \* なら destination group → skip（フォント表・色表・スタイルシートも本文ではない）
                    var next = rtf.AsSpan(i + 1);
                    if (next.StartsWith(@"\*") || next.StartsWith(@"\fonttbl") || next.StartsWith(@"\colortbl") || next.StartsWith(@"\stylesheet"))
                        skipDest = true;
                    i++;
                    continue;
                }
                if (ch == '}')
                {
                    // A '}' with no open group is ignored instead of popping an empty stack.
                    if (groupStack.Count > 0) skipDest = groupStack.Pop();
                    i++;
                    continue;
                }
                if (ch == '\\')
                {
                    i++;
                    if (i >= rtf.Length) break;

                    char c = rtf[i];

                    // エスケープされた文字
                    if (c == '\\') { if (!skipDest) sb.Append('\\'); i++; continue; }
                    if (c == '{')  { if (!skipDest) sb.Append('{');  i++; continue; }
                    if (c == '}')  { if (!skipDest) sb.Append('}');  i++; continue; }
                    // \<改行> = \par
                    if (c == '\n' || c == '\r')
                    {
                        sb.Append('\n');
                        i++;
                        continue;
                    }

                    // \uNNNN? : Unicode エスケープ
                    if (c == 'u' && i + 1 < rtf.Length &&
                        (char.IsDigit(rtf[i + 1]) || rtf[i + 1] == '-'))
                    {
                        int start = i + 1;
                        if (start < rtf.Length && rtf[start] == '-') start++;
                        while (start < rtf.Length && char.IsDigit(rtf[start])) start++;
                        if (int.TryParse(rtf.Substring(i + 1, start - i - 1), out int code))
                        {
                            if (!skipDest) sb.Append((char)(code < 0 ? code + 65536 : code));
                        }
                        i = start;
                        // 次が '?' は代替文字なのでスキップ
                        if (i < rtf.Length && rtf[i] == '?') i++;
                        continue;
                    }

                    // 制御語 \word + optional number + space
                    int wordStart = i;
                    while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                    // After the letters, an optional signed number and one delimiting space belong
                    // to the control word and are consumed.
                    string word = rtf.Substring(wordStart, i - wordStart);

                    if (word == "par" || word == "line")
                    {
                        if (!skipDest) sb.Append('\n');
                    }
                    // 数値パラメータをスキップ
                    if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                    {
                        if (rtf[i] == '-') i++;
                        while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                    }
                    // 区切りスペースをスキップ
                    if (i < rtf.Length && rtf[i] == ' ') i++;
                    continue;
                }

                // プレーン文字
                if (!skipDest) sb.Append(ch);
                i++;
            }

            return sb.ToString().Trim();
        }
        catch { return string.Empty; }
    }

    /// <summary>ノードを複製する</summary>
    public static MemoNode CloneNode(MemoNode node)
    {
        // Makes a deep copy by JSON round trip, so the clone shares no child nodes with the
        // original. If deserialization yields null, a new node with only the title and content is
        // used.
        var json = JsonSerializer.Serialize(node, JsonOptions);
        var clone = JsonSerializer.Deserialize<MemoNode>(json, JsonOptions) ?? new MemoNode
            { Title = node.Title, Content = node.Content };
        // This rebuilds Parent links inside the copy and gives the clone itself a null Parent.
        RestoreParents(new ObservableCollection<MemoNode> { clone }, null);
        return clone;
    }

    /// <summary>指定したindexのドキュメントに node をルートとして追加して保存する</summary>
    public static void AppendRootNode(MemoNode node, int destIndex)
    {
        // Works on the file for destIndex: loading it also rotates its backups, then the node is
        // added as a root and the file is saved. A tree for that document already held in memory
        // does not see the addition.
        var nodes = Load(destIndex);
        node.Parent = null;
        nodes.Add(node);
        Save(nodes, destIndex);
    }

    /// <summary>添付ファイルをデータフォルダの attachments にコピーして新パスを返す</summary>
    public static string CopyAttachment(string sourcePath)
    {
        var dir  = Path.Combine(AppDataDir, "attachments");
        Directory.CreateDirectory(dir);
        // A 32-hex-digit GUID name keeps the source extension and avoids clashes between files
        // that share a name.
        var name = Guid.NewGuid().ToString("N") + Path.GetExtension(sourcePath);
        var dest = Path.Combine(dir, name);
        File.Copy(sourcePath, dest, overwrite: true);
        return dest;
    }

    /// <summary>PDF ファイルをデータフォルダの pdfs にコピーして新パスを返す</summary>
    public static string CopyPdf(string sourcePath)
    {
        var dir  = Path.Combine(AppDataDir, "pdfs");
        Directory.CreateDirectory(dir);
        // The copy always gets a .pdf extension, whatever the source file is named.
        var name = Guid.NewGuid().ToString("N") + ".pdf";
        var dest = Path.Combine(dir, name);
        File.Copy(sourcePath, dest, overwrite: true);
        return dest;
    }

    /// <summary>
    /// Sets each node's Parent to the given container and recurses into Children; roots are passed
    /// null.
    /// </summary>
    private static void RestoreParents(ObservableCollection<MemoNode> nodes, MemoNode? parent)
    {
        foreach (var node in nodes)
        {
            node.Parent = parent;
            RestoreParents(node.Children, node);
        }
    }

    private static ObservableCollection<MemoNode> CreateDefaultData(int docIndex)
    {
        var titles = new[] { "文書1", "文書2", "文書3" };
        // Indexes 0 to 2 use fixed titles and any other index gets a numbered fallback. The
        // child's Parent is set here because this tree never passes through RestoreParents.
        var title  = docIndex < titles.Length ? titles[docIndex] : $"ドキュメント{docIndex + 1}";
        var root = new MemoNode { Title = title, IsExpanded = true };
        var child = new MemoNode
        {
            Title   = title + "へようこそ",
            Content = "<h2>" + System.Net.WebUtility.HtmlEncode(title) + "</h2>"
                    + "<p>このドキュメントにメモを追加してください。</p>",
            Parent  = root
        };
        root.Children.Add(child);
        return new ObservableCollection<MemoNode> { root };
    }
}
