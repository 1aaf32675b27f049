/*
 * Shows the current AppSettings values in the controls and writes the edited ones back when Apply
 * is pressed. Colours come from the main window's theme resources, both at construction and after
 * each theme toggle. Font, size and auto-save are handed to main window methods, while document
 * names are written to AppSettings directly and saved only when one of them actually changed. The
 * theme toggle and the print, data folder, backup and PDF buttons act on the main window right
 * away and leave this window open, so Cancel cannot undo them.
 */
using System.Windows;
using System.Windows.Controls;
using MemoTree.Services;
using MemoTree.ViewModels;

namespace MemoTree.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Supplies the theme brushes and receives every applied setting and forwarded button
        /// action.
        /// </summary>
        private readonly MainWindow _main;

        public SettingsWindow(MainWindow main)
        {
            InitializeComponent();
            _main = main;

            // メインウィンドウと同じテーマに合わせて背景色を切り替える
            Background = (System.Windows.Media.Brush)main.FindResource("BgPanelBrush");
            // FindResource throws if a key cannot be resolved from the main window, so the
            // constructor fails in that case.
            Foreground = (System.Windows.Media.Brush)main.FindResource("TextPrimaryBrush");

            LoadCurrentValues();
        }

        // 現在の設定値を画面に表示する
        private void LoadCurrentValues()
        {
            // フォント: コンボボックスで現在のフォントを選択
            string currentFont = AppSettings.Current.FontFamily;
            // Each item is cast to ComboBoxItem, and the font is matched by its displayed Content
            // text.
            foreach (ComboBoxItem item in FontCombo.Items)
            {
                if (item.Content?.ToString() == currentFont)
                {
                    FontCombo.SelectedItem = item;
                    break;
                }
            }
            // If the saved font is not in the list, the first entry is shown, and pressing Apply
            // without changes then applies that entry in its place.
            if (FontCombo.SelectedItem == null && FontCombo.Items.Count > 0)
            {
                FontCombo.SelectedIndex = 0;
            }

            // サイズ: コンボボックスから一致するアイテムを探して選択
            int currentSize = AppSettings.Current.FontSize;
            foreach (ComboBoxItem sizeItem in FontSizeCombo.Items)
            {
                // The size is matched by Tag, not by label: a stored 14 selects the item whose Tag
                // is "14".
                if (sizeItem.Tag?.ToString() == currentSize.ToString())
                {
                    FontSizeCombo.SelectedItem = sizeItem;
                    break;
                }
            }
            // Same fallback as for the font: an unlisted size shows the first entry, which Apply
            // would then save.
            if (FontSizeCombo.SelectedItem == null && FontSizeCombo.Items.Count > 0)
            {
                FontSizeCombo.SelectedIndex = 0;
            }

            // テーマ: ボタンのラベルを現在のテーマに合わせて更新
            UpdateThemeButtonLabel();

            // 自動保存
            AutoSaveCheck.IsChecked = AppSettings.Current.AutoSave;

            // 文書名
            DocName0.Text = AppSettings.Current.GetDocName(0);
            // Slots are zero-based indexes 0 to 2, matching the docNames loop in
            // ApplyButton_Click.
            DocName1.Text = AppSettings.Current.GetDocName(1);
            DocName2.Text = AppSettings.Current.GetDocName(2);

            // ラベルも設定値に合わせて更新する。
            DocLabel0.Text = "文書1（" + AppSettings.Current.GetDocName(0) + "）";
            // Labels number the slots from one, so slot 0 reads as 文書1 followed by its current
            // name.
            DocLabel1.Text = "文書2（" + AppSettings.Current.GetDocName(1) + "）";
            DocLabel2.Text = "文書3（" + AppSettings.Current.GetDocName(2) + "）";

            // Run after the values are filled in, and run again after each theme toggle.
            ApplyThemeColors();
        }

        // テーマに合わせてコントロールの色を動的に変える
        private void ApplyThemeColors()
        {
            // The brushes are looked up on every call, so a call made after the theme command
            // picks up whatever the resources hold by then.
            var bgBrush     = (System.Windows.Media.Brush)_main.FindResource("BgSurfaceBrush");
            var borderBrush = (System.Windows.Media.Brush)_main.FindResource("BorderSubtleBrush");
            var textBrush   = (System.Windows.Media.Brush)_main.FindResource("TextPrimaryBrush");

            foreach (var tb in new[] { DocName0, DocName1, DocName2 })
            {
                tb.Background  = bgBrush;
                tb.BorderBrush = borderBrush;
                tb.Foreground  = textBrush;
            }
            FontCombo.Background  = bgBrush;
            FontCombo.BorderBrush = borderBrush;
            FontCombo.Foreground  = textBrush;

            FontSizeCombo.Background  = bgBrush;
            FontSizeCombo.BorderBrush = borderBrush;
            FontSizeCombo.Foreground  = textBrush;
        }

        // 現在のテーマに合わせてボタンのラベルを変える
        private void UpdateThemeButtonLabel()
        {
            // Only the exact string "Dark" counts as dark; any other value, including null, gets
            // the dark-mode label.
            ToggleThemeButton.Content = AppSettings.Current.Theme == "Dark"
                ? "☀️  ライトモードに切替"
                : "🌙  ダークモードに切替";
        }

        // テーマ切替ボタンを押したとき
        private void ToggleThemeButton_Click(object sender, RoutedEventArgs e)
        {
            // ViewModelのテーマ切替コマンドを実行
            if (_main.DataContext is MainViewModel vm)
            {
                // If the DataContext is not a MainViewModel, nothing toggles, but the label and
                // colours below are still refreshed.
                vm.ToggleThemeCommand.Execute(null);
            }

            UpdateThemeButtonLabel();
            ApplyThemeColors();

            // ウィンドウ自体の背景色も更新する
            Background = (System.Windows.Media.Brush)_main.FindResource("BgPanelBrush");
            Foreground = (System.Windows.Media.Brush)_main.FindResource("TextPrimaryBrush");
        }

        // 印刷ボタン: 設定画面を閉じずにメインの印刷処理を呼ぶ
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            _main.PrintButton_ClickPublic();
        }

        // データフォルダ変更ボタン: メインの処理へ
        private void ChangeDataFolderButton_Click(object sender, RoutedEventArgs e)
        {
            _main.ChangeDataFolderButton_ClickPublic();
        }

        // バックアップ復元ボタン: メインの処理へ
        private void RestoreBackupButton_Click(object sender, RoutedEventArgs e)
        {
            _main.RestoreBackupButton_ClickPublic();
        }

        // PDFリンク修復ボタン: メインの処理へ
        private void RepairPdfButton_Click(object sender, RoutedEventArgs e)
        {
            _main.RepairPdfLinks();
        }

        // 適用ボタン: 設定を保存してウィンドウを閉じる
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // フォント設定をメインウィンドウに反映
            if (FontCombo.SelectedItem is ComboBoxItem fontItem)
            {
                // Falls back to this font name when the item has no Content.
                string font = fontItem.Content?.ToString() ?? "Meiryo UI";
                _main.ApplyFontFromSettings(font);
            }

            // フォントサイズ設定をメインウィンドウに反映
            if (FontSizeCombo.SelectedItem is ComboBoxItem sizeItem)
            {
                // A Tag that does not parse as an integer leaves the size unchanged.
                if (int.TryParse(sizeItem.Tag?.ToString(), out int size))
                {
                    _main.ApplyFontSizeFromSettings(size);
                }
            }

            // 自動保存
            _main.ApplyAutoSaveFromSettings(AutoSaveCheck.IsChecked == true);

            // 文書名
            bool docNamesChanged = false;
            // Names are trimmed first, so " 議事録 " is compared and stored as "議事録".
            string[] docNames = { DocName0.Text.Trim(), DocName1.Text.Trim(), DocName2.Text.Trim() };
            for (int i = 0; i < docNames.Length; i++)
            {
                // A blank name keeps the stored one, and a name equal to the stored one does not
                // count as a change.
                if (!string.IsNullOrEmpty(docNames[i]) && docNames[i] != AppSettings.Current.GetDocName(i))
                {
                    AppSettings.Current.SetDocName(i, docNames[i]);
                    docNamesChanged = true;
                }
            }
            if (docNamesChanged)
            {
                // AppSettings is saved here only when a document name changed, and the main window
                // then refreshes the names it shows.
                AppSettings.Current.Save();
                _main.RefreshDocNamesFromSettings();
            }

            Close();
        }

        /// <summary>
        /// Discards edits still in the controls, but any theme toggle or forwarded action has
        /// already taken effect.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
