/*
 * Modal dialog that shows an explanation and an editable folder path, and lets the user pick the
 * folder through a browse dialog. It closes through the buttons' DialogResult values. Info and
 * FolderPath read and write the label and text box directly, so a caller sets them before showing
 * the dialog and reads FolderPath after OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UpdateNET
{
    // フォルダ選択フォーム
    public class SelectFolderForm : Form
    {
        // コントロール
        private System.ComponentModel.IContainer components = null;
        private Label infoLabel;
        private TextBox folderPathTextBox;
        private Button browseButton;
        private Button okButton;
        private Button cancelButton;
        private FolderBrowserDialog folderBrowserDialog1;

        // 説明文
        public string Info
        {
            get { return this.infoLabel.Text; }
            set { this.infoLabel.Text = value; }
        }

        // フォルダパス
        public string FolderPath
        {
            get { return this.folderPathTextBox.Text; }
            set { this.folderPathTextBox.Text = value; }
        }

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
            this.infoLabel = new Label();
            this.folderPathTextBox = new TextBox();
            this.browseButton = new Button();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.folderBrowserDialog1 = new FolderBrowserDialog();
            this.SuspendLayout();
            // 
            // infoLabel
            // 
            this.infoLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.infoLabel.Location = new Point(12, 9);
            this.infoLabel.Name = "infoLabel";
            this.infoLabel.Size = new Size(370, 48);
            this.infoLabel.TabIndex = 0;
            // 
            // folderPathTextBox
            // 
            this.folderPathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.folderPathTextBox.Location = new Point(12, 62);
            this.folderPathTextBox.Name = "folderPathTextBox";
            this.folderPathTextBox.Size = new Size(289, 19);
            this.folderPathTextBox.TabIndex = 1;
            // 
            // browseButton
            // 
            this.browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.browseButton.Location = new Point(307, 60);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new Size(75, 23);
            this.browseButton.TabIndex = 2;
            this.browseButton.Text = "参照...";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new EventHandler(this.browseButton_Click);
            // 
            // okButton
            // 
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(226, 95);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(307, 95);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "キャンセル";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // SelectFolderForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(394, 130);
            this.Controls.Add(this.infoLabel);
            this.Controls.Add(this.folderPathTextBox);
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectFolderForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "フォルダの選択";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Enter and Escape act as OK and Cancel because InitializeComponent sets AcceptButton and
        /// CancelButton. The buttons close the dialog through their DialogResult, with no click
        /// handlers.
        /// </summary>
        public SelectFolderForm()
        {
            InitializeComponent();
        }

        // 参照ボタンをクリックしたとき
        private void browseButton_Click(object sender, EventArgs e)
        {
            // 今のフォルダパスから選び始めます
            this.folderBrowserDialog1.SelectedPath = this.FolderPath;

            // フォルダを選んでOKのとき
            if (this.folderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
            {
                // 選んだフォルダパスにします
                this.FolderPath = this.folderBrowserDialog1.SelectedPath;
            }
        }
    }
}
