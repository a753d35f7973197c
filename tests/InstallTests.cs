using System.IO;
using Xunit;

namespace NageguSetup.Tests
{
    // 安裝程式（網路下載）
    public class InstallTests
    {
        [Fact]
        public void OnlineInstallPlacesFilesVersionRecordAndUpdater()
        {
            string src = Util.Temp(), dir = Util.Temp(), url;
            byte[] big = Util.Write(Path.Combine(src, "game.dat"), 300000);      // 5 段
            byte[] small = Util.Write(Path.Combine(src, "data", "x.bin"), 1000, 2);
            using (Util.Serve(src, "7", "1.0 春", out url))
            using (Drive d = new Drive(url, false, dir, null))
            {
                d.Install(dir);
                Assert.True(d.Get<bool>("finishedOk"), d.Get<string>("lastError"));
                // TakeBack puts the runner copy back while the form is still open. Its result
                // shows whether the installer placed the updater.
                Assert.True(Util.TakeBack(dir), "那個谷更新器.exe 沒有放進遊戲資料夾");
            }
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "game.dat")));
            Assert.Equal(small, File.ReadAllBytes(Path.Combine(dir, "data\\x.bin")));   // Windows 的路徑分隔，照原本的寫法
            Assert.Equal("1.0 春\r\n7\r\n", File.ReadAllText(Path.Combine(dir, "那個谷版本.txt")));
            // The record uses the forward-slash path from the manifest's "p" field.
            Assert.Contains("\"data/x.bin\"", File.ReadAllText(Path.Combine(dir, "那個谷檔案紀錄.json")));
        }

        [Fact]
        public void ResumeKeepsGoodChunkOfPartAndRefetchesCorruptOne()
        {
            string src = Util.Temp(), dir = Util.Temp(), url;
            byte[] good = Util.Write(Path.Combine(src, "game.dat"), 100000);      // 兩段：65536 + 34464
            byte[] part = (byte[])good.Clone();
            // Bytes 70000 to 70099 lie in the second chunk, which covers offsets 65536 to 99999.
            for (int i = 70000; i < 70100; i++) part[i] ^= 0xff;                // 第二段壞掉
            File.WriteAllBytes(Path.Combine(dir, "game.dat.part"), part);
            using (Util.Serve(src, "1", "1.0", out url))
            {
                // 伺服器上的第一段改掉：要是不接著用 .part 裡對的那段而重抓，檢查碼就會不符
                using (FileStream fs = new FileStream(Path.Combine(src, "game.dat"), FileMode.Open)) fs.WriteByte((byte)(good[0] ^ 0xff));
                using (Drive d = new Drive(url, false, dir, null))
                {
                    d.Install(dir);
                    Assert.True(d.Get<bool>("finishedOk"), d.Get<string>("lastError"));
                    Util.TakeBack(dir);
                }
            }
            Assert.Equal(good, File.ReadAllBytes(Path.Combine(dir, "game.dat")));
            // A finished file must leave no .part behind.
            Assert.False(File.Exists(Path.Combine(dir, "game.dat.part")));
        }

        [Fact]
        public void NoServerEndsOnFinishPageWithConnectError()
        {
            string dir = Util.Temp();
            // FreeUrl gives a port with nothing listening, so the very first request fails.
            using (Drive d = new Drive(Util.FreeUrl(), false, dir, null))
            {
                d.Install(dir);
                Assert.False(d.Get<bool>("finishedOk"));
                Assert.Contains("連不到下載伺服器", d.Get<string>("lastError"));
            }
        }
    }
}
