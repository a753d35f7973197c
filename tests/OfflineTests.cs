using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NageguStandIn;
using Xunit;

namespace NageguSetup.Tests
{
    // 離線安裝程式（NageguOfflineSetup.exe）：從旁邊的 那個谷安裝包.pak 解壓縮，不連網路
    public class OfflineTests
    {
        static string Pak(string src)
        {
            string pak = Path.Combine(Util.Temp(), "那個谷安裝包.pak");
            // The package is built as version "3", name "3.0 秋", with 64 KB chunks, no note, no
            // removals and no updater blob.
            new DownloadServer(src, 64 * 1024, "3", "3.0 秋", null, new List<string>(), null).WritePak(pak);
            return pak;
        }

        [Fact]
        public void OfflineInstallUnpacksPakAndPlacesEmbeddedUpdater()
        {
            string src = Util.Temp(), dir = Util.Temp();
            byte[] big = Util.Write(Path.Combine(src, "game.dat"), 300000);
            byte[] small = Util.Write(Path.Combine(src, "data", "x.bin"), 1000, 2);
            using (Drive d = new Drive(Util.FreeUrl(), false, dir, Pak(src), "NageguOfflineSetup"))
            {
                d.Install(dir);
                Assert.True(d.Get<bool>("finishedOk"), d.Get<string>("lastError"));
            }
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "game.dat")));
            Assert.Equal(small, File.ReadAllBytes(Path.Combine(dir, "data\\x.bin")));
            Assert.Equal("3.0 秋\r\n3\r\n", File.ReadAllText(Path.Combine(dir, "那個谷版本.txt")));
            // The updater placed by the offline installer must equal the NageguSetup assembly, not
            // the offline setup's own file.
            Assert.Equal(File.ReadAllBytes(Assembly.Load("NageguSetup").Location), File.ReadAllBytes(Path.Combine(dir, "那個谷更新器.exe")));
        }

        [Theory]
        [InlineData(false, "安裝包格式不正確")]
        [InlineData(true, "安裝包不完整")]
        public void BrokenPakEndsOnFinishPageWithItsError(bool cut, string error)
        {
            string src = Util.Temp(), dir = Util.Temp();
            Util.Write(Path.Combine(src, "game.dat"), 100000);
            string pak = Pak(src);
            using (FileStream fs = new FileStream(pak, FileMode.Open))
            {
                // Dropping the last 10 bytes cuts into the file data after the header. The else
                // branch writes at position 0 and overwrites the first three bytes of the "NGPAK1"
                // signature instead.
                if (cut) fs.SetLength(fs.Length - 10);      // 沒下載完
                else fs.Write(new byte[] { (byte)'Z', (byte)'I', (byte)'P' }, 0, 3);
            }
            using (Drive d = new Drive(Util.FreeUrl(), false, dir, pak, "NageguOfflineSetup"))
            {
                d.Install(dir);
                Assert.False(d.Get<bool>("finishedOk"));
                Assert.Contains(error, d.Get<string>("lastError"));
            }
        }
    }
}
