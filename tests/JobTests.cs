/*
 * xUnit tests that drive the real forms and Core methods against shared machine state: the
 * PCL-Setup temp folder, the agreement record and the .ini beside the assembly. Each test gets a
 * fresh instance, so the constructor points the application-data folder at a new GUID-named temp
 * path, and Dispose clears all three places. The update tests run an HttpListener on a free
 * loopback port that serves queued answers, one for each CheckUpdate call, in order.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace PclInstaller.Tests
{
    // 每个 JOBS.md 里的任务一个测试，再加上它们依赖的出错分支
    public class JobTests : IDisposable
    {
        private readonly string _appData =
            Path.Combine(Path.GetTempPath(), "PclInstaller.Tests." + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            // Under Mono the application-data folder follows XDG_CONFIG_HOME, so the agreement
            // record goes to a temporary place instead of the user's own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        }

        public void Dispose()
        {
            // File.Delete does not throw when the .ini was never written. UninstallOwnData also
            // removes the real temp PCL-Setup folder that J6 seeds.
            File.Delete(Core.ConfigPath());
            Core.UninstallOwnData(true, true);
            if (Directory.Exists(_appData)) Directory.Delete(_appData, true);
        }

        private static T[] ControlsOf<T>(Form form) where T : Control
        {
            return form.Controls.OfType<T>().ToArray();
        }

        private static string Normalized(string text)
        {
            // Every line break becomes CRLF. CRLF is collapsed to LF first so it is not doubled:
            // both "a\nb" and "a\r\nb" end up as "a\r\nb".
            return text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        [Fact]
        public void J1_AgreeingSavesTheRecordAndDecliningSavesNothing()
        {
            using (var declined = new AgreementForm(true))
            {
                // PerformClick only raises Click on a control that can be selected, which needs a
                // visible form, so the form is shown before the click.
                declined.Show();
                ((Button)declined.CancelButton).PerformClick();
                Assert.False(Program.Agree(declined, declined.DialogResult));
            }
            // The record must be missing here, which holds only because the constructor gave this
            // test an empty application-data folder.
            Assert.False(File.Exists(Core.AgreementRecordPath()));

            using (var agreed = new AgreementForm(true))
            {
                agreed.Show();
                ((Button)agreed.AcceptButton).PerformClick();
                Assert.True(Program.Agree(agreed, agreed.DialogResult));
            }
            // 有了记录，下次启动就跳过协议
            Assert.True(File.Exists(Core.AgreementRecordPath()));
        }

        [Fact]
        public void J2_DisclaimerShowsTheDisclaimerText()
        {
            using (var form = new DisclaimerForm())
            {
                Assert.Equal(Normalized(Core.DisclaimerText), ControlsOf<TextBox>(form).Single().Text);
            }
        }

        [Fact]
        public void J3_CreditsShowsTheCreditsAndCloseEndsIt()
        {
            using (var form = new CreditsForm())
            {
                Assert.Equal(Normalized(Core.CreditsText), ControlsOf<TextBox>(form).Single().Text);
                // This ties the credits to an assembly version of 1.0.0, the same value the J7
                // messages expect.
                Assert.Contains("1.0.0", Core.CreditsText);
                form.Show();
                ((Button)form.AcceptButton).PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
        }

        [Fact]
        public void J4_AgreementReadAgainOffersOnlyClose()
        {
            using (var form = new AgreementForm(false))
            {
                Assert.Equal(new[] { "查看免责协议", "关闭" }, ControlsOf<Button>(form).Select(b => b.Text));
                Assert.Equal(Normalized(Core.AgreementText), ControlsOf<TextBox>(form).Single().Text);
            }
        }

        [Fact]
        public void J5_SourceFormShowsTheEmbeddedSource()
        {
            string src = Core.LoadEmbeddedSource();
            Assert.Contains("public class SourceForm", src);
            Assert.Contains("public static class Core", src);
            using (var form = new SourceForm())
            {
                // The count is the length of the raw text, taken before line breaks are
                // normalized.
                Assert.Contains("共 " + src.Length + " 个字符", ControlsOf<Label>(form).Single().Text);
                Assert.Equal(Normalized(src), ControlsOf<TextBox>(form).Single().Text);
                Assert.True(ControlsOf<Button>(form).Single(b => b.Text == "保存为文件").Enabled);
            }
        }

        [Fact]
        public void J6_UninstallRemovesTheTempFolderAndTheRecord()
        {
            string temp = Path.Combine(Path.GetTempPath(), "PCL-Setup");
            // A nested folder holding a file checks that the temp folder is deleted recursively.
            Directory.CreateDirectory(Path.Combine(temp, "logs"));
            File.WriteAllText(Path.Combine(temp, "logs", "install.log"), "log");
            Directory.CreateDirectory(Path.GetDirectoryName(Core.AgreementRecordPath()));
            File.WriteAllText(Core.AgreementRecordPath(), "agreed");

            string msg = Core.UninstallOwnData(true, true);
            Assert.False(Directory.Exists(temp));
            Assert.False(File.Exists(Core.AgreementRecordPath()));
            Assert.Contains("已删除安装日志和下载临时文件", msg);
            Assert.Contains("已删除用户协议同意记录", msg);

            // 什么都没有时也要说清楚
            Assert.Equal("没有找到需要清除的本机记录。", Core.UninstallOwnData(true, true));
        }

        [Fact]
        public void J7_CheckUpdateComparesTheServedVersionWithTheProgramsOwn()
        {
            // The answers are served in order, one per request. "1.2.0" beats 1.0.0 and reports a
            // new version. "1.0.0" is not greater and reports up to date. The HTML line fails
            // Version.TryParse.
            var answers  = new[] { "1.2.0\n", "1.0.0\n", "<html>not found</html>" };
            int port     = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var server = new Thread(() =>
            {
                foreach (string answer in answers)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(answer);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            server.Start();
            try
            {
                // The [update] and ; lines have no '=', so ReadIniValue passes over them before it
                // reaches UpdateUrl.
                File.WriteAllText(Core.ConfigPath(),
                    "[update]\n; 更新地址\nUpdateUrl=http://127.0.0.1:" + port + "/version.txt\n");
                Assert.Equal("发现新版本 1.2.0（当前版本 1.0.0）。", Core.CheckUpdate());
                Assert.Equal("已是最新版本（1.0.0）。", Core.CheckUpdate());
                Assert.StartsWith("检查更新失败：返回的第一行不是版本号", Core.CheckUpdate());
            }
            finally
            {
                // This waits up to five seconds for the thread to serve its answers, then closes
                // the listener.
                server.Join(5000);
                listener.Close();
            }
        }

        [Fact]
        public void J7_CheckUpdateFailsWithoutAddressOrAnswer()
        {
            string noKey = Core.CheckUpdate();
            Assert.Contains("UpdateUrl", noKey);
            Assert.Contains(Core.ConfigPath(), noKey);

            // No listener is started on this port, so DownloadString throws and CheckUpdate
            // returns that error as its failure message.
            File.WriteAllText(Core.ConfigPath(), "UpdateUrl=http://127.0.0.1:" + FreePort() + "/version.txt\n");
            Assert.StartsWith("检查更新失败：", Core.CheckUpdate());
        }

        [Fact]
        public void J8_FontsAreInstalledFamilies()
        {
            string ui = Core.PickFontFamily();
            using (var probe = new Font(ui, 9.0f))
            {
                // A font name comes back unchanged from Font only when that family is installed,
                // so an equal name shows it is really present.
                Assert.Equal(ui, probe.Name);
            }
            using (var form = new SourceForm())
            {
                string mono = ControlsOf<TextBox>(form).Single().Font.Name;
                using (var probe = new Font(mono, 9.0f))
                {
                    Assert.Equal(mono, probe.Name);
                }
            }
        }

        // 一个此刻没人监听的本机端口
        private static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port. Stopping the listener leaves that
            // port unused for the caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
