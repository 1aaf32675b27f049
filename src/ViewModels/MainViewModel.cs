/*
 * Holds one note tree document at a time as RootNodes, loaded through DataService for the active
 * document index, and exposes selection, status and title properties for binding. Node commands
 * edit the MemoNode tree in place, keeping each node's Parent in step with the collection that
 * holds it. Most of them then call MarkDirty, which adds an asterisk to the titles. Writes to disk
 * come from Save, the auto-save timer and the prompt shown when switching documents. Selection,
 * active document, font and auto-save choices go into the shared AppSettings.Current and are saved
 * at once.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MemoTree.Commands;
using MemoTree.Models;
using MemoTree.Services;

namespace MemoTree.ViewModels
{
    /// <summary>
    /// Both the tree and the settings are shared state, so changing the order of steps in its
    /// methods can change what gets persisted.
    /// </summary>
    public class MainViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        // ------------------------------------------------------------------ //
        //  State
        // ------------------------------------------------------------------ //
        private MemoNode? _selectedNode;
        /// <summary>
        /// Read from settings when the object is created, so the constructor loads the document
        /// that was active last time.
        /// </summary>
        private int _activeDocumentIndex = AppSettings.Current.ActiveDocumentIndex;
        private bool _isNodeListVisible = true;
        private string _statusMessage = "MemoTree 準備完了";
        private bool _isDirty;
        private readonly DispatcherTimer _autoSaveTimer;

        public MemoNode? SelectedNode
        {
            get => _selectedNode;
            // The old node loses IsSelected before the field changes and the new one gains it
            // afterwards. The dependent properties are raised and the settings are saved on every
            // assignment, even when the same node is assigned again.
            set
            {
                // 前の選択状態を解除
                if (_selectedNode != null)
                    _selectedNode.IsSelected = false;

                SetProperty(ref _selectedNode, value);

                // 新しい選択状態を設定
                if (_selectedNode != null)
                    _selectedNode.IsSelected = true;

                OnPropertyChanged(nameof(HasSelectedNode));
                OnPropertyChanged(nameof(SelectedNodeTitle));
                OnPropertyChanged(nameof(SelectedNodeInfo));
                OnPropertyChanged(nameof(IsSelectedNodeLocked));
                OnPropertyChanged(nameof(IsSelectedNodePdf));
                // A null value clears the stored id for the current document, which is why
                // SwitchDocument restores it around its own deselection.
                AppSettings.Current.SetLastSelectedNodeId(ActiveDocumentIndex, value?.Id);
                AppSettings.Current.Save();
            }
        }

        public bool HasSelectedNode => _selectedNode != null;
        public string SelectedNodeTitle => _selectedNode?.Title ?? string.Empty;
        /// <summary>
        /// Empty when nothing is selected; otherwise it shows the created and updated times as
        /// year/month/day hour:minute, with a lock marker appended for locked nodes.
        /// </summary>
        public string SelectedNodeInfo =>
            _selectedNode == null
                ? string.Empty
                : $"作成: {_selectedNode.CreatedAt:yyyy/MM/dd HH:mm}  更新: {_selectedNode.UpdatedAt:yyyy/MM/dd HH:mm}" +
                  (_selectedNode.IsLocked ? "  🔒 ロック中" : string.Empty);
        public bool IsSelectedNodeLocked => _selectedNode?.IsLocked ?? false;
        public bool IsSelectedNodePdf => _selectedNode?.NodeType == NodeType.Pdf;

        // ノートタブ
        public int ActiveDocumentIndex
        {
            get => _activeDocumentIndex;
            // The equality guard skips redundant notifications. WindowTitle is raised as well
            // because it embeds ActiveDocumentName.
            private set
            {
                if (_activeDocumentIndex == value) return;
                _activeDocumentIndex = value;
                OnPropertyChanged(nameof(ActiveDocumentIndex));
                OnPropertyChanged(nameof(ActiveDocumentName));
                OnPropertyChanged(nameof(IsDoc0Active));
                OnPropertyChanged(nameof(IsDoc1Active));
                OnPropertyChanged(nameof(IsDoc2Active));
                OnPropertyChanged(nameof(WindowTitle));
            }
        }
        public string ActiveDocumentName => AppSettings.Current.GetDocName(_activeDocumentIndex);
        public bool IsDoc0Active => _activeDocumentIndex == 0;
        public bool IsDoc1Active => _activeDocumentIndex == 1;
        public bool IsDoc2Active => _activeDocumentIndex == 2;
        public string DocName0 => AppSettings.Current.DocName0;
        public string DocName1 => AppSettings.Current.DocName1;
        public string DocName2 => AppSettings.Current.DocName2;

        public bool IsNodeListVisible
        {
            get => _isNodeListVisible;
            set => SetProperty(ref _isNodeListVisible, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool IsDirty
        {
            get => _isDirty;
            // Both title texts depend on this flag, so they are raised even when SetProperty finds
            // no change.
            set { SetProperty(ref _isDirty, value); OnPropertyChanged(nameof(WindowTitle)); OnPropertyChanged(nameof(AppTitleText)); }
        }

        public string WindowTitle =>
            IsDirty ? $"MemoTree [{ActiveDocumentName}] *" : $"MemoTree [{ActiveDocumentName}]";

        public string AppTitleText =>
            IsDirty ? "MemoTree *" : "MemoTree";

        // ----- Theme -----
        public string CurrentTheme => AppSettings.Current.Theme;
        /// <summary>
        /// Exact string comparisons, so a theme value other than these two leaves both flags false.
        /// </summary>
        public bool IsDarkTheme => AppSettings.Current.Theme == "Dark";
        public bool IsLightTheme => AppSettings.Current.Theme == "Light";

        // ----- Font -----
        public string CurrentFont
        {
            get => AppSettings.Current.FontFamily;
            // Persists immediately and notifies even if the font name is unchanged.
            set
            {
                AppSettings.Current.FontFamily = value;
                AppSettings.Current.Save();
                OnPropertyChanged(nameof(CurrentFont));
            }
        }

        // ----- AutoSave -----
        public bool AutoSave
        {
            get => AppSettings.Current.AutoSave;
            set
            {
                AppSettings.Current.AutoSave = value;
                AppSettings.Current.Save();
                OnPropertyChanged(nameof(AutoSave));
                UpdateAutoSaveTimer();
            }
        }

        /// <summary>
        /// The interval is read from settings on each call, so a changed interval takes effect only
        /// the next time this method runs.
        /// </summary>
        private void UpdateAutoSaveTimer()
        {
            if (AppSettings.Current.AutoSave)
            {
                _autoSaveTimer.Interval = TimeSpan.FromSeconds(AppSettings.Current.AutoSaveIntervalSeconds);
                _autoSaveTimer.Start();
            }
            else
            {
                _autoSaveTimer.Stop();
            }
        }

        // ------------------------------------------------------------------ //
        //  Collections
        // ------------------------------------------------------------------ //
        public ObservableCollection<MemoNode> RootNodes { get; } = new();

        // ------------------------------------------------------------------ //
        //  Commands
        // ------------------------------------------------------------------ //
        public ICommand AddChildNodeCommand { get; }
        public ICommand AddSiblingNodeCommand { get; }
        public ICommand DeleteNodeCommand { get; }
        public ICommand RenameNodeCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }
        public ICommand MoveOutCommand { get; }
        public ICommand MoveInCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CollapseAllCommand { get; }
        public ICommand ExpandAllCommand { get; }
        public ICommand ToggleThemeCommand { get; }
        public ICommand ToggleLockCommand { get; }
        public ICommand SwitchDoc0Command { get; }
        public ICommand SwitchDoc1Command { get; }
        public ICommand SwitchDoc2Command { get; }

        // ------------------------------------------------------------------ //
        //  Constructor
        // ------------------------------------------------------------------ //
        public MainViewModel()
        {
            // Loads the document chosen by the field initializer before any command exists.
            foreach (var node in DataService.Load(_activeDocumentIndex))
                RootNodes.Add(node);

            // A locked selection blocks adding, deleting and renaming. The move commands use their
            // own checks, which ignore the lock, and ToggleLock only needs a selection.
            AddChildNodeCommand   = new RelayCommand(AddChildNode,   () => HasSelectedNode && !IsSelectedNodeLocked);
            AddSiblingNodeCommand = new RelayCommand(AddSiblingNode, () => HasSelectedNode && !IsSelectedNodeLocked);
            DeleteNodeCommand     = new RelayCommand(DeleteNode,     () => HasSelectedNode && !IsSelectedNodeLocked);
            RenameNodeCommand     = new RelayCommand(RenameNode,     () => HasSelectedNode && !IsSelectedNodeLocked);
            MoveUpCommand         = new RelayCommand(MoveUp,         CanMoveUp);
            MoveDownCommand       = new RelayCommand(MoveDown,       CanMoveDown);
            MoveOutCommand        = new RelayCommand(MoveOut,        CanMoveOut);
            MoveInCommand         = new RelayCommand(MoveIn,         CanMoveIn);
            SaveCommand           = new RelayCommand(Save);
            CollapseAllCommand    = new RelayCommand(() => SetExpandedAll(false));
            ExpandAllCommand      = new RelayCommand(() => SetExpandedAll(true));
            ToggleThemeCommand    = new RelayCommand(ToggleTheme);
            ToggleLockCommand     = new RelayCommand(ToggleLock,     () => HasSelectedNode);
            SwitchDoc0Command = new RelayCommand(() => SwitchDocument(0));
            SwitchDoc1Command = new RelayCommand(() => SwitchDocument(1));
            SwitchDoc2Command = new RelayCommand(() => SwitchDocument(2));

            _autoSaveTimer = new DispatcherTimer();
            // A tick writes only when there are unsaved changes. If Save throws, IsDirty stays
            // set, so the next tick tries again and shows the error again. The timer stops while
            // Save runs, so no tick opens another error box while one is open.
            _autoSaveTimer.Tick += (_, _) => { if (_isDirty) { _autoSaveTimer.Stop(); Save(); UpdateAutoSaveTimer(); } };
            UpdateAutoSaveTimer();
        }

        // ------------------------------------------------------------------ //
        //  Document Switching
        // ------------------------------------------------------------------ //
        public void SwitchDocument(int newIndex)
        {
            // Choosing the tab that is already active does nothing and shows no prompt.
            if (newIndex == _activeDocumentIndex) return;

            // 未保存の変更があれば確認
            var r = MessageBoxResult.None;
            if (_isDirty)
            {
                r = MessageBox.Show(
                    $"「{ActiveDocumentName}」に未保存の変更があります。保存しますか？",
                    "ドキュメント切替",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);
                if (r == MessageBoxResult.Cancel) return;
                // With Yes the document is written by Save and again by the write below. With No
                // that write is skipped, so the file keeps its last saved contents.
                if (r == MessageBoxResult.Yes) Save();
            }

            // 現ドキュメントをディスクに書き出してから切替え（「いいえ」で破棄した変更は書き出さない）
            if (r != MessageBoxResult.No) DataService.Save(RootNodes, _activeDocumentIndex);

            // 新ドキュメントをロード
            RootNodes.Clear();
            // 選択解除で旧ドキュメントの最終選択ノードIDが消えないよう残す
            var lastSelectedId = AppSettings.Current.GetLastSelectedNodeId(_activeDocumentIndex);
            // The id is read before deselecting because the SelectedNode setter stores null for
            // the current index. This must happen before ActiveDocumentIndex changes, so that the
            // setter still targets the old document.
            SelectedNode = null;
            AppSettings.Current.SetLastSelectedNodeId(_activeDocumentIndex, lastSelectedId);
            foreach (var node in DataService.Load(newIndex))
                RootNodes.Add(node);

            // Set after the new tree is loaded; the status text below reads the new document's
            // name through it.
            ActiveDocumentIndex = newIndex;
            IsDirty = false;
            // Persisting the index is what lets the field initializer reopen this document on the
            // next launch.
            AppSettings.Current.ActiveDocumentIndex = newIndex;
            AppSettings.Current.Save();

            StatusMessage = $"「{ActiveDocumentName}」を開きました";
        }

        // ------------------------------------------------------------------ //
        //  Node operations
        // ------------------------------------------------------------------ //
        private void AddChildNode()
        {
            if (_selectedNode == null) return;

            // Parent is set so that sibling, move and delete logic can find the collection this
            // node lives in.
            var newNode = new MemoNode { Title = "新しいメモ", Parent = _selectedNode };
            _selectedNode.Children.Add(newNode);
            // Expanding the parent keeps the new child visible before it is selected and put into
            // edit mode.
            _selectedNode.IsExpanded = true;
            SelectedNode = newNode;
            newNode.IsEditing = true;
            MarkDirty();
        }

        private void AddSiblingNode()
        {
            if (_selectedNode == null) return;

            var parent = _selectedNode.Parent;
            // Nodes without a parent live directly in RootNodes.
            var collection = parent != null ? parent.Children : RootNodes;
            int index = collection.IndexOf(_selectedNode);

            var newNode = new MemoNode { Title = "新しいメモ", Parent = parent };
            // Inserts right after the selection; if the selected node is at index 2, the new node
            // goes to index 3.
            collection.Insert(index + 1, newNode);
            SelectedNode = newNode;
            newNode.IsEditing = true;
            MarkDirty();
        }

        private void DeleteNode()
        {
            if (_selectedNode == null) return;

            var node = _selectedNode;
            // The count covers direct children only, although the whole subtree goes with the
            // node.
            string msg = node.Children.Count > 0
                ? $"「{node.Title}」と子ノード {node.Children.Count} 件をすべて削除しますか？\nこの操作は元に戻せません。"
                : $"「{node.Title}」を削除しますか？\nこの操作は元に戻せません。";

            if (MessageBox.Show(msg, "削除の確認", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes)
                return;

            var parentCollection = node.Parent != null ? node.Parent.Children : RootNodes;
            int idx = parentCollection.IndexOf(node);
            parentCollection.Remove(node);

            // Picks the node that slid into the removed slot, or else the new last one. With
            // [A,B,C], deleting C (index 2) gives Min(2,1)=1, so B is selected. An emptied
            // collection falls back to the parent, which is null for a root node.
            SelectedNode = parentCollection.Count > 0
                ? parentCollection[Math.Min(idx, parentCollection.Count - 1)]
                : node.Parent;
            MarkDirty();
        }

        private void RenameNode()
        {
            // Only starts editing; it does not mark the document dirty.
            if (_selectedNode == null) return;
            _selectedNode.IsEditing = true;
        }

        private void ToggleLock()
        {
            if (_selectedNode == null) return;
            // Counts as an unsaved change. Because the add, delete and rename commands check
            // IsSelectedNodeLocked, their availability changes with this flag.
            _selectedNode.IsLocked = !_selectedNode.IsLocked;
            OnPropertyChanged(nameof(IsSelectedNodeLocked));
            OnPropertyChanged(nameof(SelectedNodeInfo));
            MarkDirty();
        }

        // ----- Move operations -----
        private ObservableCollection<MemoNode> CurrentCollection() =>
            _selectedNode?.Parent?.Children ?? RootNodes;

        private bool CanMoveUp()
        {
            if (_selectedNode == null) return false;
            // The first item cannot move up; an IndexOf result of -1 also gives false.
            return CurrentCollection().IndexOf(_selectedNode) > 0;
        }

        private bool CanMoveDown()
        {
            if (_selectedNode == null) return false;
            var col = CurrentCollection();
            int idx = col.IndexOf(_selectedNode);
            // The idx >= 0 check covers a node that is not found in the collection.
            return idx >= 0 && idx < col.Count - 1;
        }

        private void MoveUp()
        {
            if (_selectedNode == null) return;
            var col = CurrentCollection();
            int idx = col.IndexOf(_selectedNode);
            if (idx <= 0) return;
            // Move reorders the existing item in place; the node itself and its children stay the
            // same.
            col.Move(idx, idx - 1);
            MarkDirty();
        }

        private void MoveDown()
        {
            if (_selectedNode == null) return;
            var col = CurrentCollection();
            int idx = col.IndexOf(_selectedNode);
            if (idx < 0 || idx >= col.Count - 1) return;
            col.Move(idx, idx + 1);
            MarkDirty();
        }

        /// <summary>
        /// Only nested nodes can be moved one level out.
        /// </summary>
        private bool CanMoveOut() => _selectedNode?.Parent != null;

        private void MoveOut()
        {
            if (_selectedNode == null || _selectedNode.Parent == null) return;
            var node   = _selectedNode;
            var parent = node.Parent!;
            var grandParent = parent.Parent;
            var grandParentCol = grandParent != null ? grandParent.Children : RootNodes;

            // The node is removed before the parent's position is looked up. It is then placed
            // just after its old parent: root [P,Q] with N under P becomes [P,N,Q].
            parent.Children.Remove(node);
            int parentIdx = grandParentCol.IndexOf(parent);
            node.Parent = grandParent;
            grandParentCol.Insert(parentIdx + 1, node);
            // Reassigning the same node reruns the setter, which refreshes the dependent
            // properties and saves the selection again.
            SelectedNode = node;
            MarkDirty();
        }

        /// <summary>
        /// Same test as CanMoveUp: moving in needs a previous sibling to become the new parent.
        /// </summary>
        private bool CanMoveIn()
        {
            if (_selectedNode == null) return false;
            return CurrentCollection().IndexOf(_selectedNode) > 0;
        }

        private void MoveIn()
        {
            if (_selectedNode == null) return;
            var col  = CurrentCollection();
            int idx  = col.IndexOf(_selectedNode);
            if (idx <= 0) return;

            var node        = _selectedNode;
            // The previous sibling becomes the parent and the node is appended as its last child.
            // With [A,B,C], moving C in leaves [A,B], with C last under B.
            var prevSibling = col[idx - 1];

            col.Remove(node);
            node.Parent = prevSibling;
            prevSibling.Children.Add(node);
            // Expanded so that the moved node stays visible in the tree.
            prevSibling.IsExpanded = true;
            SelectedNode = node;
            MarkDirty();
        }

        private void SetExpandedAll(bool expanded)
        {
            foreach (var node in RootNodes)
                SetExpanded(node, expanded);
        }

        /// <summary>
        /// Recurses through every descendant, so the call depth equals the depth of the tree.
        /// </summary>
        private static void SetExpanded(MemoNode node, bool expanded)
        {
            node.IsExpanded = expanded;
            foreach (var child in node.Children)
                SetExpanded(child, expanded);
        }

        private void ToggleTheme()
        {
            // Any theme other than "Dark" switches to "Dark". The three raised properties are read
            // from AppSettings.Current.Theme.
            string next = AppSettings.Current.Theme == "Dark"
                ? "Light"
                : "Dark";
            ThemeService.Apply(next);
            OnPropertyChanged(nameof(IsDarkTheme));
            OnPropertyChanged(nameof(IsLightTheme));
            OnPropertyChanged(nameof(CurrentTheme));
        }

        /// <summary>
        /// Failures are shown in a message box rather than thrown. IsDirty and the status text
        /// change only on success, so a failed save leaves the document dirty.
        /// </summary>
        public void Save()
        {
            try
            {
                DataService.Save(RootNodes, _activeDocumentIndex);
                IsDirty = false;
                StatusMessage = $"[{ActiveDocumentName}] 保存しました  {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存に失敗しました: {ex.Message}", "エラー",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void MarkDirty() => IsDirty = true;

        // Find node by id
        public MemoNode? FindNodeById(string id)
        {
            foreach (var node in RootNodes)
            {
                var found = FindNodeById(node, id);
                if (found != null) return found;
            }
            return null;
        }

        private static MemoNode? FindNodeById(MemoNode node, string id)
        {
            if (node.Id == id) return node;
            foreach (var child in node.Children)
            {
                var found = FindNodeById(child, id);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// The document names are read from settings on every get, so after a name changes
        /// elsewhere this must be called before bindings show it.
        /// </summary>
        public void RefreshDocNames()
        {
            OnPropertyChanged(nameof(DocName0));
            OnPropertyChanged(nameof(DocName1));
            OnPropertyChanged(nameof(DocName2));
            OnPropertyChanged(nameof(ActiveDocumentName));
            OnPropertyChanged(nameof(WindowTitle));
        }

        // ------------------------------------------------------------------ //
        //  INotifyPropertyChanged
        // ------------------------------------------------------------------ //
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the default comparer finds the values equal.
        /// CallerMemberName fills in the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            return true;
        }

        /// <summary>
        /// Raises without any equality check; it is used for computed properties that have no
        /// backing field to compare.
        /// </summary>
        protected void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
