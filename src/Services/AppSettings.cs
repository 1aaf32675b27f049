/*
 * Keeps per-user settings as one lazily loaded object stored as indented JSON in a MemoTree folder
 * under the roaming application data folder. Current reads the file on first access. Load falls
 * back to a default instance if the file is missing, unreadable or deserializes to null. Save
 * writes the whole object back and ignores any failure. The three document slots are reached by
 * index through paired get and set methods over numbered properties.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemoTree.Services
{
    public class AppSettings
    {
        private static AppSettings? _instance;
        /// <summary>
        /// The first read loads and caches the instance, and later reads return that same object,
        /// so changes persist only after Save.
        /// </summary>
        public static AppSettings Current => _instance ??= Load();

        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MemoTree", "settings.json");
        // NaN, the unset window position, is written and read as the string "NaN".
        private static readonly JsonSerializerOptions JsonOptions = new()
            { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

        /// <summary>
        /// Any exception, such as malformed JSON, is discarded and defaults are returned, so a
        /// corrupt file quietly resets settings until the next Save overwrites it.
        /// </summary>
        private static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new();
            }
            catch { }
            return new();
        }
        public void Save()
        {
            try
            {
                // On first run the MemoTree folder may not exist, and creating it first keeps
                // WriteAllText from failing.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
            }
            catch { }
        }

        public bool AutoSave { get; set; }

        // 各文書の表示名（デフォルト名）
        public string DocName0 { get; set; } = "文書1"; // 表示名1
        public string DocName1 { get; set; } = "文書2"; // 表示名2
        public string DocName2 { get; set; } = "文書3"; // 表示名3

        // 各文書の最後に選択していたノードID
        public string? LastSelectedNodeId0 { get; set; } // DocIndex0用
        public string? LastSelectedNodeId1 { get; set; } // DocIndex1用
        public string? LastSelectedNodeId2 { get; set; } // DocIndex2用

        /// <summary>
        /// Indexes outside 0 to 2, including negatives, give null, the same as an unset slot.
        /// </summary>
        public string? GetLastSelectedNodeId(int docIndex) => docIndex switch // インデックス指定で取得
        {
            0 => LastSelectedNodeId0,
            1 => LastSelectedNodeId1,
            2 => LastSelectedNodeId2,
            _ => null
        };

        public void SetLastSelectedNodeId(int docIndex, string? value) // インデックス指定で保存
        {
            switch (docIndex)
            {
                case 0: LastSelectedNodeId0 = value; break;
                case 1: LastSelectedNodeId1 = value; break;
                case 2: LastSelectedNodeId2 = value; break;
            }
        }

        public int ActiveDocumentIndex { get; set; } // 前回のアクティブ文書インデックス

        /// <summary>
        /// Past slot 2 a name is built from the index, so 3 gives "Doc4" and -1 gives "Doc0".
        /// </summary>
        public string GetDocName(int docIndex) => docIndex switch
        {
            0 => DocName0,
            1 => DocName1,
            2 => DocName2,
            _ => $"Doc{docIndex + 1}" // 文書4以降
        };

        /// <summary>
        /// As in SetLastSelectedNodeId, indexes past 2 are dropped, so GetDocName keeps returning
        /// the built name.
        /// </summary>
        public void SetDocName(int docIndex, string value)
        {
            switch (docIndex)
            {
                case 0: DocName0 = value; break;
                case 1: DocName1 = value; break;
                case 2: DocName2 = value; break;
            }
        }

        public string Theme { get; set; } = "Light";
        public string FontFamily { get; set; } = "Meiryo UI";
        public int FontSize { get; set; } = 14;
        public int AutoSaveIntervalSeconds { get; set; } = 60;

        // ウィンドウ状態の保存用
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        /// <summary>
        /// Properties the JSON omits keep these initializer values, so an older file still opens at
        /// 1100 by 720.
        /// </summary>
        public double WindowWidth { get; set; } = 1100;
        public double WindowHeight { get; set; } = 720;
        public bool WindowMaximized { get; set; } = false; // 最大化状態

        // 最前面表示の状態
        public bool AlwaysOnTop { get; set; } = false;

        // デフォルトのデータ保存フォルダ
        public string DataFolder { get; set; } = string.Empty;
    }
}
