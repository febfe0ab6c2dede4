/*
 * Test harness that writes Update.dat next to the test executable and runs Form1 on a message
 * loop. A 50 ms WinForms timer scans the open forms and answers dialogs. Forms with a private
 * msgbox_text field are recorded in order and answered through the answer callback, and
 * SelectFolderForm instances go to the select callback. Dat builds package bytes with
 * BinaryWriter, and every nested section is preceded by its byte length. Tests run one at a time
 * because they share Update.dat, a registry key and Application state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateNET.Tests
{
    // Update.dat を置いて Form1 を Program と同じように動かし、ダイアログに利用者のように答える
    internal static class Updater
    {
        // Form1 が読む Update.dat のパス
        public static string DatPath
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "Update.dat"; }
        }

        // 動かして、表示されたメッセージを順に返します (dat が null のとき Update.dat なし)
        public static List<string> Run(byte[] dat, Func<string, DialogResult> answer, Func<SelectFolderForm, DialogResult> select)
        {
            // Deleting first clears any leftover file, so a null dat really means Update.dat is
            // absent.
            File.Delete(DatPath);
            if (dat != null)
            {
                File.WriteAllBytes(DatPath, dat);
            }
            List<string> messages = new List<string>();
            List<Form> answered = new List<Form>();
            bool offUIThread = false;
            // A Forms timer ticks on the UI thread and keeps ticking while modal dialogs run their
            // own loops, so it can answer them.
            Timer timer = new Timer();
            timer.Interval = 50;
            // After one minute a "timeout" message is added and the message loop exits, so the
            // test's message assertions fail.
            DateTime deadline = DateTime.Now.AddMinutes(1);
            timer.Tick += delegate
            {
                // 1 分で終わらないときは止めます
                if (deadline < DateTime.Now)
                {
                    messages.Add("timeout");
                    Application.ExitThread();
                }
                // Works on a copy because setting DialogResult can close a form and change
                // OpenForms during the loop.
                foreach (Form form in new ArrayList(Application.OpenForms))
                {
                    // Each form is answered once, and hidden forms wait until they are shown.
                    if (answered.Contains(form) || !form.Visible)
                    {
                        continue;
                    }
                    // Records whether any dialog belongs to another thread; this is asserted after
                    // the run.
                    offUIThread |= form.InvokeRequired;
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        answered.Add(form);
                        messages.Add((string)text.GetValue(form));
                        // Setting DialogResult closes the modal form, and its ShowDialog returns
                        // this value.
                        form.DialogResult = answer(messages[messages.Count - 1]);
                    }
                    else if (form is SelectFolderForm)
                    {
                        answered.Add(form);
                        form.DialogResult = select((SelectFolderForm)form);
                    }
                }
            };
            timer.Start();
            try
            {
                Application.Run(new Form1());
            }
            finally
            {
                // This cleanup runs even if Form1 throws, so later tests never see this run's
                // Update.dat.
                timer.Dispose();
                File.Delete(DatPath);
            }
            Assert.False(offUIThread, "a dialog ran off the UI thread");
            return messages;
        }

        // 全ての問いに Yes、フォルダ選択に OK で答えます
        public static List<string> Run(byte[] dat)
        {
            return Run(dat, delegate { return DialogResult.Yes; }, delegate { return DialogResult.OK; });
        }

        // 一時ファイルの一覧
        public static string[] TempFiles()
        {
            // Matches the names Path.GetTempFileName produces, so tests can compare listings.
            return Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");
        }

        // 中身を置いた新しいフォルダを作ります (null の中身はファイルなし)
        public static string Folder(params string[] nameAndTexts)
        {
            // Arguments come as name/text pairs, and a null text skips that file. An odd count
            // throws IndexOutOfRangeException at the last name.
            string folder = Path.Combine(Path.GetTempPath(), "updnet-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            for (int i = 0; i < nameAndTexts.Length; i += 2)
            {
                if (nameAndTexts[i + 1] != null)
                {
                    File.WriteAllText(Path.Combine(folder, nameAndTexts[i]), nameAndTexts[i + 1]);
                }
            }
            return folder;
        }
    }

    // テスト用に JOBS.md の配置で Update.dat を作る
    internal static class Dat
    {
        /// <summary>
        /// Runs write against a fresh in-memory writer and returns the bytes; Flush comes before
        /// ToArray.
        /// </summary>
        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            write(bw);
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// A string is an int byte count followed by UTF-16LE bytes, so "A" takes 4+2 = 6 bytes.
        /// </summary>
        private static void Str(BinaryWriter bw, string s)
        {
            byte[] b = Encoding.Unicode.GetBytes(s);
            bw.Write(b.Length);
            bw.Write(b);
        }

        // CRC、チェックサム、サイズ (null はファイルなし)
        private static void Check(BinaryWriter bw, string text)
        {
            // The layout is a uint CRC, a ulong checksum and a long size. A null text writes 0, 0
            // and -1 to mark an absent file.
            ulong checkSum = 0; uint crc = 0;
            if (text != null)
            {
                // The same temp name is reused on every call, and the file is deleted right after.
                string path = Path.GetTempPath() + "updnet-check";
                System.IO.File.WriteAllText(path, text);
                FileUtil.CalcCheckData(path, out checkSum, out crc);
                System.IO.File.Delete(path);
            }
            bw.Write(crc);
            bw.Write(checkSum);
            // The UTF-8 byte count matches the bytes WriteAllText wrote above.
            bw.Write(text == null ? -1L : Encoding.UTF8.GetByteCount(text));
        }

        // ファイル全体 (版 2、全体のサイズ付き)
        public static byte[] Package(params byte[][] contents)
        {
            byte[] body = contents.SelectMany(c => c).ToArray();
            return Bytes(bw =>
            {
                bw.Write(Encoding.ASCII.GetBytes("SBU"));
                bw.Write((byte)2);
                // The header takes 3 signature bytes, 1 version byte, an 8-byte total and a 2-byte
                // count, 14 in all. The total includes the header, so an 11-byte body gives 25.
                bw.Write((long)(3 + 1 + 8 + 2 + body.Length));
                bw.Write((ushort)contents.Length);
                bw.Write(body);
            });
        }

        // コンテンツ
        public static byte[] Content(string name, string comment, byte[] runCheck, byte[] folder, params byte[][] files)
        {
            // The folder spec, int file count and files are built first so their length can be
            // written as a long ahead of them.
            byte[] rest = Bytes(bw =>
            {
                bw.Write(folder);
                bw.Write(files.Length);
                bw.Write(files.SelectMany(f => f).ToArray());
            });
            return Bytes(bw =>
            {
                Str(bw, name);
                Str(bw, comment);
                bw.Write(runCheck);
                bw.Write((long)rest.Length);
                bw.Write(rest);
            });
        }

        // 実行確認
        public static readonly byte[] NoCheck = { 0 };
        /// <summary>
        /// Run-check type 1, then the mutex name and the message shown while it is held.
        /// </summary>
        public static byte[] MutexCheck(string mutexName, string message)
        {
            return Bytes(bw => { bw.Write((byte)1); Str(bw, mutexName); Str(bw, message); });
        }

        // フォルダ検索方式
        public static byte[] Registry(string keyAndValueName)
        {
            // Search type 0, then root byte 2, then the key path and value name as one string.
            return Bytes(bw => { bw.Write((byte)0); bw.Write((byte)2); Str(bw, keyAndValueName); });
        }
        public static byte[] MyDocument(string relPath)
        {
            return Bytes(bw => { bw.Write((byte)1); Str(bw, relPath); });
        }
        public static byte[] Fixed(string path)
        {
            return Bytes(bw => { bw.Write((byte)2); Str(bw, path); });
        }

        // ファイルと、その古い順の更新レコード
        public static byte[] File(string name, string target, params byte[][] records)
        {
            // The record count is a ushort, while Content writes its file count as an int.
            byte[] rest = Bytes(bw =>
            {
                bw.Write((ushort)records.Length);
                bw.Write(records.SelectMany(r => r).ToArray());
            });
            return Bytes(bw =>
            {
                Str(bw, name);
                Check(bw, target);
                bw.Write((long)rest.Length);
                bw.Write(rest);
            });
        }

        // 更新レコード (source が null のとき新規作成)
        public static byte[] Record(string source, params byte[][] operations)
        {
            // Operations carry no count, so their total byte length comes first to mark where the
            // record ends.
            byte[] body = operations.SelectMany(o => o).ToArray();
            return Bytes(bw =>
            {
                Check(bw, source);
                bw.Write((long)body.Length);
                bw.Write(body);
            });
        }

        // 追記 (新規作成のときは先頭に 0 を置いたもの)
        public static byte[] New(string text)
        {
            // Type byte 0, an int byte count, then UTF-8 bytes; "Brave " takes 1+4+6 = 11 bytes.
            byte[] b = Encoding.UTF8.GetBytes(text);
            return Bytes(bw => { bw.Write((byte)0); bw.Write(b.Length); bw.Write(b); });
        }

        // 複写
        public static byte[] Copy(long pos, long length)
        {
            // Type byte 1 and two longs, 17 bytes in all. In the tests the positions index the
            // record's source text.
            return Bytes(bw => { bw.Write((byte)1); bw.Write(pos); bw.Write(length); });
        }
    }
}
