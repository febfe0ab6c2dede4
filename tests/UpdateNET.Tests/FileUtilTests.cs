/*
 * xUnit facts for Utility.FileUtil: converting between relative and absolute paths, and the size
 * and check values computed for a three-byte file.
 */
using System.IO;
using Utility;
using Xunit;

namespace UpdateNET.Tests
{
    // Utility.FileUtil の公開メソッド
    public class FileUtilTests
    {
        [Fact]
        public void PathsConvertBetweenRelativeAndDirect()
        {
            Assert.Equal("/home/b/c", FileUtil.RelativityToDirect("../b/c", "/home/a"));
            Assert.Equal("/home/a/c", FileUtil.RelativityToDirect("./c", "/home/a"));
            Assert.Equal("../b/c", FileUtil.DirectToRelativity("/home/b/c", "/home/a"));
            Assert.Equal("c/d", FileUtil.DirectToRelativity("/home/a/c/d", "/home/a"));
            // 同じフォルダと上のフォルダ
            Assert.Equal(".", FileUtil.DirectToRelativity("/home/a", "/home/a"));
            // Going up one level gives a trailing slash, "../", and resolving ".." from /home/a
            // likewise gives "/home/" with its slash.
            Assert.Equal("../", FileUtil.DirectToRelativity("/home", "/home/a"));
            Assert.Equal("/home/", FileUtil.RelativityToDirect("..", "/home/a"));
            // With an empty base folder both conversions return the path unchanged.
            Assert.Equal("x", FileUtil.RelativityToDirect("x", ""));
            Assert.Equal("/home/a", FileUtil.DirectToRelativity("/home/a", ""));
        }

        [Fact]
        public void SizeAndCheckDataOfAFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            ulong checkSum; uint crc;
            FileUtil.CalcCheckData(path, out checkSum, out crc);
            Assert.Equal(3, FileUtil.GetFileSize(path));
            // The expected checksum 6 equals the byte sum 1+2+3.
            Assert.Equal(6UL, checkSum);
            Assert.Equal(0x122200U, crc);
            File.Delete(path);
            // Once the file is deleted, GetFileSize is expected to report -1 rather than throw.
            Assert.Equal(-1, FileUtil.GetFileSize(path));
        }
    }
}
