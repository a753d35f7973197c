/*
 * Updater mode tests. Util.Installed builds a folder that looks like an existing install, and
 * SetupForm is opened with updater true. Each test waits for checkDone before reading labels or
 * pressing buttons. The self-update test instead starts the built executable as its own mono
 * process and checks the files it leaves behind.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NageguStandIn;
using Xunit;

namespace NageguSetup.Tests
{
    // 更新器：遊戲資料夾裡有 那個谷版本.txt 時，SetupForm 以 updater = true 開啟
    public class UpdaterTests
    {
        [Fact]
        public void UpdateDownloadsChangedAndNewFilesAndDeletesRemoved()
        {
            string old = Util.Temp(), src = Util.Temp(), url;
            // Old install: a.dat with seed 1, same.dat with seed 3, and a 10 byte old.dat.
            Util.Write(Path.Combine(old, "a.dat"), 100000);
            byte[] same = Util.Write(Path.Combine(old, "same.dat"), 5000, 3);
            Util.Write(Path.Combine(old, "old.dat"), 10);
            string dir = Util.Installed(old, "1.0", "1");
            // The new a.dat uses seed 4 and so differs, b.dat is new, and same.dat is byte for
            // byte the same. That makes two downloads, plus old.dat to delete from the removed
            // list.
            byte[] a = Util.Write(Path.Combine(src, "a.dat"), 100000, 4);         // 改了
            byte[] b = Util.Write(Path.Combine(src, "b.dat"), 2000, 5);           // 新的
            File.WriteAllBytes(Path.Combine(src, "same.dat"), same);
            using (Util.Serve(src, "2", "2.0 夏", out url, "新地圖", new List<string> { "old.dat" }))
            using (Drive d = new Drive(url, true, dir, null))
            {
                Util.WaitFor(() => d.Get<bool>("checkDone"));
                Assert.Equal("最新版本：2.0 夏", d.Get<Label>("lblLatest").Text);
                Assert.Equal("新地圖", d.Get<TextBox>("txtNote").Text);
                Assert.Contains("需要下載：2 個檔案", d.Get<Label>("lblNeed").Text);
                Assert.Contains("需要刪除：1 個舊檔案", d.Get<Label>("lblNeed").Text);
                // Starts the update from the check page.
                d.Press("btnNext");                                                // 更新
                d.WaitPage(3);
                Assert.True(d.Get<bool>("finishedOk"), d.Get<string>("lastError"));
            }
            Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "a.dat")));
            Assert.Equal(b, File.ReadAllBytes(Path.Combine(dir, "b.dat")));
            Assert.False(File.Exists(Path.Combine(dir, "old.dat")));
            Assert.Equal("2.0 夏\r\n2\r\n", File.ReadAllText(Path.Combine(dir, "那個谷版本.txt")));
        }

        [Fact]
        public void RepairRefetchesFileCorruptedBehindTheRecord()
        {
            string src = Util.Temp(), url;
            byte[] good = Util.Write(Path.Combine(src, "a.dat"), 100000);
            string dir = Util.Installed(src, "1.0", "1");
            string f = Path.Combine(dir, "a.dat");
            System.DateTime t = File.GetLastWriteTimeUtc(f);
            // The size stays the same and the old write time is put back, so the record's size and
            // ticks still match. Only a full hash check can notice the flipped byte.
            using (FileStream fs = new FileStream(f, FileMode.Open)) { fs.Position = 70000; fs.WriteByte((byte)(good[70000] ^ 0xff)); }
            File.SetLastWriteTimeUtc(f, t);                                         // 大小、時間都沒變：紀錄檔還對得上
            using (Util.Serve(src, "1", "1.0", out url))
            using (Drive d = new Drive(url, true, dir, null))
            {
                Util.WaitFor(() => d.Get<bool>("checkDone"));
                Assert.Equal("已是最新版本，所有檔案都完整。", d.Get<Label>("lblNeed").Text);
                // OnRepair 在使用者按「是」之後做的事（MessageBox 在測試裡沒辦法回答）
                d.Set("fullVerify", true);
                // Setting fullVerify and jumping straight to page 2 stands in for the confirmation
                // dialog.
                d.Call("ShowPage", 2);
                d.WaitPage(3);
                Assert.True(d.Get<bool>("finishedOk"), d.Get<string>("lastError"));
            }
            Assert.Equal(good, File.ReadAllBytes(f));
        }

        [Fact]
        public void UpToDateCheckStartsTheLauncher()
        {
            string src = Util.Temp(), url;
            Util.Write(Path.Combine(src, "a.dat"), 1000);
            string dir = Util.Installed(src, "1.0", "1");
            // 代替 那個谷登入器.exe 的小腳本：被啟動就在遊戲資料夾留下 started
            File.WriteAllText(Path.Combine(dir, "那個谷登入器.exe"), "#!/bin/sh\ntouch started\n");
            Process.Start("chmod", "+x \"" + Path.Combine(dir, "那個谷登入器.exe") + "\"").WaitForExit();
            using (Util.Serve(src, "1", "1.0", out url))
            using (Drive d = new Drive(url, true, dir, null))
            {
                Util.WaitFor(() => d.Get<bool>("checkDone"));
                // When nothing needs downloading, the main button turns into the game start
                // button.
                Assert.Equal("啟動遊戲", d.Get<Button>("btnNext").Text);
                d.Press("btnNext");
                Util.WaitFor(() => File.Exists(Path.Combine(dir, "started")), 20);
            }
        }

        // 用建好的 NageguSetup.exe 當自己的行程跑（不在測試行程裡：NOTES.md）
        [Fact]
        public void SelfUpdateReplacesUpdaterAndKeepsOld()
        {
            string src = Util.Temp(), url;
            Util.Write(Path.Combine(src, "a.dat"), 1000);
            string dir = Util.Installed(src, "1.0", "1");
            string exe = Assembly.Load("NageguSetup").Location, other = typeof(DownloadServer).Assembly.Location;
            string upd = Path.Combine(dir, "那個谷更新器.exe");
            File.Copy(exe, upd);
            // 新的「更新器」是替身伺服器的 exe：被重新啟動時沒有參數，印出用法就自己結束
            using (Util.Serve(src, "1", "1.0", out url, setup: other))
            {
                // The child gets the server address through its own environment and no
                // command-line arguments.
                ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + upd + "\"") { UseShellExecute = false };
                psi.EnvironmentVariables["NAGEGU_BASE_URL"] = url;
                using (Process p = Process.Start(psi))
                {
                    // The child is killed if it is still running after 60 seconds, so a failure
                    // cannot leave it behind.
                    try { Assert.True(p.WaitForExit(60000), "更新器沒有自己關掉"); }
                    finally { if (!p.HasExited) p.Kill(); }
                }
            }
            // After the update the updater file holds the served blob, and the previous updater
            // survives beside it with a .old suffix.
            Assert.Equal(File.ReadAllBytes(other), File.ReadAllBytes(upd));
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(upd + ".old"));
        }
    }
}
