/*
 * Byte-sized enums for the choices held in update data: whether to check for a running program,
 * how an update operation builds the new file, how the target folder is found, and which registry
 * root is used.
 */
namespace UpdateMaker
{
    // 実行確認形式タイプ
    public enum RunCheckType : byte
    {
        None = 0,               // 確認なし
        Mutex = 1,              // ミューテックス
    }

    // 更新データ編集タイプ
    public enum UpdateDataType : byte
    {
        New = 0,                // 追記
        Copy = 1,               // 複写
    }

    // フォルダ検索方式
    public enum FolderSearchType : byte
    {
        Registry = 0,           // レジストリ
        MyDocument = 1,         // マイドキュメントからの相対フォルダ
        FixedFolderPath = 2,    // 固定フォルダパス
    }

    // ルートレジストリタイプ
    public enum RootRegistryType : byte
    {
        ClassesRoot = 0,
        CurrentConfig = 1,
        /// <summary>
        /// The tests write 2 as the root byte of a registry folder search and put their key under
        /// HKEY_CURRENT_USER.
        /// </summary>
        CurrentUser = 2,
        DynData = 3,
        LocalMachine = 4,
        PerformanceData = 5,
        Users = 6,
    }
}
