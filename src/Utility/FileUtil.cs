/*
 * Static file helpers: a length lookup that reports -1 when the file cannot be opened, and
 * conversion between absolute and relative folder paths by splitting on the separator and
 * comparing segments. A third helper computes a byte sum plus a CRC over a file's bytes. Reads go
 * through one static 32 MiB buffer that Buffers exposes and Form1.CopyBinary reuses, so these
 * reads and that copy must not run at the same time.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Utility
{
    public static class FileUtil
    {
        ///////////////////////////////////////////////////////////////////
        // static field

        // バッファサイズ
        private static int bufferSize = 32 * 1024 * 1024;
        
        // バッファ
        private static byte[] buffers = new byte[bufferSize];

        ///////////////////////////////////////////////////////////////////
        // static property
        public static byte[] Buffers
        {
            get { return buffers; }
            // CalcCheckData limits each read by bufferSize, not by the array's length, so an array
            // assigned here needs at least 32 MiB. Form1.CopyBinary sizes its reads from the array
            // itself.
            set { FileUtil.buffers = value; }
        }

        ///////////////////////////////////////////////////////////////////
        // static method

        // ファイルのサイズを取得します
        public static long GetFileSize(string filePath)
        {
            // Any exception, whether the file is missing, locked or denied, gives -1, while an
            // empty file gives 0. FileData relies on this to skip fingerprinting in both cases.
            try
            {
                // ファイルを開きます
                using (FileStream fs = File.OpenRead(filePath))
                {
                    // ファイルの長さを返します
                    return fs.Length;
                }
            }
            catch (Exception)
            {
                // 何かの例外が発生した場合は-1(ファイル無し)を返します
                return -1;
            }
        }

        // 直接形式への変換
        public static string RelativityToDirect(string relativityFolderPath, string baseFolderPath)
        {
            // 基準フォルダが無い時
            if (String.Empty == baseFolderPath)
            {
                // 変換しません
                return relativityFolderPath;
            }

            // 2文字以上のとき
            if (2 <= relativityFolderPath.Length)
            {
                // UNCのとき
                if (relativityFolderPath[0] == '\\')
                {
                    // 変換しません
                    return relativityFolderPath;
                }

                // 3文字以上でドライブ形式のとき
                if (3 <= relativityFolderPath.Length
                    && relativityFolderPath[1] == ':' && relativityFolderPath[2] == '\\')
                {
                    // 変換しません
                    return relativityFolderPath;
                }
            }

            // 基準フォルダの全データ(フォルダランク配列)
            string[] srcFolderRankDatas = baseFolderPath.Split(Path.DirectorySeparatorChar);

            // 相対フォルダの全データ(フォルダランク配列)
            string[] fileRankDatas = relativityFolderPath.Split(Path.DirectorySeparatorChar);

            // ベースフォルダの有効ランク数
            int useSrcRank = srcFolderRankDatas.Length;

            // 相対フォルダの無用ランク数
            int invalidDstRank = 0;

            // 相対フォルダの無用ランクポイント数を取得します
            foreach (string fileRankData in fileRankDatas)
            {
                // Leading . and .. segments of the relative path are consumed here. Each .. drops
                // one trailing base segment, and both kinds are skipped when the rest is appended.
                // With base C:\App\Data and relative path ..\Logs\x, one .. leaves C: and App,
                // giving C:\App\Logs\x. A path starting with a backslash or a drive such as D:\
                // was already returned unchanged above.
                if (".." == fileRankData)
                {
                    useSrcRank--;
                }
                else if ("." != fileRankData)
                {
                    break;
                }
                invalidDstRank++;
            }

            // 新しいファイルパス
            string folderPath = String.Empty;

            {
                // ベースフォルダの有効ランク数からベースフォルダのデータを取る 
                for (int i = 0; i < useSrcRank; i ++)
                {
                    folderPath += srcFolderRankDatas[i] + Path.DirectorySeparatorChar;
                }
                // 相対フォルダの無用ランク数を飛ばします
                for (int i = invalidDstRank;  i < fileRankDatas.Length - 1; i++)
                {
                    folderPath += fileRankDatas[i] + Path.DirectorySeparatorChar;
                }
                // 最後のランクが飛ばしたランクでないとき
                if (invalidDstRank < fileRankDatas.Length)
                {
                    // Only the last segment gets no trailing separator. A relative path of just .
                    // consumes its only segment, so the result is the base followed by a
                    // separator.
                    folderPath += fileRankDatas[fileRankDatas.Length - 1];
                }
                return folderPath;
            }
        }

        // 相対パス形式への変換
        public static string DirectToRelativity(string directFolderPath, string baseFolderPath)
        {
            // 変換できない時
            if (String.Empty == baseFolderPath || directFolderPath == String.Empty)
            {
                // 変換しません
                return directFolderPath;
            }

            // 基準フォルダの全データ(フォルダランク配列)
            string[] dstFolderRankDatas = baseFolderPath.Split(Path.DirectorySeparatorChar);
            
            // ディレクトリフォルダの全データ(フォルダランク配列)
            string[] srcFolderRankDatas = directFolderPath.Split(Path.DirectorySeparatorChar);

            // 一致したフォルダ数
            int match = 0;

            // 一致したフォルダ数を調べます
            for (int i = 0; ; i++)
            {
                // 基準フォルダがフォルダランクを超えた時
                if (dstFolderRankDatas.Length <= i)
                {
                    break;
                }
                // ディレクトリがフォルダランクを超えた時
                if (srcFolderRankDatas.Length <= i)
                {
                    break;
                }

                // ランクのフォルダ名称が一致しないとき
                if (dstFolderRankDatas[i] != srcFolderRankDatas[i])
                {
                    break;
                }
                // Counts equal leading segments using case-sensitive ordinal comparison, so C:\App
                // and c:\app share no segment and the path is returned unchanged.
                match++;
            }

            // 一致したフォルダがない時
            if (0 == match)
            {
                // 元のファイルパスを返します
                return directFolderPath;
            }

            string folderPath = String.Empty;

            // 基準フォルダに一致しないランクが残るとき
            if (match < dstFolderRankDatas.Length)
            {
                // 相対フォルダランクに[..]を追加します
                for (int i = match; i < dstFolderRankDatas.Length; i++)
                {
                    // Adds one .. per base segment past the common prefix. Base C:\App\Data and
                    // path C:\App\Logs\x share two segments, so one .. is added and the result is
                    // ..\Logs\x, the reverse of RelativityToDirect's example.
                    folderPath += ".." + Path.DirectorySeparatorChar;
                }

                // 一致したデータ以降を繋げます
                for (int i = match; i < srcFolderRankDatas.Length - 1; i++)
                {
                    folderPath += srcFolderRankDatas[i] + Path.DirectorySeparatorChar;
                }
                // 一致しないデータが残るとき
                if (match < srcFolderRankDatas.Length)
                {
                    folderPath += srcFolderRankDatas[srcFolderRankDatas.Length - 1];
                }
            }
            // 基準フォルダが全て一致したとき
            else
            {
                // 一致したデータ以降を繋げます
                for (int i = match; i < srcFolderRankDatas.Length - 1; i++)
                {
                    folderPath += srcFolderRankDatas[i] + Path.DirectorySeparatorChar;
                }
                // 一致しないデータが残るとき
                if (match < srcFolderRankDatas.Length)
                {
                    folderPath += srcFolderRankDatas[srcFolderRankDatas.Length - 1];
                }
                else
                {
                    // 基準フォルダそのものです
                    folderPath = ".";
                }
            }

            // A path equal to the base gives a single dot. A path that is a strict prefix of the
            // base gives only .. segments: C:\App against C:\App\Data gives .. followed by a
            // trailing separator.
            return folderPath;
        }

        // CRCの作成
        private static uint ShiftCRC(uint sum)
        {
            // 生成多項式
            uint poly = 0x11021 << 8;

            // Feeds one byte through a 24-bit register. The caller ORs the byte into the low 8
            // bits, then each of the eight steps shifts left, and when bit 24 comes up set it XORs
            // with poly, whose bit 24 is also set, clearing it again. The register therefore stays
            // below 2^24, and because poly's low byte is zero, the low 8 bits come out empty,
            // ready for the next byte.
            for (int i = 0; i < 8; i++)
            {
                // 左シフトします
                sum = sum << 1;

                // 最上位が１の時
                if ((sum & 0x1 << 24) != 0)
                {
                    // ビットを反転します
                    sum = sum ^ poly;
                }
            }
            return sum;
        }

        // チェックの取得
        public static void CalcCheckData(string filePath, out ulong checkSum, out uint crc)
        {
            // 初期化します
            crc = 0;
            // An empty file leaves both values at 0. A missing file makes File.OpenRead throw,
            // which FileData avoids by calling this only for a positive size.
            checkSum = 0;

            // ファイルを開きます
            using (BinaryReader br = new BinaryReader(File.OpenRead(filePath)))
            {
                // バッファ位置
                long bufferIndex = 0;

                // ファイル最後までループします
                while (bufferIndex < br.BaseStream.Length)
                {
                    // 残りデータ数
                    long size = br.BaseStream.Length - bufferIndex;

                    // 残りデータ数がバッファサイズより大きいとき
                    if (bufferSize < size)
                    {
                        // サイズをバッファサイズに合わせます
                        size = bufferSize;
                    }

                    // ダイレクト読み込みし、読めたデータ数をサイズにします
                    size = br.Read(buffers, 0, (int)size);

                    // ダイレクト読み込みしたデータ数ループします
                    for (int i = 0; i < size; i++)
                    {
                        // データを取得します
                        byte dat = buffers[i];

                        // CRCを生成します
                        crc = ShiftCRC(crc | dat);

                        // チェックサムを生成します
                        checkSum = checkSum + dat;
                    }
                    // The sum simply adds byte values into a ulong, so bytes 01 02 FF give 258.
                    // The CRC carries over across chunk boundaries, so neither result depends on
                    // the buffer size.
                    bufferIndex += size;
                }
            }
        }
    }
}
