/*
 * Modal WinForms dialogs that show long read-only texts from Core (user agreement, disclaimer,
 * credits and the embedded source) and let the user save some of them to disk. CreditsForm is the
 * hub: its buttons open AgreementForm in view-only mode, SourceForm and DisclaimerForm as child
 * dialogs, and AgreementForm can open DisclaimerForm too; each child is disposed as soon as
 * ShowDialog returns. The agreement, disclaimer and source dialogs place their buttons first and
 * size the text box last, so it fills the gap between the hint label and the bottom button row. In
 * first-run mode AgreementForm reports the user's choice through its Agreed field and its dialog
 * result, and CreditsForm leaves update checking to whatever Action the caller stores in
 * OnCheckUpdate.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace PclInstaller
{
    #region 薄界面
    // 第一次打开时（或想重看）看的用户协议
    public class AgreementForm : Form
    {
        /// <summary>
        /// Set to true only by the agree button's Click, which Enter also triggers because that
        /// button is the AcceptButton; the decline button, Esc or the title-bar close all leave it
        /// false, so callers should check this rather than assume a choice was made.
        /// </summary>
        public bool Agreed;   // true 表示已经同意了
        /// <summary>
        /// firstRun picks the button set: agree plus decline for the first launch, or a single
        /// close button when the agreement is only being re-read.
        /// </summary>
        public AgreementForm(bool firstRun)
        {
            string _defaultFont = Core.PickFontFamily();
            Text            = firstRun ? "用户协议与免责声明（请阅读后选择）" : "用户协议与免责声明";
            ClientSize      = new Size(760, 560);
            StartPosition   = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox     = false;
            MaximizeBox     = true;     // 允许最大化和缩放
            Font            = new Font(_defaultFont, 9.5f);
            MinimumSize     = new Size(620, 420);
            AutoScaleMode   = AutoScaleMode.Dpi;
            // Coordinates below are written in 96-DPI pixels, and with Dpi scaling WinForms scales
            // them to the screen's real DPI, so the fixed numbers stay proportional on high-DPI
            // displays.
            AutoScaleDimensions = new SizeF(96f, 96f); // 与设计值同等计算

            // 最上方说明
            var hint       = new Label();
            hint.Text      = firstRun
                ? "使用本软件前，请先阅读下面的用户协议与免责声明。同意后才能继续使用："
                : "以下是本软件的用户协议与免责声明全文：";
            hint.Location  = new Point(14, 12);
            hint.AutoSize  = true;
            // A height of 0 means no height limit, so the auto-sized label wraps at 720 px and
            // grows downward instead of running off to the right.
            hint.MaximumSize = new Size(720, 0);
            Controls.Add(hint);

            // 主体协议文本（上下滚动 + 可以全选）
            var body          = new TextBox();
            body.Multiline    = true;
            body.ReadOnly     = true;
            body.ScrollBars   = ScrollBars.Vertical;   // 超出了自己滚，别撑窗口
            body.WordWrap     = true;
            body.HideSelection = true;
            body.Font         = new Font(_defaultFont, 9.5f);
            // CRLF is first collapsed to LF so existing CRLF pairs don't become CR CR LF, then
            // every LF becomes CRLF, which a multiline TextBox needs to break lines; e.g.
            // "a\r\nb\nc" -> "a\nb\nc" -> "a\r\nb\r\nc".
            body.Text         = Core.AgreementText.Replace("\r\n", "\n").Replace("\n", "\r\n");  // 换行统一一下
            body.SelectionStart  = 0;
            body.SelectionLength = 0;     // 光标放到最上面，免得默认选中了
            body.Location     = new Point(14, hint.Bottom + 10);
            body.Anchor       = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(body);

            // 下面那排按钮（跟着窗口底部走）
            var btnDisc = new Button();
            btnDisc.Text     = "查看免责协议";
            btnDisc.Size     = new Size(130, 32);
            // 560 - 44 = 516, so a 32 px button leaves a 12 px margin under the row; the bottom
            // anchor keeps that margin while resizing.
            btnDisc.Location = new Point(14, ClientSize.Height - 44);
            btnDisc.Anchor   = AnchorStyles.Bottom | AnchorStyles.Left;
            btnDisc.Click   += (s, e) =>
            {
                var disc = new DisclaimerForm();
                disc.ShowDialog(this);
                disc.Dispose();
            };
            Controls.Add(btnDisc);

            if (firstRun)
            {
                var btnYes      = new Button();
                btnYes.Text     = "同意并继续";
                btnYes.Size     = new Size(140, 32);
                // x = 760 - 14 - 140 - 10 - 130 = 466, so this 140 px button ends at 606, 10 px
                // left of the decline button that starts at 616.
                btnYes.Location = new Point(ClientSize.Width - 14 - 140 - 10 - 130, ClientSize.Height - 44);
                btnYes.Anchor   = AnchorStyles.Bottom | AnchorStyles.Right;
                btnYes.DialogResult = DialogResult.OK;
                // DialogResult.OK closes the modal dialog after this click, so Agreed is already
                // true by the time ShowDialog returns to the caller.
                btnYes.Click   += (s, e) => { Agreed = true; };
                Controls.Add(btnYes);
                AcceptButton    = btnYes;

                var btnNo      = new Button();
                btnNo.Text     = "不同意并退出";
                btnNo.Size     = new Size(130, 32);
                btnNo.Location = new Point(ClientSize.Width - 14 - 130, ClientSize.Height - 44);
                btnNo.Anchor   = AnchorStyles.Bottom | AnchorStyles.Right;
                btnNo.DialogResult = DialogResult.Cancel;
                Controls.Add(btnNo);
                // Esc maps to this button, so pressing it counts as declining and Agreed stays
                // false.
                CancelButton   = btnNo;
            }
            else
            {
                var btnClose      = new Button();
                btnClose.Text     = "关闭";
                btnClose.Size     = new Size(110, 32);
                btnClose.Location = new Point(ClientSize.Width - 14 - 110, ClientSize.Height - 44);
                btnClose.Anchor   = AnchorStyles.Bottom | AnchorStyles.Right;
                btnClose.DialogResult = DialogResult.OK;
                Controls.Add(btnClose);
                AcceptButton = btnClose;
                // In view-only mode Enter and Esc both just close the window.
                CancelButton = btnClose;
            }

            // This has to come after the buttons exist because the height depends on btnDisc.Top;
            // width is 760 - 28 = 732, and if the label ended at y=30 the body would start at 40
            // and be 516 - 10 - 40 = 466 px tall, after which the four-side anchor keeps it
            // stretched.
            body.Size        = new Size(ClientSize.Width - 14 - 14, btnDisc.Top - 10 - body.Top);
            // Focus starts on the default button rather than in the text box, so Enter acts at
            // once (agree on first run, close otherwise).
            ActiveControl    = (Control)AcceptButton;
        }
    }

    /// <summary>
    /// 免责协议
    /// </summary>
    public class DisclaimerForm : Form
    {
        /// <summary>
        /// Same layout as the agreement dialog, but centred on whichever window opened it, since it
        /// is shown from both AgreementForm and CreditsForm.
        /// </summary>
        public DisclaimerForm()
        {
            string _defaultFont = Core.PickFontFamily();
            Text            = "免责协议";
            ClientSize      = new Size(760, 560);
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox     = false;
            MaximizeBox     = true;      // 窗口：免责协议也是长文本，可放大缩小
            MinimumSize     = new Size(600, 400);
            AutoScaleMode   = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f); // 与设计值同等计算
            Font            = new Font(_defaultFont, 9.5f);

            var hint       = new Label();
            hint.Text      = "下面是本软件的免责协议全文，请仔细阅读：";
            hint.Location  = new Point(14, 12);
            hint.AutoSize  = true;
            hint.MaximumSize = new Size(720, 0);
            Controls.Add(hint);

            var body          = new TextBox();
            body.Multiline    = true;
            body.ReadOnly     = true;
            body.ScrollBars   = ScrollBars.Vertical;
            body.WordWrap     = true;
            body.HideSelection = true;
            body.Font         = new Font(_defaultFont, 9.5f);
            // Same CRLF normalisation as the agreement body; only the displayed copy is changed.
            body.Text         = Core.DisclaimerText.Replace("\r\n", "\n").Replace("\n", "\r\n");
            body.SelectionStart  = 0;
            body.SelectionLength = 0;
            body.Location     = new Point(14, hint.Bottom + 10);
            body.Anchor       = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(body);

            // 底部按钮
            var btnSave       = new Button();
            btnSave.Text      = "保存为文件";
            btnSave.Size      = new Size(120, 32);
            btnSave.Location  = new Point(14, ClientSize.Height - 44);
            btnSave.Anchor    = AnchorStyles.Bottom | AnchorStyles.Left;
            // The file gets Core.DisclaimerText as stored, not the normalised text from the box,
            // written as UTF-8 (Encoding.UTF8 writes a BOM); any write error is caught and
            // reported, and the dialog stays open.
            btnSave.Click    += (s, e) =>
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.FileName       = "免责协议.txt";
                dlg.Filter         = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                // Cancelling the save dialog writes nothing and shows no message.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    File.WriteAllText(dlg.FileName, Core.DisclaimerText, System.Text.Encoding.UTF8);
                    MessageBox.Show(this, "已保存到：\r\n" + dlg.FileName, "保存成功",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "保存失败：" + ex.Message, "失败",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            Controls.Add(btnSave);

            var btnClose      = new Button();
            btnClose.Text     = "关闭";
            btnClose.Size     = new Size(110, 32);
            btnClose.Location = new Point(ClientSize.Width - 14 - 110, ClientSize.Height - 44);
            btnClose.Anchor   = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.OK;
            Controls.Add(btnClose);
            AcceptButton = btnClose;
            CancelButton = btnClose;
            ActiveControl = btnClose;
            // 文本区域铺满上方剩余空间
            body.Size = new Size(ClientSize.Width - 14 - 14, btnClose.Top - 10 - body.Top);
        }
    }

    /// <summary>
    /// 查看本程序内置的源代码
    /// </summary>
    public class SourceForm : Form
    {
        /// <summary>
        /// The source is loaded once per window; an empty result switches the hint text and
        /// disables saving.
        /// </summary>
        public SourceForm()
        {
            string _defaultFont = Core.PickFontFamily();
            Text          = "源代码（C# 单文件，就是本程序全部代码）";
            ClientSize    = new Size(820, 600);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox   = false;
            MaximizeBox   = true;   // 源代码很长，允许最大化看整段
            MinimumSize   = new Size(520, 360);
            Font          = new Font(_defaultFont, 9.5f);
            AutoScaleMode  = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            string src = Core.LoadEmbeddedSource();

            var hint      = new Label();
            // The count is src.Length in UTF-16 chars before newline normalisation, so it can
            // differ from the length of the text shown in the box.
            hint.Text     = src.Length > 0
                ? "下面是本程序的内置源代码（共 " + src.Length + " 个字符）。你可以直接看、也可以“保存为文件”。"
                : "这个版本没有内置源代码。";
            hint.Location = new Point(12, 10);
            hint.AutoSize = true;
            // 820 - 24 = 796 px wrap width, matching the 12 px margins on each side.
            hint.MaximumSize = new Size(ClientSize.Width - 24, 0);
            Controls.Add(hint);

            // 多行只读文本框（支持全选复制，宽度够就不换行）
            var body        = new TextBox();
            body.Multiline   = true;
            body.ReadOnly    = true;
            // WordWrap off plus both scroll bars keeps long code lines on one line with horizontal
            // scrolling; with wrapping on the horizontal bar would never appear.
            body.WordWrap    = false;
            body.ScrollBars  = ScrollBars.Both;
            body.HideSelection = true;
            body.Font        = new Font(PickMonoFont(), 9.0f);
            body.Text        = src.Replace("\r\n", "\n").Replace("\n", "\r\n");
            body.SelectionStart  = 0;
            body.SelectionLength = 0;
            body.Location    = new Point(12, hint.Bottom + 8);
            body.Anchor      = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(body);

            // 保存按钮
            var btnSave       = new Button();
            btnSave.Text      = "保存为文件";
            btnSave.Size      = new Size(120, 32);
            btnSave.Location  = new Point(12, ClientSize.Height - 44);
            btnSave.Anchor    = AnchorStyles.Bottom | AnchorStyles.Left;
            // Nothing to save when no source is embedded, so the button is greyed out rather than
            // writing an empty file.
            btnSave.Enabled   = src.Length > 0;
            btnSave.Click    += (s, e) =>
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.FileName   = "PCL一键安装助手-源代码.cs";
                dlg.Filter     = "C# 源代码 (*.cs)|*.cs|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Saves the loaded text unchanged, not the CRLF-normalised copy in the box, as
                    // UTF-8 with BOM.
                    File.WriteAllText(dlg.FileName, src, System.Text.Encoding.UTF8);
                    MessageBox.Show(this, "已保存到：\r\n" + dlg.FileName, "保存成功",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "保存失败：" + ex.Message, "失败",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            Controls.Add(btnSave);

            var btnClose       = new Button();
            btnClose.Text      = "关闭";
            btnClose.Size      = new Size(100, 32);
            btnClose.Location  = new Point(ClientSize.Width - 12 - 100, ClientSize.Height - 44);
            btnClose.Anchor    = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.OK;
            Controls.Add(btnClose);
            AcceptButton   = btnClose;
            CancelButton   = btnClose;
            ActiveControl  = btnClose;

            // Width 820 - 24 = 796; the height runs from the body's top down to 8 px above the
            // button row.
            body.Size = new Size(ClientSize.Width - 24, btnClose.Top - 8 - body.Top);
        }

        /// <summary>
        /// Tries the names in order and returns the first that really resolves. GDI+ falls back to
        /// another family instead of throwing when a font is missing, so the probe's Name is
        /// compared with the requested name, ignoring case, to catch that substitution; a
        /// construction exception just moves on to the next name, and if none match it returns
        /// Core.PickFontFamily().
        /// </summary>
        private static string PickMonoFont()
        {
            string[] candidates = new string[] {
                "Consolas", "Courier New", "Lucida Console", "Courier"
            };
            foreach (string name in candidates)
            {
                try
                {
                    Font probe = new Font(name, 9.0f);
                    bool resolved = string.Equals(probe.Name, name, StringComparison.OrdinalIgnoreCase);
                    // The probe exists only to read its resolved name, so its GDI handle is
                    // released at once.
                    probe.Dispose();
                    if (resolved) return name;
                }
                catch { }
            }
            return Core.PickFontFamily();
        }
    }

    // 制作人窗口：显示制作人信息，并可打开用户协议、源代码、免责协议，清除本机记录或检查更新
    public class CreditsForm : Form
    {
        // 点“检查更新”时调用的动作
        public Action OnCheckUpdate;

        public CreditsForm()
        {
            string _defaultFont = Core.PickFontFamily();
            Text            = "制作人";
            // 920 px fits the five left buttons, which end at 596 + 130 = 726, plus the close
            // button at 920 - 16 - 100 = 804.
            ClientSize      = new Size(920, 440);
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox     = true;
            MinimizeBox     = false;
            // The minimum width stops the right-anchored close button from sliding over the
            // left-anchored row, which ends at x=726.
            MinimumSize     = new Size(900, 320);
            Font            = new Font(_defaultFont, 10f);
            AutoScaleMode   = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            var intro       = new TextBox();
            intro.Multiline = true;
            intro.ReadOnly  = true;
            intro.ScrollBars = ScrollBars.Vertical;
            intro.WordWrap  = true;
            // With no border and the control background colour, the box reads like a label but
            // still scrolls and allows selecting and copying.
            intro.BorderStyle = BorderStyle.None;
            intro.BackColor = SystemColors.Control;
            intro.HideSelection = true;
            intro.Text      = Core.CreditsText.Replace("\r\n", "\n").Replace("\n", "\r\n");
            intro.SelectionStart  = 0;
            intro.SelectionLength = 0;
            intro.Location  = new Point(16, 14);
            // Height 440 - 14 - 44 - 14 = 368, so the text ends at y=382, 14 px above the button
            // row at 396; width 920 - 32 = 888.
            intro.Size      = new Size(ClientSize.Width - 32, ClientSize.Height - 14 - 44 - 14);
            intro.Anchor    = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(intro);

            var btnAgree       = new Button();
            btnAgree.Text      = "查看用户协议";
            btnAgree.Size      = new Size(150, 32);
            btnAgree.Location  = new Point(16, ClientSize.Height - 44);
            btnAgree.Anchor    = AnchorStyles.Bottom | AnchorStyles.Left;
            btnAgree.Click    += (s, e) =>
            {
                // View-only mode with a single close button; Agreed is never read here, so
                // re-reading cannot change the stored consent.
                var agreement = new AgreementForm(false);
                agreement.ShowDialog(this);
                agreement.Dispose();
            };
            Controls.Add(btnAgree);

            var btnSource = new Button();
            btnSource.Text     = "查看源代码";
            btnSource.Size     = new Size(130, 32);
            btnSource.Location = new Point(176, ClientSize.Height - 44);
            btnSource.Anchor   = AnchorStyles.Bottom | AnchorStyles.Left;
            btnSource.Click   += (s, e) =>
            {
                var source = new SourceForm();
                source.ShowDialog(this);
                source.Dispose();
            };
            Controls.Add(btnSource);

            var btnDisc        = new Button();
            btnDisc.Text       = "查看免责协议";
            btnDisc.Size       = new Size(130, 32);
            btnDisc.Location   = new Point(316, ClientSize.Height - 44);
            btnDisc.Anchor     = AnchorStyles.Bottom | AnchorStyles.Left;
            btnDisc.Click     += (s, e) =>
            {
                var disc = new DisclaimerForm();
                disc.ShowDialog(this);
                disc.Dispose();
            };
            Controls.Add(btnDisc);

            var btnClear        = new Button();
            btnClear.Text       = "清除本机记录";
            btnClear.Size       = new Size(130, 32);
            btnClear.Location   = new Point(456, ClientSize.Height - 44);
            btnClear.Anchor     = AnchorStyles.Bottom | AnchorStyles.Left;
            btnClear.Click     += (s, e) =>
            {
                // Anything other than an explicit Yes, including closing the box, aborts without
                // deleting anything.
                if (MessageBox.Show(this,
                        "会删除：\r\n" +
                        "  · 安装日志和下载临时文件（%TEMP%\\PCL-Setup）\r\n" +
                        "  · 用户协议同意记录\r\n" +
                        "  · 本程序旁边的 .ini 配置（如果你改过）\r\n\r\n" +
                        "删除后下次打开会重新弹用户协议。\r\n" +
                        "（程序本身和已装好的 PCL 不受影响）\r\n\r\n" +
                        "确定清除吗？",
                        "清除本机记录",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
                // The message shown afterwards comes from this call. The ini deletion below adds
                // to it only when it fails.
                string msg     = Core.UninstallOwnData(true, true);
                // The ini is deleted only if it exists, so a missing file is not an error and adds
                // nothing to the message.
                string iniPath = Core.ConfigPath();
                try
                {
                    if (File.Exists(iniPath)) File.Delete(iniPath);
                }
                catch (Exception ex)
                {
                    // TrimEnd drops trailing whitespace and newlines from msg, so the failure note
                    // sits on the next line; the box below still uses the "已清除" title and the
                    // information icon.
                    msg = msg.TrimEnd() + "\r\n无法删除 .ini 配置：" + iniPath + "（" + ex.Message + "）";
                }
                MessageBox.Show(this, msg, "已清除",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            Controls.Add(btnClear);

            // 这个按钮点了调 OnCheckUpdate
            var btnUpdate        = new Button();
            btnUpdate.Text       = "检查更新";
            btnUpdate.Size       = new Size(130, 32);
            btnUpdate.Location   = new Point(596, ClientSize.Height - 44);
            btnUpdate.Anchor     = AnchorStyles.Bottom | AnchorStyles.Left;
            btnUpdate.Click     += (s, e) =>
            {
                // When the caller never assigns OnCheckUpdate the button does nothing; otherwise
                // the action runs on the UI thread while this form stays open.
                if (OnCheckUpdate != null) OnCheckUpdate();
            };
            Controls.Add(btnUpdate);

            var btnClose       = new Button();
            btnClose.Text      = "关闭";
            btnClose.Size      = new Size(100, 32);
            btnClose.Location  = new Point(ClientSize.Width - 16 - 100, ClientSize.Height - 44);
            btnClose.Anchor    = AnchorStyles.Bottom | AnchorStyles.Right;
            // Close is both AcceptButton and CancelButton, so Enter and Esc both dismiss the
            // window with OK.
            btnClose.DialogResult = DialogResult.OK;
            Controls.Add(btnClose);
            AcceptButton   = btnClose;
            CancelButton   = btnClose;
        }
    }
    #endregion
}
