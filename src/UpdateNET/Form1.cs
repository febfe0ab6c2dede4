/*
 * Shows a small progress dialog that, once displayed, applies Update.dat from the executable's
 * folder on a BackgroundWorker thread. The file must have an "SBU" header, version 2 and a stored
 * length equal to its real length, and is then read part by part. Each part may claim a named
 * mutex and asks the user, through UI-thread Invoke calls, to confirm and pick a target folder.
 * Its listed files are skipped when their size, sum and CRC already match, or else rebuilt into
 * temp files from chained patch entries. Rebuilt files collect in a CopyFileData list whose Copy
 * calls run only after every part returns Success, and the list is deleted afterwards. Progress
 * follows the read position in Update.dat, and the cancel button pauses the worker through the
 * shared pause flag while it asks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Utility;
using UpdateMaker;

namespace UpdateNET
{
    /// <summary>
    /// Everything from reading Update.dat to the final copy runs on backgroundWorker1's thread.
    /// That thread touches the UI only through this.Invoke with the delegate types below, and
    /// FormClosing refuses to close while the worker is busy.
    /// </summary>
    public class Form1 : Form
    {
        // アップデート結果を表す型
        private enum UpdateResult
        {
            Success = 0,            // 成功
            Cancel = 1,             // キャンセル
            /// <summary>
            /// Returned for structural mismatches in Update.dat, such as a wrong header, version or
            /// total length, an unknown type byte, data running short or past a record's end, or a
            /// rebuilt file whose fingerprint differs from the stored one.
            /// </summary>
            BreakUpdateFile = 2,    // アップデートファイル破壊
        }

        // デリゲート
        // キャンセルボタンを不活性にする
        private delegate void DisableCancelDelegate();

        // メッセージボックスを開きます
        private delegate DialogResult OpenMessageBoxDelegate(string text
            , MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton);

        // 処理情報の設定
        private delegate void SetProcessInfoDelegate(string info);

        // フォルダ選択フォームを開きます
        private delegate string OpenSelectFolderFormDelegate(SelectFolderForm selectFolderForm);

        // 結果データ
        private class ResultData
        {
            // メッセージ
            private string message;
            public string Message
            {
                get { return message; }
                private set { message = value; }
            }

            // アイコン
            private MessageBoxIcon icon;
            public MessageBoxIcon Icon
            {
                get { return icon; }
                private set { icon = value; }
            }

            /// <summary>
            /// Carries the final text and icon from UpdateProc on the worker thread to
            /// RunWorkerCompleted on the UI thread, through DoWorkEventArgs.Result.
            /// </summary>
            public ResultData(string message, MessageBoxIcon icon)
            {
                Message = message;
                Icon = icon;
            }
        }

        // コントロール
        private System.ComponentModel.IContainer components = null;
        private Button cancelButton;
        private Label infoLabel;
        /// <summary>
        /// Runs UpdateProc in DoWork, and ReportProgress calls from the worker arrive in
        /// ProgressChanged on the UI thread. CancelAsync from the cancel button only sets
        /// CancellationPending, which the update code polls between records and chunks.
        /// </summary>
        private BackgroundWorker backgroundWorker1;
        /// <summary>
        /// Keeps the default 0 to 100 range, which matches the percentages from SetUpdateProcCount:
        /// it multiplies the Update.dat read position by 100 and divides by the length. For
        /// example, position 4,550,000 of 5,000,000 gives 91, and any value above 90 also disables
        /// the cancel button.
        /// </summary>
        private ProgressBar progressBar1;

        // 変数
        // 動作を一時停止する
        bool pause = false;

        // 後処理
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // コントロールを初期化します
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            this.cancelButton = new Button();
            this.infoLabel = new Label();
            this.backgroundWorker1 = new BackgroundWorker();
            this.progressBar1 = new ProgressBar();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(120, 65);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 5;
            this.cancelButton.Text = "中止";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // infoLabel
            // 
            this.infoLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.infoLabel.Location = new Point(12, 9);
            this.infoLabel.Name = "infoLabel";
            this.infoLabel.Size = new Size(290, 24);
            this.infoLabel.TabIndex = 4;
            this.infoLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            this.backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar1.Location = new Point(12, 36);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(290, 23);
            this.progressBar1.TabIndex = 3;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(314, 97);
            this.ControlBox = false;
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.infoLabel);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "アップデート";
            this.Shown += new EventHandler(this.Form1_Shown);
            this.FormClosing += new FormClosingEventHandler(this.Form1_FormClosing);
            this.ResumeLayout(false);
        }

        public Form1()
        {
            // InitializeComponent wires Shown to start the worker and FormClosing to block closing
            // while it runs, so no further setup is needed here.
            InitializeComponent();
        }

        // メッセージボックスを開きます
        private void OpenMessageBox(string text, MessageBoxIcon icon)
        {
            // 単純なメッセージボックスを開きます
            MessageBox.Show(this, text, Properties.Resources.Caption
                , MessageBoxButtons.OK, icon);
        }

        // メッセージボックスを開きます
        private DialogResult OpenMessageBox(string text
            , MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            // 設定して作成したメッセージボックスを開きます
            return MessageBox.Show(this, text, Properties.Resources.Caption
                , buttons, icon, defaultButton);
        }

        // 他スレッドからメッセージボックスを開く
        private DialogResult InvokeOpenMessageBox(string text
            , MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            // デリゲートを作ります
            OpenMessageBoxDelegate messageBoxDelegate = OpenMessageBox;

            // メッセージボックスを開くデリゲートを起動します
            return (DialogResult)this.Invoke(messageBoxDelegate
                , new object[] { text, buttons, icon, defaultButton });
        }

        // 他のスレッドから動作を無効化する
        private void InvokeDisableCancel()
        {
            // 無効化デリゲートを作り、他のスレッドから呼び出します
            this.Invoke(new DisableCancelDelegate(DisableCancel));
        }

        // 動作が一時停止されているとき無限ループ
        private void WaitPause()
        {
            // 動作が一時停止されているとき
            while (pause)
            {
                // 0.1秒ぼーっとする
                Thread.Sleep(100);
            }
        }

        // 進捗状況をセットする
        private void SetUpdateProcCount(BinaryReader br)
        {
            // 進捗率(%)を作ります
            int progRate = (int)(br.BaseStream.Position * 100 / br.BaseStream.Length);

            // 進捗率を設定します
            backgroundWorker1.ReportProgress(progRate);

            // 進捗率が90%を超えたとき
            if (90 < progRate)
            {
                // 他のスレッドからキャンセルを無効化します
                InvokeDisableCancel();
            }

            // 0.001秒ぼーっとする
            Thread.Sleep(1);

            // 動作が一時停止されているとき無限ループ
            WaitPause();
        }

        // 文字列を読む
        private string ReadString(BinaryReader br)
        {
            // Strings are stored as an Int32 byte count followed by UTF-16 little-endian bytes. So
            // "ab" is the count 4 followed by 61 00 62 00, and an empty string is just a count of
            // 0. A negative count makes ReadBytes throw, which ends DoWork with an error and the
            // failure message.
            return Encoding.Unicode.GetString(br.ReadBytes(br.ReadInt32()));
        }

        // バイナリをコピーする
        private bool CopyBinary(BinaryReader br, BinaryWriter bw, long size)
        {
            // 書くべきデータ数より少ない時falseを返します
            if (br.BaseStream.Length < br.BaseStream.Position + size)
            {
                // Refuses up front when fewer than size bytes remain after the current position,
                // so nothing is written for a truncated record: length 1000, position 900 and size
                // 200 give 1100 > 1000 and false. Each step then moves at most one shared
                // FileUtil.Buffers array of data. CalcCheckData reads into the same array, which
                // works only because both run on the worker thread one after the other.
                return false;
            }

            // バッファを取ります
            byte[] buffers = FileUtil.Buffers;

            // バッファサイズを取ります
            int bufferSize = buffers.Length;

            // 書くデータがなくなるまでループしキャンセルしない限りコピーし続けます
            while (0 < size && !backgroundWorker1.CancellationPending)
            {
                // コピーを停止する
                WaitPause();

                // ダンプするサイズ
                long dumpSize = size;

                // ダンプするサイズがバッファサイズより大きいとき
                if (bufferSize < dumpSize)
                {
                    // ダンプするサイズをバッファサイズに真値化します
                    dumpSize = bufferSize;
                }

                // ダンプするサイズ分ダイレクト読み込みし、読めたサイズをダンプするサイズにします
                dumpSize = br.Read(buffers, 0, (int)dumpSize);

                // ダンプするサイズ分ダイレクト書き込みします
                bw.Write(buffers, 0, (int)dumpSize);

                // 書きだしたダンプするサイズ分だけ書き込みサイズを減らします
                size -= dumpSize;
            }
            // Also returned when the loop stopped on cancellation with data left, so callers
            // notice a cancel through CancellationPending, not through this value. A size of zero
            // copies nothing and succeeds.
            return true;
        }

        // バイナリをコピーする
        private bool CopyBinary(BinaryReader br, long pos, BinaryWriter bw, long size)
        {
            // 読み込める位置が無いとき
            if (br.BaseStream.Length <= pos)
            {
                // コピーに失敗します
                return false;
            }

            // ダイレクト読み込み位置を移動させます
            br.BaseStream.Position = pos;

            // Copy records point into the source file. A start offset at or past the source's end
            // fails here, e.g. pos 500 in a 500-byte source; otherwise the source is repositioned
            // and the length is checked by the overload above.
            return CopyBinary(br, bw, size);
        }

        // フォームが表示されたとき
        private void Form1_Shown(object sender, EventArgs e)
        {
            // 非同期処理を開始します
            backgroundWorker1.RunWorkerAsync();
        }

        // アップデート実行確認
        private UpdateResult CheckRun(BinaryReader br, out Mutex mutex)
        {
            // ミューテックスを初期化します
            mutex = null;

            // 実行確認形式タイプを読み込みます
            RunCheckType checkType = (RunCheckType)br.ReadByte();

            // 実行確認形式を調べます
            switch (checkType)
            {
                // 実行確認が無いとき
                case RunCheckType.None:
                    // 何もしません
                    break;

                // ミューテックスが条件のとき
                case RunCheckType.Mutex:
                    {
                        // ミューテックス名を読み込みます
                        string mutexName = ReadString(br);

                        // 実行不可能なときのメッセージを読み込みます
                        string errorMessage = ReadString(br);

                        // ミューテックス名が空白で無いとき
                        if (mutexName != String.Empty)
                        {
                            // ミューテックス実行確認
                            bool run;
                            // With initiallyOwned true, run is true only if this call created the
                            // mutex, and the worker thread then owns it until UpdateContentItem
                            // releases it. When run is false the mutex already existed and this
                            // thread does not own it, so it is only closed, and the whole update
                            // is cancelled after the optional warning.
                            mutex = new Mutex(true, mutexName, out run);

                            // 既にミューテックスがある時
                            if (run != true)
                            {
                                // メッセージが空白でないとき
                                if (errorMessage != String.Empty)
                                {
                                    // ユーザーに警告メッセージを表示します
                                    InvokeOpenMessageBox(errorMessage, MessageBoxButtons.OK
                                        , MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                                }

                                // ミューテックスを閉じます
                                mutex.Close();

                                // アップデートをキャンセルする
                                return UpdateResult.Cancel;
                            }
                        }
                        // An empty mutex name still consumes both strings but creates no mutex, so
                        // the caller receives null and skips its release.
                        break;
                    }
            }

            // Type None reads nothing more, and any other type byte likewise passes with nothing
            // further read.
            return UpdateResult.Success;
        }

        // ファイル情報を読み込む
        private void ReadFileInfo(BinaryReader br, out uint crc, out ulong checkSum, out long size)
        {
            // A fingerprint is 20 bytes in this order: a 4-byte CRC, an 8-byte sum and an 8-byte
            // size. CreateUpdateFile skips exactly these 20 bytes, and UpdateContentItem rewinds
            // them plus the Int64 that follows.
            crc = br.ReadUInt32();
            checkSum = br.ReadUInt64();
            size = br.ReadInt64();
        }

        // アップデートファイルを作成する
        private UpdateResult CreateUpdateFile(BinaryReader br, string srcFilePath, string updateFilePath)
        {
            // 使わない中身の情報をスキップします
            br.BaseStream.Position += sizeof(uint) + sizeof(ulong) + sizeof(long);

            // 現在の位置を記録し、コンテンツが終わる位置を取得します
            long contentEndPos = br.BaseStream.Position + sizeof(long) + br.ReadInt64();
            
            // The record at br starts with a 20-byte source fingerprint and an Int64 body length
            // L. contentEndPos is the position of L plus 8 plus L, just past the body, so with L
            // stored at position 1000 and L = 50 the body ends at 1058. Output goes to an existing
            // temp file, and the writer is closed explicitly before every return.
            BinaryWriter bw = new BinaryWriter(File.OpenWrite(updateFilePath));

            // ファイルが存在するとき
            if (File.Exists(srcFilePath))
            {
                // コンテンツが終わるまでループします
                using (BinaryReader srcBr = new BinaryReader(File.OpenRead(srcFilePath)))
                {
                    // With a source file, the body is a run of records appended to the output in
                    // order. Each record is a type byte followed by either New (an Int32 length
                    // and that many literal bytes) or Copy (an Int64 offset into the source and an
                    // Int64 length). The loop stops once the position reaches contentEndPos, and
                    // the check after the if/else requires landing exactly on it, so a record that
                    // reads past the body ends in BreakUpdateFile.
                    while (br.BaseStream.Position < contentEndPos)
                    {
                        // キャンセルするとき
                        if (backgroundWorker1.CancellationPending)
                        {
                            // ファイルも閉じます
                            bw.Close();

                            // アップデートをキャンセルします
                            return UpdateResult.Cancel;
                        }

                        // コンテンツ編集タイプを読み込む
                        UpdateDataType editType = (UpdateDataType)br.ReadByte();

                        // コンテンツ編集タイプを調べます
                        switch (editType)
                        {
                            // 追記タイプのとき
                            case UpdateDataType.New:
                                {
                                    // 追記長さを読み込みます
                                    int addSize = br.ReadInt32();

                                    // アップデートファイルへディスパッチします
                                    if (false == CopyBinary(br, bw, addSize))
                                    {
                                        // アップデートファイルの読み込みに失敗したとき
                                        // ファイルを閉じます
                                        bw.Close();

                                        // アップデートファイルに問題があるとして終了
                                        return UpdateResult.BreakUpdateFile;
                                    }
                                    // New bytes come from Update.dat itself and are copied from
                                    // its current position, which also advances br past them.
                                    break;
                                }

                            // 複写タイプのとき
                            case UpdateDataType.Copy:
                                {
                                    // 複写開始情報を読み込みます
                                    long srcPos = br.ReadInt64();

                                    // 複写長さを読み込みます
                                    long copySize = br.ReadInt64();

                                    // アップデートファイルへディスパッチします
                                    if (false == CopyBinary(srcBr, srcPos, bw, copySize))
                                    {
                                        // アップデートファイルの読み込みに失敗したとき
                                        // ファイルを閉じます
                                        bw.Close();

                                        // アップデートファイルに問題があるとして終了
                                        return UpdateResult.BreakUpdateFile;
                                    }
                                    // Copy bytes come from the version being patched. srcBr is
                                    // opened for reading only, so the source is not altered while
                                    // its bytes are reused.
                                    break;
                                }

                            // 定義外のとき
                            default:
                                // ファイルを閉じます
                                bw.Close();

                                // アップデートファイルに問題があるとして終了
                                return UpdateResult.BreakUpdateFile;
                        }

                        // 進捗状況をセットします
                        SetUpdateProcCount(br);
                    }
                }
            }
            else
            {
                // 新規作成データのとき
                if (UpdateDataType.New == (UpdateDataType)br.ReadByte())
                {
                    // 新規ファイルを作成します
                    while (br.BaseStream.Position < contentEndPos)
                    {
                        // キャンセルとき
                        if (backgroundWorker1.CancellationPending)
                        {
                            // ファイルを閉じます
                            bw.Close();

                            // アップデートをキャンセルします
                            return UpdateResult.Cancel;
                        }

                        // 追記長さを読み込みます
                        int addSize = br.ReadInt32();

                        // アップデートファイルへディスパッチします
                        if (false == CopyBinary(br, bw, addSize))
                        {
                            // アップデートファイルの読み込みに失敗したとき
                            // ファイルを閉じます
                            bw.Close();

                            // アップデートファイルに問題があるとして終了
                            return UpdateResult.BreakUpdateFile;
                        }

                        // 進捗状況をセットします
                        SetUpdateProcCount(br);
                    }
                }
                else
                {
                    // アップデートファイルに問題があるとして終了
                    // ファイルを閉じます
                    bw.Close();
                    // Reached when there is no source file and the body does not start with New.
                    // Without a source, the body is read as one New type byte followed by
                    // Int32-length literal chunks with no further type bytes, as nothing could be
                    // copied.
                    return UpdateResult.BreakUpdateFile;
                }
            }

            // ファイルを閉じます
            bw.Close();
                    
            // キャンセルするとき
            if (backgroundWorker1.CancellationPending)
            {
                // アップデートをキャンセルします
                return UpdateResult.Cancel;
            }
            // 目的地と一致したとき
            else if (br.BaseStream.Position == contentEndPos)
            {
                // 正常終了します
                return UpdateResult.Success;
            }
            else
            {
                // アップデートファイルに問題があるとして終了
                return UpdateResult.BreakUpdateFile;
            }
        }

        // 処理情報をセットする
        private void SetProcessInfo(string info)
        {
            // テキストを設定します
            infoLabel.Text = info;

            // 再描画
            infoLabel.Refresh();
        }

        // コンテンツを更新
        private UpdateResult UpdateContentItem(BinaryReader br, string folderPath, List<CopyFileData> copyFileDataList)
        {
            // ファイルパスの数
            int fileCount = br.ReadInt32();

            // Each file entry holds its relative name, the 20-byte fingerprint of the wanted
            // result, and an Int64 byte count of the rest of the entry, which is skipped whole
            // when the file on disk already matches. Otherwise the rest is a UInt16 entry count
            // followed by patch entries. Each patch entry is a source fingerprint, an Int64 body
            // length and the body, as read by CreateUpdateFile.
            for (int ir = 0; ir < fileCount; ir++)
            {
                // キャンセルするとき
                if (backgroundWorker1.CancellationPending)
                {
                    // アップデートをキャンセルします
                    return UpdateResult.Cancel;
                }

                // ファイル名を読み込みます
                string fileName = ReadString(br);

                // 処理情報をセットします
                // デリゲートを作ります
                SetProcessInfoDelegate setProcessInfoDelegate = SetProcessInfo;

                // 他のスレッドから処理情報をセットします
                this.Invoke(setProcessInfoDelegate
                    , new object[] { string.Format(
                        Properties.Resources.UpdateFileInfoFormat, Path.GetFileName(fileName)) });

                // ちょびっと敢えてぼーっとします
                Thread.Sleep(100);

                // ファイルパス情報を生成します
                string filePath = folderPath + Path.DirectorySeparatorChar + fileName;
                
                // 管理ファイル情報を取得します
                FileData dirFileData = new FileData(filePath);

                // The wanted result's fingerprint is used twice: to skip files that are already
                // current, and to verify the rebuilt temp file after patching.
                uint crc; ulong checkSum; long size;

                // ファイル情報を読み込みます
                ReadFileInfo(br, out crc, out checkSum, out size);

                // コンテンツネクストを取得します
                long nextContentOffset = br.ReadInt64();

                // ファイルデータが一致するとき
                if (dirFileData.CRC == crc && dirFileData.CheckSum == checkSum && dirFileData.Size == size)
                {
                    // コンテンツ情報をヌルヌルスキップします
                    br.BaseStream.Position += nextContentOffset;

                    // 回ります回ります♪
                    SetUpdateProcCount(br);
                }
                else
                {
                    // 更新ファイルパスの数を読み込みます
                    ushort usableUpdateCount = br.ReadUInt16();

                    // 更新前ファイル情報
                    uint srcCrc; ulong srcCheckSum; long srcSize;

                    // 更新可能なデータ数分ループします
                    ushort iur = 0;
                    // Finds the first patch entry whose source fingerprint matches the file on
                    // disk, skipping the bodies of the others. A missing file has Size -1 with CRC
                    // and sum 0, so only an entry stored with those values matches it, and
                    // CreateUpdateFile then takes its no-source path.
                    while (iur < usableUpdateCount)
                    {
                        // ファイル情報を読み込みます
                        ReadFileInfo(br, out srcCrc, out srcCheckSum, out srcSize);

                        // コンテンツネクストを取得します
                        nextContentOffset = br.ReadInt64();

                        // ファイルデータが一致するとき
                        if (dirFileData.CRC == srcCrc && dirFileData.CheckSum == srcCheckSum
                            && dirFileData.Size == srcSize)
                        {
                            // 更新ファイル情報で処理を始めます
                            break;
                        }

                        // コンテンツ情報をヌルリとスキップします
                        br.BaseStream.Position += nextContentOffset;

                        // 回ります回ります♪
                        iur++;
                        // Progress moves after each skipped entry. After a full pass without a
                        // match, the stream sits past the last patch entry, where the next file
                        // entry begins, so a Yes answer simply moves on.
                        SetUpdateProcCount(br);
                    }

                    // 更新対象がないとき
                    if (iur == usableUpdateCount)
                    {
                        // Yes or Noで確認します
                        if (InvokeOpenMessageBox(string.Format(
                            Properties.Resources.InvalidSrcFileFormat, fileName)
                            , MessageBoxButtons.YesNo
                            , MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                        {
                            // アップデートをキャンセルします
                            return UpdateResult.Cancel;
                        }
                    }
                    else
                    {
                        // コンテンツ情報へ移動します
                        br.BaseStream.Position -= sizeof(uint) + sizeof(ulong) + sizeof(long) + sizeof(long);

                        // 最終リザルトを正常終了で初期化します
                        UpdateResult resultUpdate = UpdateResult.Success;

                        // ソースファイルパス
                        string srcFilePath = String.Empty;

                        // 更新ファイルパス
                        string updateFilePath = Path.GetTempFileName();

                        // 更新対象が見つかるi番目以降かつ正常終了のとき
                        for (; iur < usableUpdateCount && resultUpdate == UpdateResult.Success; iur++)
                        {
                            // ソースファイルパスが無いとき
                            if (srcFilePath == String.Empty)
                            {
                                // インプレースアップデートをします
                                srcFilePath = filePath;
                            }
                            else
                            {
                                // 元のファイルパスで無いとき、使われなくなったテンプファイルを消す
                                if (srcFilePath != filePath)
                                {
                                    // Entries after the match are applied in sequence without
                                    // checking their fingerprints, each reading the previous
                                    // output. With entries A to B, B to C and C to D and a file at
                                    // B, entry 2 turns the file into temp1 and entry 3 turns temp1
                                    // into temp2. Only an intermediate temp that has just been
                                    // consumed reaches this call; the original filePath, the
                                    // chain's first source, never does.
                                    CopyFileData.Delete(srcFilePath);
                                }

                                // テンプファイルパスへのアップデート
                                srcFilePath = updateFilePath;

                                // 新規テンプファイルを作り、アップデートファイルパスへ登録します
                                updateFilePath = Path.GetTempFileName();
                            }

                            // アップデートファイルを作成する
                            resultUpdate = CreateUpdateFile(br, srcFilePath, updateFilePath);
                        }

                        // ソースファイルパスがなくなり、且つ、元のファイルパスで無いとき
                        // テンプファイルを開放します
                        if (srcFilePath != String.Empty && srcFilePath != filePath)
                        {
                            // 使われなくなったテンプファイルを消す
                            CopyFileData.Delete(srcFilePath);
                        }

                        // コピーファイル情報
                        CopyFileData copyFileData = new CopyFileData(updateFilePath, filePath);

                        // コピーファイルデータに登録します
                        copyFileDataList.Add(copyFileData);

                        // リザルトが異常終了のとき
                        if (resultUpdate != UpdateResult.Success)
                        {
                            // リザルトを返します
                            return resultUpdate;
                        }

                        // テスト
                        FileData testFileData = new FileData(updateFilePath);
                        // The last output must match the wanted fingerprint. It was already added
                        // to copyFileDataList, so the DeleteFile pass in UpdateProc covers it on
                        // this failure as well as on success.
                        if (testFileData.CRC != crc 
                            || testFileData.CheckSum != checkSum
                            || testFileData.Size != size)
                        {
                            // アップデートファイルが不正だとみなし、失敗とします
                            return UpdateResult.BreakUpdateFile;
                        }
                    }
                }
            }

            // キャンセルするとき
            if (backgroundWorker1.CancellationPending)
            {
                // アップデートをキャンセルします
                return UpdateResult.Cancel;
            }

            // Reached when every file was skipped, rebuilt and verified, or left unchanged after
            // the user answered Yes to an unmatched file.
            return UpdateResult.Success;
        }

        // フォルダパスを読み込む
        private UpdateResult ReadFolderPath(BinaryReader br, ref string srcFolderPath)
        {
            // フォルダ検索方式
            switch ((FolderSearchType)br.ReadByte())
            {
                // レジストリのとき
                case FolderSearchType.Registry:
                    {
                        // ルートレジストリを取得します
                        RegistryKey rootRegistry;

                        // The record is a root type byte followed by a string holding the subkey
                        // path and value name. Any root byte outside the seven listed types makes
                        // the file invalid.
                        switch ((RootRegistryType)br.ReadByte())
                        {
                            case RootRegistryType.ClassesRoot:
                                rootRegistry = Registry.ClassesRoot; break;
                            case RootRegistryType.CurrentConfig:
                                rootRegistry = Registry.CurrentConfig; break;
                            case RootRegistryType.CurrentUser:
                                rootRegistry = Registry.CurrentUser; break;
                            case RootRegistryType.DynData:
                                rootRegistry = Registry.DynData; break;
                            case RootRegistryType.LocalMachine:
                                rootRegistry = Registry.LocalMachine; break;
                            case RootRegistryType.PerformanceData:
                                rootRegistry = Registry.PerformanceData; break;
                            case RootRegistryType.Users:
                                rootRegistry = Registry.Users; break;

                            // 定義外のとき
                            default:
                                return UpdateResult.BreakUpdateFile;
                        }

                        // レジストリパスを読み込みます                  
                        string registryPath = ReadString(br);

                        // レジストリパスから名称と値名称を分割します
                        int lastRankIndex = registryPath.LastIndexOf('\\');

                        // レジストリ最後のランクを見つけられなかったとき
                        if (0 > lastRankIndex)
                        {
                            // アップデートファイルが不正と判断し失敗とします
                            return UpdateResult.BreakUpdateFile;
                        }

                        // レジストリを検索します
                        RegistryKey registry = rootRegistry.OpenSubKey(
                            registryPath.Substring(0, lastRankIndex));

                        // レジストリが見つかったとき
                        if (registry != null)
                        {
                            // レジストリ値を取得します
                            object value = registry.GetValue(
                                registryPath.Substring(lastRankIndex + 1), String.Empty);

                            // 文字列であるとき
                            if (value is string)
                            {
                                // レジストリパスを返します
                                srcFolderPath = value as string;
                            }

                            // レジストリを閉じます
                            registry.Close();
                        }
                        // The path is split at its last backslash, so
                        // Software\Vendor\Tool\InstallDir gives key Software\Vendor\Tool and value
                        // InstallDir, and the key is opened read-only. A missing value yields the
                        // String.Empty default, and a non-string value is ignored. Either way, and
                        // when the key is missing, the caller's empty start remains the
                        // suggestion.
                        break;
                    }

                // マイドキュメントフォルダのとき
                case FolderSearchType.MyDocument:
                    {
                        // ドキュメントからの相対フォルダを読み込みます
                        string relPath = ReadString(br);

                        // ドキュメントフォルダを取得します
                        srcFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                        // フォルダが空文字でないとき
                        if (relPath != String.Empty)
                        {
                            // ドキュメントフォルダとの相対フォルダを繋げます
                            srcFolderPath += Path.DirectorySeparatorChar + relPath;
                        }
                        // The folder is the user's Documents folder, with the stored relative path
                        // appended after one separator when that path is not empty.
                        break;
                    }

                // ファイルのとき
                case FolderSearchType.FixedFolderPath:
                    {
                        // フォルダパスを読み込みます
                        srcFolderPath = ReadString(br);
                        break;
                    }

                // 定義外のとき
                default:
                    // アップデートファイルが不正と判断し失敗とします
                    return UpdateResult.BreakUpdateFile;
            }
            // Only the suggested folder is decided here; the user can still change it in
            // SelectFolderForm.
            return UpdateResult.Success;
        }

        // フォルダ選択フォームを開く
        private string OpenSelectFolderForm(SelectFolderForm selectFolderForm)
        {
            // フォームをモーダルで開きOKのとき
            if (selectFolderForm.ShowDialog(this) == DialogResult.OK)
            {
                // フォルダパスを返します
                return selectFolderForm.FolderPath;
            }

            // 空のパスを返します
            return String.Empty;
        }

        // コンテンツを更新する
        private UpdateResult UpdateContentItem(BinaryReader br, List<CopyFileData> copyFileDataList)
        {
            // コンテンツ名
            string contentName = ReadString(br);

            // コンテンツ注釈
            string comment = ReadString(br);

            // ミューテックス
            Mutex mutex;

            // アップデート実行確認
            UpdateResult result = CheckRun(br, out mutex);

            // リザルトが正常終了でないとき
            if (result != UpdateResult.Success)
            {
                // リザルトを返します
                return result;
            }

            // コンテンツのサイズ
            long contentSize = br.ReadInt64();

            // メッセージを表示して、ユーザーからフォルダの取得してよいか確認をとります
            if (InvokeOpenMessageBox(string.Format(Properties.Resources.UpdateInformFormat
                , contentName), MessageBoxButtons.YesNo, MessageBoxIcon.Question
                , MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                // Starts empty so that a registry lookup that finds nothing leaves the folder
                // dialog without a suggestion.
                string srcFolderPath = String.Empty;

                // フォルダパスを読み込みます
                result = ReadFolderPath(br, ref srcFolderPath);

                // リザルトが正常終了でないとき
                if (result != UpdateResult.Success)
                {
                    // ミューテックスがあったとき
                    if (mutex != null)
                    {
                        // ミューテックスを開放します
                        mutex.ReleaseMutex();
                        // Mutex ownership belongs to a thread. This release and those below work
                        // because CheckRun created the mutex on this same worker thread.
                        mutex.Close();
                    }

                    // リザルトを返します
                    return result;
                }

                // フォルダ選択フォームを設定します
                SelectFolderForm selectFolderForm = new SelectFolderForm();

                // 説明文
                string description;

                // コンテンツ注釈が無いとき
                if (comment == String.Empty)
                {
                    // 対象フォルダを検索通知を表示するものとします
                    description = Properties.Resources.SelectDataFolderInformFormat;
                }
                else
                {
                    // 実行ファイルフォルダを検索通知を表示するものとします
                    description = Properties.Resources.SelectExeFolderInformFormat;
                }
                // Both resource formats receive the content name as argument 0 and the comment as
                // argument 1. An empty comment selects the data-folder text, and any other comment
                // selects the executable-folder text.
                selectFolderForm.Info = string.Format(description, contentName, comment);

                // フォルダパスを推奨にします
                selectFolderForm.FolderPath = srcFolderPath;

                // フォルダパスを確認します
                // メソッドデリゲートを作ります
                OpenSelectFolderFormDelegate openSelectFolderFormDelegate = OpenSelectFolderForm; 

                // フォームをモーダルで開きフォルダ名称を取得します
                string folderPath = this.Invoke(openSelectFolderFormDelegate
                        , new object[] { selectFolderForm }) as string;

                // フォルダパスが無効なとき
                if (folderPath == String.Empty)
                {
                    // OpenSelectFolderForm returns an empty path whenever the dialog is not closed
                    // with OK. This part's file list is then left unread, which does not matter
                    // because Cancel ends the whole update.
                    result = UpdateResult.Cancel;
                }
                else
                {
                    // コンテンツ情報を取り込みます
                    result = UpdateContentItem(br, folderPath, copyFileDataList);
                }

                // ミューテックスがあったとき
                if (mutex != null)
                {
                    // 念のため保持します
                    GC.KeepAlive(mutex);

                    // ミューテックスを開放します
                    mutex.ReleaseMutex();
                    mutex.Close();
                }
                return result;
            }
            else
            {
                // ミューテックスがあったとき
                if (mutex != null)
                {
                    // 念のため保持します
                    GC.KeepAlive(mutex);

                    // ミューテックスを開放します
                    mutex.ReleaseMutex();
                    // A declined part is skipped by advancing contentSize bytes. That count must
                    // cover the folder record and the whole file list, so that the stream lands on
                    // the next part's name.
                    mutex.Close();
                }

                // バイナリ位置をコンテンツ情報以降にします
                br.BaseStream.Position += contentSize;

                // 回ります回ります♪
                SetUpdateProcCount(br);

                // 成功終了します
                return UpdateResult.Success;
            }
        }

        // キャンセルボタンを無効にする
        private void DisableCancel()
        {
            // 無効にします
            cancelButton.Enabled = false;
        }

        // アップデート
        private UpdateResult Update(BinaryReader br, List<CopyFileData> copyFileDataList)
        {
            // アップデートファイルタイプ
            string updateFileType = new string(br.ReadChars(3));

            // ファイルのタイプ
            if (updateFileType != "SBU")
            {
                // アップデートファイルが不正と判断し失敗とします
                return UpdateResult.BreakUpdateFile;
            }

            // アップデートファイルバージョン
            switch (br.ReadByte())
            {
                // バージョン2のアップデートファイルのとき    
                case 2:
                    {
                        // アップデートファイル全体のサイズ
                        long size = br.ReadInt64();

                        // ファイルの全体のサイズが不整合なとき
                        if (size != br.BaseStream.Length)
                        {
                            // アップデートファイルが不正と判断し失敗とします
                            return UpdateResult.BreakUpdateFile;
                        }

                        // 内包する部品数
                        ushort partCount = br.ReadUInt16();

                        // The header is three characters read with the reader's default UTF-8
                        // decoding, which must spell SBU, then a version byte that must be 2, then
                        // an Int64 equal to the real file length. The parts follow one after
                        // another, and the loop stops early when cancellation is pending.
                        for (ushort i = 0; i < partCount && !backgroundWorker1.CancellationPending; i++)
                        {
                            // コンテンツを更新
                            UpdateResult result = UpdateContentItem(br, copyFileDataList);

                            // エラーならば
                            if (result != UpdateResult.Success)
                            {
                                // エラーを返す
                                return result;
                            }
                        }
                        // After the last part the cancel button is disabled before Success is
                        // returned, since only the copy stage in UpdateProc remains.
                        break;
                    }

                // 未対応バージョンのファイルのとき
                default:
                    // アップデートファイルが不正と判断し失敗とします
                    return UpdateResult.BreakUpdateFile;
            }

            // バーを動かす
            SetUpdateProcCount(br);

            // キャンセルするとき
            if (backgroundWorker1.CancellationPending)
            {
                // キャンセルとします
                return UpdateResult.Cancel;
            }

            // 他のスレッドからキャンセルを無効化します
            InvokeDisableCancel();

            // 何もなかったとき正常終了とみなします
            return UpdateResult.Success;
        }

        // コピーファイルする
        private bool CopyFile(List<CopyFileData> copyFileDataList)
        {
            // Calls Copy in list order and stops at the first one returning false, so later items
            // are not attempted.
            foreach (CopyFileData copyFileData in copyFileDataList)
            {
                // ファイルのコピーに失敗したとき
                if (false == copyFileData.Copy())
                {
                    // 失敗とします
                    return false;
                }
            }
            return true;
        }

        // コピーファイルを削除する
        private void DeleteFile(List<CopyFileData> copyFileDataList)
        {
            // Runs Delete on every item, whether the update succeeded, failed or was cancelled.
            foreach (CopyFileData copyFileData in copyFileDataList)
            {
                // ファイルを削除します
                copyFileData.Delete();
            }
        }

        // アップデート処理
        private ResultData UpdateProc()
        {
            // アップデートファイルパス
            string updateFilePath = Path.GetDirectoryName(Application.ExecutablePath) 
                + Path.DirectorySeparatorChar + "Update.dat";
                
            // アップデートファイルを開きます
            BinaryReader br;
            try
            {
                // Any open failure, such as a missing Update.dat, becomes an error message holding
                // the exception text, and nothing else runs.
                br = new BinaryReader(File.OpenRead(updateFilePath));
            }
            catch (Exception e)
            {
                // エラー メッセージ
                return new ResultData(string.Format(Properties.Resources.NotFoundUpdateFile, e.Message)
                    , MessageBoxIcon.Error);
            }

            // コピーファイル情報
            List<CopyFileData> copyFileDataList = new List<CopyFileData>();

            // リザルトメッセージ文
            string msg;

            // アップデートをします
            switch (Update(br, copyFileDataList))
            {
                // 成功のとき
                case UpdateResult.Success: 
                    // ファイルのコピーに成功したとき
                    if (CopyFile(copyFileDataList))
                    {
                        // On Success the list holds only rebuilt and verified files. An empty list
                        // therefore means every file was already current or was left unchanged by
                        // the user.
                        if (0 < copyFileDataList.Count)
                        {
                            msg = Properties.Resources.UpdateSuccess;
                        }
                        else
                        {
                            msg = Properties.Resources.UpdateEnd;
                        }
                    }
                    else
                    {
                        // Reached when a Copy returned false; the rebuilt files are still deleted
                        // below.
                        msg = Properties.Resources.UpdateFailure; 
                    }
                    break;

                // キャンセルのとき
                case UpdateResult.Cancel:
                    msg = Properties.Resources.UpdateCancel;
                    break;

                // Covers BreakUpdateFile, the only other result.
                default:
                    msg = Properties.Resources.UpdateFailure;
                    break;
            }

            // アップデートファイルを閉じます
            br.Close();

            // インプレースアップデート結果の有無に関わらず、コピーファイルを消します
            DeleteFile(copyFileDataList);

            // Every outcome that reaches here, including failure and cancel, is shown with the
            // Information icon. Only an open failure or an exception in the worker gets Error.
            return new ResultData(msg, MessageBoxIcon.Information);
        }

        // 非同期処理の処理をするワーカーを使ったプログラム
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // アップデートして、結果を返します
            e.Result = UpdateProc();
        }

        // 進捗状況が変わったとき
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // バーのパーセントを数字にします
            progressBar1.Value = e.ProgressPercentage;
        }

        // 非同期処理が終了したとき
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ResultData result;

            // 非同期処理で例外が発生したとき
            if (e.Error != null)
            {
                // 失敗とします
                result = new ResultData(Properties.Resources.UpdateFailure, MessageBoxIcon.Error);
            }
            else
            {
                // Error is checked first because reading e.Result after the worker threw raises an
                // exception.
                result = e.Result as ResultData;
            }

            // IsBusy is already false when this event runs, so Form1_FormClosing lets the Close
            // below through.
            OpenMessageBox(result.Message, result.Icon);

            // フォームを閉じます
            Close();
        }

        // クリックしたとき
        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Setting pause makes the worker spin in WaitPause, which SetUpdateProcCount and each
            // CopyBinary chunk check, while the question is open. Esc also clicks this button,
            // because it is the form's CancelButton.
            pause = true;

            // 終了しますか？メッセージを表示
            if (OpenMessageBox(Properties.Resources.CancelInform, MessageBoxButtons.YesNo
                , MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                // 非同期処理をキャンセルします
                backgroundWorker1.CancelAsync();
            }

            // The worker resumes either way. After Yes, it sees CancellationPending at its next
            // check and unwinds with Cancel.
            pause = false;
        }

        // 終了している最中
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // 非同期処理しているとき終了できない様にします
            e.Cancel = backgroundWorker1.IsBusy;
        }
    }
}
