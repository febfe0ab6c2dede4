/*
 * Holds an update file path and its destination so the update file can be copied over the
 * destination and then removed. Copy turns any failure into false instead of throwing. Delete lets
 * exceptions from File.Delete reach the caller.
 */
using System;
using System.IO;

namespace UpdateNET
{
    // 更新ファイルを元のファイルへコピーする情報
    internal class CopyFileData
    {
        // 更新ファイルパス
        private string updateFilePath;

        // コピー先ファイルパス
        private string filePath;

        public CopyFileData(string updateFilePath, string filePath)
        {
            this.updateFilePath = updateFilePath;
            this.filePath = filePath;
        }

        // 更新ファイルをコピー先へ上書きコピーする
        public bool Copy()
        {
            try
            {
                // 上書きコピーします
                File.Copy(updateFilePath, filePath, true);
            }
            catch (Exception)
            {
                // コピーに失敗しました
                return false;
            }
            return true;
        }

        // 更新ファイルを削除する
        public void Delete()
        {
            // Removes only the update file; the destination written by Copy stays.
            Delete(updateFilePath);
        }

        // ファイルを削除する
        public static void Delete(string filePath)
        {
            // ファイルを削除します
            File.Delete(filePath);
        }
    }
}
