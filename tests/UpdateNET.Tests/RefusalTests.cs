/*
 * xUnit tests for updates that are refused or only partly applied: a declined content, Cancel in
 * the folder dialog, the stop button during copying, a file matching no known version, a missing
 * or damaged Update.dat, and a held mutex. Each test builds a package with Dat and runs Form1
 * through Updater.Run with scripted answers. It then checks the messages shown and the files left
 * in its temp folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using UpdateNET.Properties;
using Xunit;

namespace UpdateNET.Tests
{
    // 辞退、中止、不明なバージョン、壊れたファイル、実行中の確認
    public class RefusalTests
    {
        /// <summary>
        /// Builds an entry for patch.txt with one record that turns "Hello World" into target
        /// through the given operations.
        /// </summary>
        private static byte[] Patch(string target, params byte[][] operations)
        {
            return Dat.File("patch.txt", target, Dat.Record("Hello World", operations));
        }

        /// <summary>
        /// Copy(0, 6) gives "Hello ", New adds "Brave ", and Copy(6, 5) gives "World", so "Hello
        /// World" becomes "Hello Brave World".
        /// </summary>
        private static readonly byte[] GoodPatch = Patch("Hello Brave World", Dat.Copy(0, 6), Dat.New("Brave "), Dat.Copy(6, 5));

        private static string PatchText(string folder)
        {
            return File.ReadAllText(Path.Combine(folder, "patch.txt"));
        }

        [Fact]
        public void DeclinedContentIsSkippedAndTheNextApplied()
        {
            string declined = Updater.Folder("patch.txt", "Hello World");
            string applied = Updater.Folder("patch.txt", "Hello World");
            List<string> messages = Updater.Run(Dat.Package(
                Dat.Content("A", "", Dat.NoCheck, Dat.Fixed(declined), GoodPatch),
                Dat.Content("B", "", Dat.NoCheck, Dat.Fixed(applied), GoodPatch)),
                delegate (string text) { return text.Contains("A") ? DialogResult.No : DialogResult.Yes; },
                delegate { return DialogResult.OK; });

            // Indexes 0 and 1 hold the two content prompts, so the final result is expected at
            // index 2.
            Assert.Equal(Resources.UpdateSuccess, messages[2]);
            Assert.Equal("Hello World", PatchText(declined));
            Assert.Equal("Hello Brave World", PatchText(applied));
        }

        [Fact]
        public void CancelInTheFolderFormCancelsTheUpdate()
        {
            string folder = Updater.Folder("patch.txt", "Hello World");
            List<string> messages = Updater.Run(Dat.Package(Dat.Content("A", "", Dat.NoCheck, Dat.Fixed(folder), GoodPatch)),
                delegate { return DialogResult.Yes; }, delegate { return DialogResult.Cancel; });

            // The folder dialog is not a message box and adds no message, so the result follows
            // the single content prompt at index 0.
            Assert.Equal(Resources.UpdateCancel, messages[1]);
            Assert.Equal("Hello World", PatchText(folder));
        }

        /// <summary>
        /// Three files give the copy time to be interrupted. The select callback queues a click on
        /// Form1's stop button, so the CancelInform confirmation appears. Yes stops the update and
        /// leaves patch.txt unchanged. No continues and every file is written.
        /// </summary>
        [Theory]
        [InlineData(DialogResult.Yes, "Hello World", "UpdateCancel")]
        [InlineData(DialogResult.No, "Hello Brave World", "UpdateSuccess")]
        public void StopButtonAsksThenStopsOrGoesOn(DialogResult stop, string text, string result)
        {
            string folder = Updater.Folder("patch.txt", "Hello World", "b.txt", "1", "c.txt", "2");
            byte[] package = Dat.Package(Dat.Content("A", "", Dat.NoCheck, Dat.Fixed(folder), GoodPatch,
                Dat.File("b.txt", "11", Dat.Record("1", Dat.Copy(0, 1), Dat.New("1"))),
                Dat.File("c.txt", "22", Dat.Record("2", Dat.Copy(0, 1), Dat.New("2")))));
            List<string> messages = Updater.Run(package,
                delegate (string message) { return message == Resources.CancelInform ? stop : DialogResult.Yes; },
                delegate
                {
                    // OK の直後に中止ボタンを押します
                    Form form1 = Application.OpenForms["Form1"];
                    Button cancelButton = (Button)form1.Controls["cancelButton"];
                    // BeginInvoke posts the click to the message loop, so it runs after this timer
                    // tick returns, not inside it.
                    form1.BeginInvoke(new MethodInvoker(cancelButton.PerformClick));
                    return DialogResult.OK;
                });

            Assert.Equal(new[] { string.Format(Resources.UpdateInformFormat, "A"), Resources.CancelInform,
                Resources.ResourceManager.GetString(result) }, messages);
            Assert.Equal(text, PatchText(folder));
        }

        /// <summary>
        /// unknown.txt holds "???", which matches neither its record's source "old" nor its target
        /// "new", so InvalidSrcFileFormat is shown. Yes leaves that file and goes on to patch.txt.
        /// No cancels the whole update.
        /// </summary>
        [Theory]
        [InlineData(DialogResult.Yes, "Hello Brave World", "UpdateSuccess")]
        [InlineData(DialogResult.No, "Hello World", "UpdateCancel")]
        public void UnknownVersionIsLeftOrCancels(DialogResult answer, string text, string result)
        {
            string folder = Updater.Folder("unknown.txt", "???", "patch.txt", "Hello World");
            List<string> messages = Updater.Run(Dat.Package(Dat.Content("A", "", Dat.NoCheck, Dat.Fixed(folder),
                Dat.File("unknown.txt", "new", Dat.Record("old", Dat.New("new"))), GoodPatch)),
                delegate (string message) { return message.Contains("unknown.txt") ? answer : DialogResult.Yes; },
                delegate { return DialogResult.OK; });

            Assert.Equal(new[] { string.Format(Resources.UpdateInformFormat, "A"),
                string.Format(Resources.InvalidSrcFileFormat, "unknown.txt"),
                Resources.ResourceManager.GetString(result) }, messages);
            // In both cases unknown.txt keeps its unrecognised contents.
            Assert.Equal("???", File.ReadAllText(Path.Combine(folder, "unknown.txt")));
            Assert.Equal(text, PatchText(folder));
        }

        [Fact]
        public void MissingPackageTellsWhy()
        {
            // Run(null) deletes Update.dat and writes none. The only message should begin like
            // NotFoundUpdateFile formatted with an empty argument, and it should name Update.dat.
            List<string> messages = Updater.Run(null);

            Assert.Single(messages);
            Assert.StartsWith(string.Format(Resources.NotFoundUpdateFile, ""), messages[0]);
            Assert.Contains("Update.dat", messages[0]);
        }

        [Theory]
        [InlineData("signature")]
        [InlineData("version")]
        [InlineData("size")]
        [InlineData("type")]
        [InlineData("check")]
        [InlineData("truncated")]
        public void BrokenPackageFailsAndChangesNothing(string broken)
        {
            string folder = Updater.Folder("patch.txt", "Hello World", "b.txt", "1");
            // For "type", operation byte 7 is neither New (0) nor Copy (1). For "check", the
            // target "Hello Brave Worle" has check values that the operations' result cannot
            // match.
            byte[] patch = broken == "type" ? Patch("Hello Brave World", new byte[] { 7 })
                : broken == "check" ? Patch("Hello Brave Worle", Dat.Copy(0, 6), Dat.New("Brave "), Dat.Copy(6, 5))
                : GoodPatch;
            List<byte> package = new List<byte>(Dat.Package(Dat.Content("A", "", Dat.NoCheck, Dat.Fixed(folder),
                Dat.File("b.txt", "11", Dat.Record("1", Dat.Copy(0, 1), Dat.New("1"))), patch)));
            // Byte 0 is the first letter of the "SBU" signature, and byte 3 is the version that
            // Dat.Package writes as 2.
            if (broken == "signature") package[0] = (byte)'X';
            if (broken == "version") package[3] = 3;
            // One extra byte makes the file longer than the total size recorded in its header.
            if (broken == "size") package.Add(0);
            // Bytes 14 to 24 are the first content's name (4+2), comment (4) and run-check byte
            // (1). Wrapped as a one-content package, that content ends before its size field.
            if (broken == "truncated") package = new List<byte>(Dat.Package(package.GetRange(14, 11).ToArray()));
            // Comparing tmp*.tmp listings before and after shows whether the failed run left temp
            // files behind.
            string[] temps = Updater.TempFiles();

            List<string> messages = Updater.Run(package.ToArray());

            Assert.Equal(Resources.UpdateFailure, messages[messages.Count - 1]);
            Assert.Equal("Hello World", PatchText(folder));
            Assert.Equal("1", File.ReadAllText(Path.Combine(folder, "b.txt")));
            Assert.Equal(temps, Updater.TempFiles());
        }

        /// <summary>
        /// When the test holds the named mutex, content A's check shows the content's message and
        /// the update is cancelled with no content prompt. Otherwise both contents are applied.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HeldMutexRefusesTheUpdate(bool held)
        {
            string folder = Updater.Folder("patch.txt", "Hello World", "b.txt", "1");
            string name = "UpdateNETTests" + held;
            List<bool> heldDuringUpdate = new List<bool>();
            // A using statement accepts null and simply skips Dispose.
            using (Mutex running = held ? new Mutex(true, name) : null)
            {
                // 同じミューテックスで確認する 2 つのコンテンツ
                List<string> messages = Updater.Run(Dat.Package(
                    Dat.Content("A", "", Dat.MutexCheck(name, "実行中です"), Dat.Fixed(folder), GoodPatch),
                    Dat.Content("B", "", Dat.MutexCheck(name, "実行中です"), Dat.Fixed(folder),
                        Dat.File("b.txt", "11", Dat.Record("1", Dat.Copy(0, 1), Dat.New("1"))))),
                    delegate { return DialogResult.Yes; },
                    delegate
                    {
                        bool createdNew;
                        // createdNew is false when the named mutex already exists, so each true
                        // recorded means the mutex was open during that folder selection.
                        new Mutex(false, name, out createdNew).Close();
                        heldDuringUpdate.Add(!createdNew);
                        return DialogResult.OK;
                    });

                Assert.Equal(held ? new[] { "実行中です", Resources.UpdateCancel }
                    : new[] { string.Format(Resources.UpdateInformFormat, "A"),
                        string.Format(Resources.UpdateInformFormat, "B"), Resources.UpdateSuccess }, messages);
                Assert.Equal(held ? "Hello World" : "Hello Brave World", PatchText(folder));
                // With the mutex held no folder dialog opens, so nothing is recorded.
                Assert.Equal(held ? new bool[0] : new[] { true, true }, heldDuringUpdate);
            }
        }
    }
}
