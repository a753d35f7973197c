/*
 * Starts the setup program: allows TLS 1.2 and up to 16 connections per host for web requests,
 * deletes a leftover ".old" copy of the running executable, then runs SetupForm with whether the
 * version file exists beside the executable and the package path, or null when no package file is
 * there.
 */
using System;
using System.IO;
using System.Net;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace NageguSetup
{
    internal class FileEntry
    {
        public string Path;
        public long Size;
        public string Sha;
        public List<KeyValuePair<string,long>> Chunks = new List<KeyValuePair<string,long>>();
    }
    internal static class Program
    {
        public const string VersionFile = "那個谷版本.txt";
        public const string RecordFile = "那個谷檔案紀錄.json";
        public const string UpdaterName = "那個谷更新器.exe";
        public const string LauncherName = "那個谷登入器.exe";
        public const string PakName     = "那個谷安裝包.pak";
        [STAThread]
        static void Main()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 16;
            // 自動刪除更新後留下的舊版備份(.old)
            string selfPath = Application.ExecutablePath;
            // A failed delete, such as one on a file that is still locked, is ignored so startup
            // continues.
            try { if (File.Exists(selfPath + ".old")) File.Delete(selfPath + ".old"); } catch {}
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string dir = Path.GetDirectoryName(selfPath);
            bool hasVersion = File.Exists(Path.Combine(dir, VersionFile));
            Application.Run(new SetupForm(hasVersion, dir, File.Exists(Path.Combine(dir, PakName)) ? Path.Combine(dir, PakName) : null));
        }
        public static Image LoadImage(string name)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // Returns null when no resource has that name; the stream stays open because
            // Image.FromStream needs it for the image's lifetime.
            return s == null ? null : Image.FromStream(s);
        }
    }
}
