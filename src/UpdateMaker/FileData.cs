/*
 * Records one file's path, name, length and two content fingerprints, a byte sum and a CRC, both
 * computed by Utility.FileUtil.CalcCheckData. Equality depends on content only: two instances are
 * equal when size, sum and CRC all match, whatever their paths or names.
 */
using System.IO;

namespace UpdateMaker
{
    // ファイル情報
    internal class FileData
    {
        private string filePath;
        private string name;
        private long size;
        private ulong checkSum;
        private uint crc;

        public string FilePath
        {
            get { return filePath; }
            private set { filePath = value; }
        }
        public string Name
        {
            get { return name; }
            private set { name = value; }
        }
        public long Size
        {
            get { return size; }
            private set { size = value; }
        }
        public ulong CheckSum
        {
            get { return checkSum; }
        }
        public uint CRC
        {
            get { return crc; }
        }

        /// <summary>
        /// Size is -1 when the file cannot be opened and 0 when it is empty. In both cases checkSum
        /// and crc keep their default 0, so a missing file and an empty file differ only in Size.
        /// </summary>
        public FileData(string filePath)
        {
            FilePath = filePath;

            // ファイル名を取得します
            Name = Path.GetFileName(filePath);

            // ファイルのサイズを取得します
            Size = Utility.FileUtil.GetFileSize(filePath);

            // ファイルのサイズが0より大きいとき
            if (0 < Size)
            {
                // ファイルのチェック情報を取得します
                Utility.FileUtil.CalcCheckData(filePath, out checkSum, out crc);
            }
        }

        public override bool Equals(object obj)
        {
            FileData fileData = obj as FileData;

            // ファイルデータじゃないとき
            if (fileData == null)
            {
                // 違うものとします
                return false;
            }

            // サイズが一致しないとき
            if (fileData.Size != Size)
            {
                // 違うものとします
                return false;
            }

            // チェックサムが一致しないとき
            if (fileData.CheckSum != CheckSum)
            {
                // 違うものとします
                return false;
            }

            // CRCが一致しないとき
            if (fileData.CRC != CRC)
            {
                // 違うものとします
                return false;
            }

            // 一致します
            return true;
        }

        /// <summary>
        /// XORs the same three values that Equals compares, so equal instances always share a hash
        /// code.
        /// </summary>
        public override int GetHashCode()
        {
            return Size.GetHashCode() ^ CheckSum.GetHashCode() ^ CRC.GetHashCode();
        }
    }
}
