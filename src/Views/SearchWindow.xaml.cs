/*
 * Runs a keyword search over the main window's notes through SearchService and lists the matching
 * lines, and choosing a row asks the main window to show that hit. The active document index, root
 * nodes and selected node are read from the main window each time a search starts, so every search
 * uses the main window's state at that moment. The _suppressSelection flag is set only while the
 * result list is replaced, so that only a user's pick navigates.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MemoTree.Services;

namespace MemoTree.Views
{
    public partial class SearchWindow : Window
    {
        /// <summary>
        /// Source of the search data and target of navigation requests; it is also the Owner set
        /// below.
        /// </summary>
        private readonly MainWindow _main;

        // 検索結果の差し替え中に意図せず画面遷移を引き起こさないよう、
        // その間は SelectionChanged を無効にするフラグ。
        private bool _suppressSelection;

        public SearchWindow(MainWindow main)
        {
            InitializeComponent();
            _main = main;
            // 親子関係を作ることで、メイン画面の上に自動的に乗る・最小化も連動する。
            Owner = main;
        }

        #region 検索実行

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marks Enter as handled so the key is not routed any further after the search
                // runs here.
                e.Handled = true;
                RunSearch();
            }
        }

        private void RunButton_Click(object sender, RoutedEventArgs e) => RunSearch();

        private SearchScope CurrentScope()
        {
            // Node wins over AllDocuments if both report checked; when neither is checked, the
            // current document is the scope.
            if (ScopeNode.IsChecked == true) return SearchScope.Node;
            if (ScopeAll.IsChecked == true) return SearchScope.AllDocuments;
            return SearchScope.Document;
        }

        private void RunSearch()
        {
            // A null Text or input such as "   " becomes an empty string and is rejected just
            // below.
            string keyword = SearchBox.Text?.Trim() ?? string.Empty;
            if (keyword.Length == 0)
            {
                StatusText.Text = "検索文字列を入力してください。";
                return;
            }

            SearchScope scope = CurrentScope();

            // 「指定ノード以下」は、検索を始める時点で選択中のノードを起点にする。
            if (scope == SearchScope.Node && _main.SelectedNodePublic == null)
            {
                StatusText.Text = "「指定ノード以下」を使うには、先にノードを選択してください。";
                return;
            }

            // The selected node is passed for every scope, but the check above rejects the Node
            // scope only when it is null. Another document that cannot be read from disk makes
            // the search fail rather than pass over it.
            List<SearchResult> results;
            try
            {
                results = SearchService.Search(
                    keyword,
                    scope,
                    _main.ActiveDocIndexPublic,
                    _main.RootNodesPublic,
                    _main.SelectedNodePublic);
            }
            catch (Exception ex)
            {
                StatusText.Text = $"検索に失敗しました: {ex.Message}";
                return;
            }

            _suppressSelection = true;
            try
            {
                // Replacing ItemsSource can change the selection and raise SelectionChanged, which
                // the flag turns into a no-op.
                ResultList.ItemsSource = results;
                // With nothing selected, the user's first click on any row, including the top one,
                // raises SelectionChanged and navigates.
                ResultList.SelectedIndex = -1;
            }
            finally
            {
                // Cleared in finally so that an exception during the swap cannot leave result
                // clicks permanently ignored.
                _suppressSelection = false;
            }

            StatusText.Text = results.Count == 0
                ? $"「{keyword}」に一致する行は見つかりませんでした。"
                : $"{results.Count} 件ヒットしました。行を選ぶと該当箇所を表示します。";
        }

        private void ResultList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection also arrives here with SelectedItem null and is ignored by
            // the pattern check below.
            if (_suppressSelection) return;
            if (ResultList.SelectedItem is not SearchResult result) return;
            _main.NavigateToSearchResult(result);
        }

        #endregion
    }
}
