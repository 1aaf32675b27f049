/*
 * Holds one HTML page that runs a Quill rich-text editor inside WebView2, with Quill loaded from a
 * CDN when the page loads. The host drives it by calling functions on window and hears back
 * through JSON messages posted to chrome.webview: 'ready' after load, 'content-changed' carrying
 * the editor's HTML after user edits, and 'editor-focused' when the editor gains a selection.
 * Colors and fonts come from CSS variables on the root element, which the theme and font functions
 * overwrite.
 */
namespace MemoTree.Services;

/// <summary>Quill 2.x ベースのリッチテキストエディタHTMLを生成する</summary>
internal static class QuillEditorHtml
{
    /// <summary>
    /// setContent clears the editor, converts the HTML to Quill's own format and loads it silently,
    /// then clears undo history. It also ignores text changes for 200 ms, because the change
    /// handler forwards only user-sourced edits. getContent returns an empty string for an editor
    /// holding just &lt;p&gt;&lt;br&gt;&lt;/p&gt;. setReadOnly disables editing and tints the
    /// background; applyTheme treats any --bg-editor other than exactly #ffffff as dark when
    /// picking that tint. printContent lifts the height and overflow limits so every line prints,
    /// then restores them after 500 ms.
    /// </summary>
    public static readonly string Content = @"<!DOCTYPE html>
<html lang=""ja"">
<head>
<meta charset=""UTF-8""/>
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0""/>
<title>MemoTree Editor</title>

<!-- Quill 2.x CDN -->
<link href=""https://cdn.jsdelivr.net/npm/quill@2.0.2/dist/quill.snow.css"" rel=""stylesheet""/>
<script src=""https://cdn.jsdelivr.net/npm/quill@2.0.2/dist/quill.js""></script>

<style>
  /* ── CSS変数：C#から document.documentElement.style.setProperty() で動的変更 ── */
  :root {
    --bg-editor:   #1e1e1e;
    --bg-toolbar:  #252526;
    --bg-surface:  #2d2d2d;
    --fg-primary:  #d4d4d4;
    --fg-muted:    #858585;
    --border:      #3e3e42;
    --accent:      #569cd6;
    --font-family: ""Meiryo UI"", sans-serif;
    --font-size:   14px;
  }

  *, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }

  html, body {
    height: 100%;
    background: var(--bg-editor);
    color: var(--fg-primary);
    font-family: var(--font-family);
    font-size: var(--font-size);
    overflow: hidden;
  }

  /* ── Quill toolbar overrides ── */
  .ql-toolbar.ql-snow {
    background: var(--bg-toolbar);
    border: none;
    border-bottom: 1px solid var(--border);
    padding: 6px 8px;
    flex-shrink: 0;
  }
  .ql-toolbar.ql-snow .ql-stroke { stroke: var(--fg-muted); }
  .ql-toolbar.ql-snow .ql-fill  { fill:   var(--fg-muted); }
  .ql-toolbar.ql-snow .ql-picker-label { color: var(--fg-muted); }
  .ql-toolbar.ql-snow button:hover .ql-stroke,
  .ql-toolbar.ql-snow .ql-active .ql-stroke { stroke: var(--accent); }
  .ql-toolbar.ql-snow button:hover .ql-fill,
  .ql-toolbar.ql-snow .ql-active .ql-fill   { fill:   var(--accent); }
  .ql-toolbar.ql-snow .ql-picker-options {
    background: var(--bg-surface);
    border-color: var(--border);
    color: var(--fg-primary);
  }
  .ql-toolbar.ql-snow .ql-picker-item:hover { color: var(--accent); }
  .ql-snow .ql-tooltip {
    background: var(--bg-surface);
    border-color: var(--border);
    color: var(--fg-primary);
  }
  .ql-snow .ql-tooltip input[type=text] {
    background: var(--bg-editor);
    border-color: var(--border);
    color: var(--fg-primary);
  }

  /* ── Layout ── */
  #app {
    display: flex;
    flex-direction: column;
    height: 100vh;
  }

  /* ── Editor container ── */
  #editor-container {
    flex: 1;
    overflow-y: auto;
    background: var(--bg-editor);
  }

  .ql-container.ql-snow {
    border: none;
    height: 100%;
    font-family: var(--font-family);
    font-size: var(--font-size);
  }

  .ql-editor {
    min-height: 100%;
    padding: 16px 20px;
    color: var(--fg-primary);
    line-height: 1.65;
    caret-color: var(--accent);
  }

  /* ロック時スタイル */
  .ql-editor.ql-locked {
    cursor: default;
    background-color: #fff0c8;
  }

  /* ── テーブルスタイル ── */
  .ql-editor table {
    border-collapse: collapse;
    width: 100%;
    margin: 8px 0;
  }
  .ql-editor table td,
  .ql-editor table th {
    border: 1px solid var(--border);
    padding: 6px 10px;
    min-width: 60px;
  }
  .ql-editor table th {
    background: var(--bg-surface);
    font-weight: 600;
  }

  /* ── コードブロック ── */
  .ql-editor pre.ql-syntax {
    background: #0d1117;
    color: #c9d1d9;
    border: 1px solid var(--border);
    border-radius: 6px;
    padding: 12px 16px;
    font-family: ""Consolas"", ""Courier New"", monospace;
    font-size: 13px;
    overflow-x: auto;
    white-space: pre;
  }

  /* ── 画像 ── */
  .ql-editor img {
    max-width: 100%;
    height: auto;
  }

  /* ── リンク ── */
  .ql-editor a { color: var(--accent); }

  /* ── 引用 ── */
  .ql-editor blockquote {
    border-left: 4px solid var(--accent);
    padding-left: 12px;
    color: var(--fg-muted);
    margin: 4px 0;
  }

  /* ── 印刷スタイル ── */
  @media print {
    .ql-toolbar { display: none !important; }
    #editor-container { overflow: visible; }
    .ql-editor { padding: 0; color: #000; }
    .ql-editor pre.ql-syntax { background: #f5f5f5; color: #333; }
    table td, table th { border-color: #ccc; }
  }
</style>
</head>
<body>

<div id=""app"">
  <div id=""editor-container"">
    <div id=""editor""></div>
  </div>
</div>

<script>
// ═══════════════════════════════════════════════════════════
//  Quill 初期化
// ═══════════════════════════════════════════════════════════
const toolbarOptions = [
  [{ header: [1, 2, 3, false] }],
  ['bold', 'italic', 'underline', 'strike'],
  [{ color: [] }, { background: [] }],
  [{ list: 'ordered' }, { list: 'bullet' }],
  [{ indent: '-1' }, { indent: '+1' }],
  ['blockquote', 'code-block'],
  ['link', 'image'],
  [{ align: [] }],
  ['clean'],
];

const quill = new Quill('#editor', {
  theme: 'snow',
  modules: {
    toolbar: toolbarOptions,
    clipboard: { matchVisual: false },
  },
  placeholder: 'ここにメモを入力してください…',
});

// ═══════════════════════════════════════════════════════════
//  状態
// ═══════════════════════════════════════════════════════════
let _locked     = false;
let _suppressChange = false;
let _pendingHtml = null;   // Quillがまだ準備できていないうちに setContent が呼ばれた場合

// ═══════════════════════════════════════════════════════════
//  C# → JS  API（window.* で呼び出す）
// ═══════════════════════════════════════════════════════════

/** コンテンツをセット（HTML文字列） */
window.setContent = function(html) {
  _suppressChange = true;
  // まず既存コンテンツを完全クリア
  quill.setContents([], 'silent');
  if (html && html.trim() !== '') {
    // HTML → Delta に変換してから置換（追記にならないよう）
    const delta = quill.clipboard.convert({ html: html, text: '' });
    quill.setContents(delta, 'silent');
  }
  // アンドゥ履歴をクリア（ノード切替時に別ノードのCtrl+Zが混入しないよう）
  quill.history.clear();
  // カーソルを先頭に
  quill.setSelection(0, 0, 'silent');
  // Quill の非同期イベントが完全に落ち着いてからフラグを戻す（200ms）
  setTimeout(() => { _suppressChange = false; }, 200);
};

/** 現在のHTML取得 */
window.getContent = function() {
  const html = quill.root.innerHTML;
  // 空コンテンツ正規化
  if (html === '<p><br></p>' || html.trim() === '') return '';
  return html;
};

/** 読み取り専用（ロック）ON/OFF */
// ダーク判定フラグ（applyTheme から更新される）
let _isDark = true;

window.setReadOnly = function(locked) {
  _locked = locked;
  quill.enable(!locked);
  if (locked) {
    quill.root.classList.add('ql-locked');
    quill.root.style.backgroundColor = _isDark ? '#3a2e10' : '#fff0c8';
  } else {
    quill.root.classList.remove('ql-locked');
    quill.root.style.backgroundColor = '';
  }
  // ツールバーも視覚的に無効化
  const tb = document.querySelector('.ql-toolbar');
  if (tb) tb.style.opacity = locked ? '0.4' : '1';
};

/** テーマカラーを適用（cssVars = { '--bg-editor': '#1e1e1e', ... }） */
window.applyTheme = function(cssVars) {
  const root = document.documentElement;
  for (const [key, val] of Object.entries(cssVars)) {
    root.style.setProperty(key, val);
  }
  // ダーク判定を更新（ロック背景色の切り替えに使用）
  if (cssVars['--bg-editor']) {
    _isDark = cssVars['--bg-editor'].trim() !== '#ffffff';
  }
  // ロック中なら背景色も即時更新
  if (_locked) {
    quill.root.style.backgroundColor = _isDark ? '#3a2e10' : '#fff0c8';
  }
};

/** フォントを変更 */
window.setFont = function(fontFamily, fontSize) {
  document.documentElement.style.setProperty('--font-family', fontFamily);
  if (fontSize) document.documentElement.style.setProperty('--font-size', fontSize + 'px');
};

/** 印刷 */
window.printContent = function() {
  // editor-container の overflow/height 制限を一時的に解除して全ページ印刷
  const container = document.getElementById('editor-container');
  const origOverflow = container.style.overflow;
  const origHeight   = container.style.height;
  const origMaxH     = container.style.maxHeight;
  container.style.overflow  = 'visible';
  container.style.height    = 'auto';
  container.style.maxHeight = 'none';
  // ql-editor の min-height も解除
  const editor = document.querySelector('.ql-editor');
  const origMinH = editor ? editor.style.minHeight : '';
  if (editor) editor.style.minHeight = 'unset';

  window.print();

  // 印刷後に元に戻す
  setTimeout(() => {
    container.style.overflow  = origOverflow;
    container.style.height    = origHeight;
    container.style.maxHeight = origMaxH;
    if (editor) editor.style.minHeight = origMinH;
  }, 500);
};

/** カーソル位置に画像をBase64で挿入 */
window.insertImageBase64 = function(base64Data, mimeType) {
  const range = quill.getSelection(true);
  const idx = range ? range.index : quill.getLength();
  quill.insertEmbed(idx, 'image', 'data:' + mimeType + ';base64,' + base64Data, 'user');
  quill.setSelection(idx + 1, 0);
};

// ═══════════════════════════════════════════════════════════
//  JS → C#  イベント通知（window.chrome.webview.postMessage）
// ═══════════════════════════════════════════════════════════
quill.on('text-change', function(delta, oldDelta, source) {
  if (_suppressChange) return;
  if (source !== 'user') return;

  // 変更通知（HTMLは重いので差分があったときだけ送る）
  try {
    window.chrome.webview.postMessage(JSON.stringify({
      type: 'content-changed',
      html: quill.root.innerHTML
    }));
  } catch(e) { /* WebView2環境外でのテスト時 */ }
});

// フォーカス通知
quill.on('selection-change', function(range) {
  if (range) {
    try {
      window.chrome.webview.postMessage(JSON.stringify({ type: 'editor-focused' }));
    } catch(e) {}
  }
});

// ═══════════════════════════════════════════════════════════
//  ページ読み込み完了通知
// ═══════════════════════════════════════════════════════════
window.addEventListener('load', function() {
  try {
    window.chrome.webview.postMessage(JSON.stringify({ type: 'ready' }));
  } catch(e) {}
});
</script>
</body>
</html>
";
}
