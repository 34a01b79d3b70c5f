using System;
using System.IO;
using System.Windows.Forms;

namespace PclInstaller
{
    // 程序入口：没同意过就先弹用户协议，然后打开制作人窗口
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (!File.Exists(Core.AgreementRecordPath()))
            {
                using (var agreement = new AgreementForm(true))
                {
                    if (!Agree(agreement, agreement.ShowDialog())) return;   // 不同意就退出
                }
            }

            using (var credits = new CreditsForm())
            {
                credits.OnCheckUpdate = () => MessageBox.Show(credits, Core.CheckUpdate(), "检查更新",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // 关闭按钮靠 DialogResult 关窗，只对模态窗口有效，所以用 ShowDialog
                credits.ShowDialog();
            }
        }

        /// <summary>
        /// Saves the agreement record when the agreement form was closed by agreeing. As the form's
        /// note asks, both the dialog result and Agreed are checked.
        /// </summary>
        internal static bool Agree(AgreementForm agreement, DialogResult result)
        {
            if (result != DialogResult.OK || !agreement.Agreed) return false;
            string record = Core.AgreementRecordPath();
            Directory.CreateDirectory(Path.GetDirectoryName(record));
            File.WriteAllText(record, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return true;
        }
    }
}
