// 替身（stand-in）：「那個谷」下載伺服器在這裡拿不到，這個小程式代替它。
// 從一個遊戲檔案資料夾做出檔案清單，在 127.0.0.1 上提供安裝程式／更新器要的東西：
//   GET /manifest.json?t=...   檔案清單（version、versionName、note、setup、removed、files）
//   GET /b/<sha256>            一段檔案（或更新器本身）的位元組，支援 Range: bytes=a-b 與 bytes=a-（206）
// 加 --pak 時改成寫出離線安裝包「那個谷安裝包.pak」。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NageguStandIn
{
    public class DownloadServer : IDisposable
    {
        const string Usage = "用法：mono DownloadServer.exe <遊戲檔案資料夾> --version 版本 [--name 版本名稱] [--note 說明]\n" +
            "  [--removed 舊檔案路徑]... [--setup 更新器.exe] [--chunk 每段位元組，預設 1048576] [--port 埠，預設 8080 | --pak 輸出.pak]";

        public readonly Dictionary<string, object> Manifest = new Dictionary<string, object>();
        // sha256 → (檔案, 起點, 長度)
        readonly Dictionary<string, Tuple<string, long, long>> blobs = new Dictionary<string, Tuple<string, long, long>>();
        readonly List<string> order = new List<string>();   // 清單裡檔案的順序
        HttpListener http;

        public DownloadServer(string dir, long chunk, string version, string name, string note, List<string> removed, string setup)
        {
            Manifest["version"] = version;
            if (name != null) Manifest["versionName"] = name;
            if (note != null) Manifest["note"] = note;
            if (removed.Count > 0) Manifest["removed"] = removed;
            if (setup != null)
            {
                long size = new FileInfo(setup).Length;
                string sha = Hash(setup, 0, size);
                blobs[sha] = Tuple.Create(setup, 0L, size);
                Manifest["setup"] = new Dictionary<string, object> { { "sha256", sha }, { "size", size } };
            }
            string root = Path.GetFullPath(dir).TrimEnd('/', '\\');
            List<object> files = new List<object>();
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            {
                long size = new FileInfo(f).Length;
                List<object> chunks = new List<object>();
                for (long off = 0; off < size; off += chunk)
                {
                    long n = Math.Min(chunk, size - off);
                    string sha = Hash(f, off, n);
                    if (!blobs.ContainsKey(sha)) blobs[sha] = Tuple.Create(f, off, n);
                    chunks.Add(new object[] { sha, n });
                }
                files.Add(new Dictionary<string, object> {
                    { "p", f.Substring(root.Length + 1).Replace('\\', '/') }, { "size", size }, { "sha256", Hash(f, 0, size) }, { "chunks", chunks } });
                order.Add(f);
            }
            Manifest["files"] = files;
        }

        static string Hash(string path, long offset, long size)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                fs.Position = offset;
                byte[] buf = new byte[1024 * 1024];
                while (size > 0)
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, size));
                    sha.TransformBlock(buf, 0, n, null, 0);
                    size -= n;
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
            }
        }

        // 離線安裝包：8 位元組 "NGPAK1"、Int64 清單長度、清單 JSON（UTF-8）、再照清單順序接上每個檔案
        public void WritePak(string path)
        {
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Manifest));
            using (BinaryWriter w = new BinaryWriter(new FileStream(path, FileMode.Create)))
            {
                w.Write(Encoding.ASCII.GetBytes("NGPAK1\0\0"));
                w.Write((long)json.Length);
                w.Write(json);
                foreach (string f in order)
                    using (FileStream s = File.OpenRead(f)) s.CopyTo(w.BaseStream);
            }
        }

        public void Start(int port)
        {
            string json = new JavaScriptSerializer().Serialize(Manifest);
            http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    try { HttpListenerContext c = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(c, json)); }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            http.Close();
        }

        void Answer(HttpListenerContext c, string json)
        {
            HttpListenerResponse r = c.Response;
            try
            {
                string path = c.Request.Url.AbsolutePath;
                Tuple<string, long, long> blob;
                if (path == "/manifest.json")
                {
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    r.ContentType = "application/json; charset=utf-8";
                    r.ContentLength64 = b.Length;
                    r.OutputStream.Write(b, 0, b.Length);
                }
                else if (path.StartsWith("/b/") && blobs.TryGetValue(path.Substring(3), out blob))
                {
                    long from = 0, to = blob.Item3 - 1;
                    string range = c.Request.Headers["Range"];
                    if (range != null && range.StartsWith("bytes="))
                    {
                        string[] a = range.Substring(6).Split('-');
                        from = long.Parse(a[0]);
                        if (a[1] != "") to = Math.Min(to, long.Parse(a[1]));
                        if (from > to) { r.StatusCode = 416; return; }
                        r.StatusCode = 206;
                        r.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + blob.Item3);
                    }
                    r.ContentLength64 = to - from + 1;
                    using (FileStream fs = File.OpenRead(blob.Item1))
                    {
                        fs.Position = blob.Item2 + from;
                        byte[] buf = new byte[64 * 1024];
                        for (long left = to - from + 1; left > 0; )
                        {
                            int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                            r.OutputStream.Write(buf, 0, n);
                            left -= n;
                        }
                    }
                }
                else r.StatusCode = 404;
            }
            catch { }
            finally { try { r.Close(); } catch { } }
        }

        static int Main(string[] args)
        {
            string version = null, name = null, note = null, setup = null, pak = null;
            long chunk = 1024 * 1024;
            int port = 8080;
            List<string> removed = new List<string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--version": version = v; break;
                    case "--name": name = v; break;
                    case "--note": note = v; break;
                    case "--removed": removed.Add(v); break;
                    case "--setup": setup = v; break;
                    case "--chunk": chunk = long.Parse(v); break;
                    case "--port": port = int.Parse(v); break;
                    case "--pak": pak = v; break;
                    default: version = null; i = args.Length; break;
                }
            }
            if (args.Length % 2 == 0 || version == null || !Directory.Exists(args[0])) { Console.WriteLine(Usage); return 1; }
            DownloadServer s = new DownloadServer(args[0], chunk, version, name, note, removed, setup);
            if (pak != null)
            {
                s.WritePak(pak);
                Console.WriteLine("已寫出安裝包：" + pak);
                return 0;
            }
            s.Start(port);
            Console.WriteLine("下載伺服器替身：http://127.0.0.1:" + port + "/（Ctrl+C 結束）");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
