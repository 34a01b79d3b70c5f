using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace PclInstaller
{
    // 各窗口共用的文本、字体、本机记录和检查更新
    public static class Core
    {
        // 内置源代码资源名的前缀（见 PclInstaller.csproj）
        private const string SourcePrefix = "Source.";

        public const string AgreementText =
            "用户协议\n\n" +
            "一、本软件帮助你在这台电脑上安装 PCL。安装所需的文件由你自己选择下载和使用。\n\n" +
            "二、本软件会在本机留下以下记录：安装日志和下载临时文件（临时文件夹下的 PCL-Setup）、" +
            "用户协议同意记录，以及你自己在程序旁边写的 .ini 配置。" +
            "在“制作人”窗口点“清除本机记录”可以把它们全部删除。\n\n" +
            "三、本软件按现状提供，不作任何保证。使用前请同时阅读免责协议。\n\n" +
            "四、本软件附带自己的全部源代码，你可以在“制作人”窗口查看和保存。\n\n" +
            "使用本软件即表示你已阅读并同意本协议。";

        public const string DisclaimerText =
            "免责协议\n\n" +
            "一、本软件按现状提供，不对其适用性、可靠性或安装结果作任何明示或暗示的保证。\n\n" +
            "二、因使用或无法使用本软件而造成的任何数据丢失、系统问题或其他损失，由使用者自行承担。\n\n" +
            "三、本软件只在本机留下用户协议中列出的记录，可随时用“清除本机记录”删除。\n\n" +
            "四、继续使用本软件即表示你接受本免责协议。";

        public static readonly string CreditsText =
            "PCL 一键安装助手  版本 " + OwnVersion().ToString(3) + "\n\n" +
            "本软件帮助你一键安装 PCL。\n\n" +
            "下面的按钮：\n" +
            "  · 查看用户协议：重新阅读第一次使用时同意的用户协议\n" +
            "  · 查看源代码：查看并保存本程序内置的全部源代码\n" +
            "  · 查看免责协议：阅读免责协议，也可以保存为文件\n" +
            "  · 清除本机记录：删除安装日志、下载临时文件、用户协议同意记录和 .ini 配置\n" +
            "  · 检查更新：按 .ini 里的 UpdateUrl 查询有没有新版本\n" +
            "  · 关闭：退出本程序";

        /// <summary>
        /// The UI font of every window: the first Chinese Windows UI font that is installed, else
        /// the system's default UI font. Never a missing name, since PickMonoFont falls back to it.
        /// </summary>
        public static string PickFontFamily()
        {
            foreach (string name in new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimSun" })
            {
                // 缺字体时 Font 会悄悄换成别的，只有名字对上才算装了
                using (Font f = new Font(name, 9.0f))
                {
                    if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return name;
                }
            }
            return SystemFonts.DefaultFont.FontFamily.Name;
        }

        /// <summary>
        /// The program's own .cs files, embedded at build, joined in name order; "" when none are
        /// embedded.
        /// </summary>
        public static string LoadEmbeddedSource()
        {
            Assembly own = typeof(Core).Assembly;
            var parts    = new StringBuilder();
            foreach (string name in own.GetManifestResourceNames()
                         .Where(n => n.StartsWith(SourcePrefix)).OrderBy(n => n, StringComparer.Ordinal))
            {
                using (var reader = new StreamReader(own.GetManifestResourceStream(name), Encoding.UTF8))
                {
                    parts.Append(reader.ReadToEnd());
                }
            }
            return parts.ToString();
        }

        // 程序旁边、与 exe 同名的 .ini
        public static string ConfigPath()
        {
            return Path.ChangeExtension(typeof(Core).Assembly.Location, ".ini");
        }

        // 用户协议同意记录（启动时保存，清除本机记录时删除）
        public static string AgreementRecordPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PCL-Setup", "agreed.txt");
        }

        /// <summary>
        /// Deletes the temp folder PCL-Setup and/or the agreement record. Returns the message to
        /// show: what was deleted, what could not be and why, or that there was nothing. Throws
        /// nothing, since the form does not catch around it.
        /// </summary>
        public static string UninstallOwnData(bool removeTempFolder, bool removeAgreement)
        {
            var msg = new StringBuilder();
            if (removeTempFolder)
                RemoveOwnItem(msg, "安装日志和下载临时文件", Path.Combine(Path.GetTempPath(), "PCL-Setup"));
            if (removeAgreement)
                RemoveOwnItem(msg, "用户协议同意记录", AgreementRecordPath());
            return msg.Length > 0 ? msg.ToString() : "没有找到需要清除的本机记录。";
        }

        private static void RemoveOwnItem(StringBuilder msg, string what, string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
                else return;   // 本来就没有
                msg.AppendLine("已删除" + what + "：" + path);
            }
            catch (Exception ex)
            {
                msg.AppendLine("无法删除" + what + "：" + path + "（" + ex.Message + "）");
            }
        }

        /// <summary>
        /// Reads UpdateUrl from the .ini, fetches the newest version (the first line of the
        /// answer) and compares it with the program's own. Returns the message to show; no
        /// exception leaves it.
        /// </summary>
        public static string CheckUpdate()
        {
            string iniPath = ConfigPath();
            try
            {
                string url = ReadIniValue(iniPath, "UpdateUrl");
                if (string.IsNullOrEmpty(url))
                    return "检查更新失败：没有在 " + iniPath + " 中设置 UpdateUrl。";
                string answer;
                using (var web = new WebClient())
                {
                    web.Encoding = Encoding.UTF8;
                    answer       = web.DownloadString(url);
                }
                string first    = answer.Split('\n')[0].Trim();
                Version current = OwnVersion();
                Version newest;
                if (!Version.TryParse(first, out newest))
                    return "检查更新失败：返回的第一行不是版本号（" + first + "）。";
                return newest > current
                    ? "发现新版本 " + newest + "（当前版本 " + current.ToString(3) + "）。"
                    : "已是最新版本（" + current.ToString(3) + "）。";
            }
            catch (Exception ex)
            {
                return "检查更新失败：" + ex.Message;
            }
        }

        // 程序自己的版本（在 PclInstaller.csproj 里设定）
        private static Version OwnVersion()
        {
            return typeof(Core).Assembly.GetName().Version;
        }

        // Reads one key from plain key=value lines. A [section] or ; comment line never has this
        // key before its first '=', so it is passed over without a check of its own.
        private static string ReadIniValue(string path, string key)
        {
            if (!File.Exists(path)) return null;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return null;
        }
    }
}
