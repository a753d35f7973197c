using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NageguStandIn;
using Xunit;

// 測試共用一個行程，下載伺服器的位址是環境變數：不要平行執行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NageguSetup.Tests
{
    // 像 Program.Main 一樣建立 SetupForm，在自己的執行緒上跑，用它自己的按鈕操作
    class Drive : IDisposable
    {
        Form form;
        readonly Thread thread;

        /// <summary>
        /// NAGEGU_BASE_URL is a process-wide setting and is set before the form thread starts. A
        /// later Drive overwrites it for every form in the process.
        /// </summary>
        public Drive(string baseUrl, bool updater, string dir, string pak, string exe = "NageguSetup")
        {
            Environment.SetEnvironmentVariable("NAGEGU_BASE_URL", baseUrl);
            // The form type is looked up by name in the assembly given by exe, so the same helper
            // drives both NageguSetup and NageguOfflineSetup. The binding flags let a non-public
            // constructor be used, with arguments (updater, dir, pak).
            Type t = Assembly.Load(exe).GetType("NageguSetup.SetupForm");
            ManualResetEvent shown = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                // The form is created on this thread so its handle and message loop belong to it;
                // all outside access must go through Invoke.
                form = (Form)Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new object[] { updater, dir, pak }, null);
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if a form is never closed.
            thread.IsBackground = true;
            thread.Start();
            // The form field is assigned before Shown can fire, so once this wait succeeds the
            // other members can use it. After 30 seconds without Shown the test fails.
            Assert.True(shown.WaitOne(30000), "視窗沒有出現");
        }

        public T Get<T>(string name)
        {
            // Reads a private field on the UI thread and casts it. A name that is not found makes
            // Field return null, and GetValue then throws.
            return (T)form.Invoke(new Func<object>(() => Field(name).GetValue(form)));
        }

        public void Set(string name, object value)
        {
            On(() => Field(name).SetValue(form, value));
        }

        FieldInfo Field(string name)
        {
            // Only instance non-public fields declared on the form's runtime type are found.
            return form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public void On(Action a)
        {
            form.Invoke(a);
        }

        public void Call(string method, params object[] args)
        {
            // Runs a non-public instance method by name on the UI thread. If the method throws,
            // the exception reaches the caller wrapped in a TargetInvocationException.
            On(() => form.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args));
        }

        public void Press(string button)
        {
            // Get calls Invoke again from inside On. That second Invoke is already on the owning
            // thread, so it runs directly instead of waiting on itself. PerformClick runs the
            // Click handlers synchronously.
            On(() => Get<Button>(button).PerformClick());
        }

        public void WaitPage(int p)
        {
            // Polls the private page field until it equals p, within WaitFor's 90 second default.
            Util.WaitFor(() => Get<int>("page") == p);
        }

        // 安裝程式：歡迎頁按「下一步」，路徑頁填好資料夾按「安裝」，等到完成頁
        public void Install(string dir)
        {
            Press("btnNext");
            On(() => Get<TextBox>("txtPath").Text = dir);
            Press("btnNext");
            // The last page is reached on failure too, so callers still check finishedOk and
            // lastError.
            WaitPage(3);
        }

        public void Dispose()
        {
            // Close can throw if the form is already gone, which is ignored. The Join is capped so
            // a stuck form cannot hang the test.
            try { On(() => form.Close()); } catch { }
            thread.Join(5000);
        }
    }

    static class Util
    {
        /// <summary>
        /// The condition is tested before the clock, so a condition that is already true returns at
        /// once. Otherwise it is polled every 100 ms, and the assertion fails once seconds have
        /// passed.
        /// </summary>
        public static void WaitFor(Func<bool> done, int seconds = 90)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(w.Elapsed.TotalSeconds < seconds, "等太久了");
                Thread.Sleep(100);
            }
        }

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "nagegu-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// The same size and seed always give the same bytes. With the default seed of 1, two files
        /// of one size get identical contents. The bytes are returned so the test can compare them
        /// with what was installed.
        /// </summary>
        public static byte[] Write(string path, int size, int seed = 1)
        {
            byte[] b = new byte[size];
            new Random(seed).NextBytes(b);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, b);
            return b;
        }

        public static string FreeUrl()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once, so the
            // returned URL has nothing listening on it until a caller starts something there.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port;
        }

        // 在空的埠上啟動下載伺服器替身（每段 64 KB）
        public static DownloadServer Serve(string src, string version, string name, out string url,
            string note = null, List<string> removed = null, string setup = null)
        {
            // With 64 KB chunks, a 300000 byte file splits into four chunks of 65536 bytes and a
            // last one of 37856. A null removed list becomes an empty one.
            DownloadServer s = new DownloadServer(src, 64 * 1024, version, name, note, removed ?? new List<string>(), setup);
            url = FreeUrl();
            s.Start(new Uri(url).Port);
            return s;
        }

        // 安裝程式把自己（執行測試的 runner 複本）搬進遊戲資料夾當更新器：搬回來，回報有沒有搬
        public static bool TakeBack(string dir)
        {
            // Returns false when no updater was placed or when the runner's own file still exists.
            // Otherwise the moved copy goes back to the runner's path.
            string placed = Path.Combine(dir, "那個谷更新器.exe"), me = Application.ExecutablePath;
            if (!File.Exists(placed) || File.Exists(me)) return false;
            File.Move(placed, me);
            return true;
        }

        // 已經裝好的遊戲資料夾：from 裡的檔案、那個谷版本.txt、對得上的檔案紀錄
        public static string Installed(string from, string name, string version)
        {
            // Only top-level files of from are copied, because GetFiles is not recursive. The
            // record is keyed by plain file name.
            string dir = Temp();
            Dictionary<string, object> record = new Dictionary<string, object>();
            foreach (string f in Directory.GetFiles(from))
            {
                FileInfo t = new FileInfo(Path.Combine(dir, Path.GetFileName(f)));
                File.Copy(f, t.FullName);
                File.SetLastWriteTimeUtc(t.FullName, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                // Refresh makes Length and LastWriteTimeUtc reflect the copy and the fixed time
                // just set. Each record entry is [lowercase hex SHA-256, size, write-time ticks].
                t.Refresh();
                using (SHA256 sha = SHA256.Create())
                    record[t.Name] = new object[] { BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant(), t.Length, t.LastWriteTimeUtc.Ticks };
            }
            File.WriteAllText(Path.Combine(dir, "那個谷版本.txt"), name + "\r\n" + version + "\r\n");
            File.WriteAllText(Path.Combine(dir, "那個谷檔案紀錄.json"), new JavaScriptSerializer().Serialize(record));
            return dir;
        }
    }
}
