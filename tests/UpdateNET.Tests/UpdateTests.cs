/*
 * xUnit tests that a full package is applied and that the folder dialog is pre-filled from each
 * content's folder search. Packages are built with Dat and run through Updater.Run, and the
 * written files are read back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using UpdateNET.Properties;
using Xunit;

namespace UpdateNET.Tests
{
    // アップデートの適用とフォルダの推奨
    public class UpdateTests
    {
        // 最新、1 つと 3 つ続きの書き換え、新規作成のファイルを持つコンテンツ
        private static byte[] FourFiles(string folder)
        {
            // same.txt already equals its target. three.txt starts as "AAAA", the first record's
            // source, and the records chain AAAA → AAAABBBB → CCAAAABBBB → CCAAAABBBBD. new.txt
            // has a record with no source, so it is created.
            return Dat.Package(Dat.Content("ツール", "", Dat.NoCheck, Dat.Fixed(folder),
                Dat.File("same.txt", "current", Dat.Record("old", Dat.New("current"))),
                Dat.File("patch.txt", "Hello Brave World", Dat.Record("Hello World",
                    Dat.Copy(0, 6), Dat.New("Brave "), Dat.Copy(6, 5))),
                Dat.File("three.txt", "CCAAAABBBBD",
                    Dat.Record("AAAA", Dat.Copy(0, 4), Dat.New("BBBB")),
                    Dat.Record("AAAABBBB", Dat.New("CC"), Dat.Copy(0, 8)),
                    Dat.Record("CCAAAABBBB", Dat.Copy(0, 10), Dat.New("D"))),
                Dat.File("new.txt", "created", Dat.Record(null, Dat.New("created")))));
        }

        [Fact]
        public void AppliesEveryFileThenFindsNothingToDo()
        {
            // new.txt is left out so the update has to create it.
            string folder = Updater.Folder("same.txt", "current", "patch.txt", "Hello World", "three.txt", "AAAA");
            string[] temps = Updater.TempFiles();
            List<SelectFolderForm> forms = new List<SelectFolderForm>();
            List<string> messages = Updater.Run(FourFiles(folder), delegate { return DialogResult.Yes; },
                delegate (SelectFolderForm form) { forms.Add(form); return DialogResult.OK; });

            Assert.Equal(new[] { string.Format(Resources.UpdateInformFormat, "ツール"), Resources.UpdateSuccess }, messages);
            // The dialog starts at the fixed folder, and the empty exe name in the content selects
            // the data-folder prompt.
            Assert.Equal(folder, forms[0].FolderPath);
            Assert.Equal(string.Format(Resources.SelectDataFolderInformFormat, "ツール", ""), forms[0].Info);
            Assert.Equal("current", File.ReadAllText(Path.Combine(folder, "same.txt")));
            Assert.Equal("Hello Brave World", File.ReadAllText(Path.Combine(folder, "patch.txt")));
            Assert.Equal("CCAAAABBBBD", File.ReadAllText(Path.Combine(folder, "three.txt")));
            Assert.Equal("created", File.ReadAllText(Path.Combine(folder, "new.txt")));
            Assert.Equal(temps, Updater.TempFiles());

            // A second run over the updated folder is expected to end with UpdateEnd at index 1,
            // after the content prompt.
            Assert.Equal(Resources.UpdateEnd, Updater.Run(FourFiles(folder))[1]);
        }

        [Fact]
        public void SuggestsTheFolderFromRegistryAndMyDocuments()
        {
            // ツール finds suggested through a registry value, and the select callback swaps it for
            // chosen, so only chosen should be patched. データ finds home\relPath under My Documents.
            string suggested = Updater.Folder("patch.txt", "Hello World");
            string chosen = Updater.Folder("patch.txt", "Hello World");
            string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string relPath = "updnet-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(home, relPath));
            File.WriteAllText(Path.Combine(home, relPath, "patch.txt"), "Hello World");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\UpdateNETTests"))
            {
                key.SetValue("Folder", suggested);
            }
            byte[] patch = Dat.File("patch.txt", "Hello Brave World", Dat.Record("Hello World",
                Dat.Copy(0, 6), Dat.New("Brave "), Dat.Copy(6, 5)));
            List<string> shown = new List<string>();
            Updater.Run(Dat.Package(
                Dat.Content("ツール", "tool.exe", Dat.NoCheck, Dat.Registry(@"Software\UpdateNETTests\Folder"), patch),
                Dat.Content("データ", "", Dat.NoCheck, Dat.MyDocument(relPath), patch)),
                delegate { return DialogResult.Yes; },
                delegate (SelectFolderForm form)
                {
                    shown.Add(form.FolderPath);
                    shown.Add(form.Info);
                    if (form.FolderPath == suggested)
                    {
                        form.FolderPath = chosen;
                    }
                    return DialogResult.OK;
                });
            // The key is removed before the assertions, so it is gone even if one of them fails.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\UpdateNETTests");

            Assert.Equal(new[] {
                suggested, string.Format(Resources.SelectExeFolderInformFormat, "ツール", "tool.exe"),
                Path.Combine(home, relPath), string.Format(Resources.SelectDataFolderInformFormat, "データ", "") }, shown);
            // suggested stays unpatched because the user changed the path to chosen.
            Assert.Equal("Hello World", File.ReadAllText(Path.Combine(suggested, "patch.txt")));
            Assert.Equal("Hello Brave World", File.ReadAllText(Path.Combine(chosen, "patch.txt")));
            Assert.Equal("Hello Brave World", File.ReadAllText(Path.Combine(home, relPath, "patch.txt")));
            Directory.Delete(Path.Combine(home, relPath), true);
        }
    }
}
