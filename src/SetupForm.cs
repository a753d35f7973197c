/*
 * Runs a wizard window that installs or updates a game folder from a JSON file manifest. The
 * manifest is read from an offline .pak header or downloaded from BaseUrl. MakePlan compares each
 * listed file with disk, using a hidden record of hash, length and write time, and builds plan
 * (files to fetch) and toDelete. Install then either copies chunks out of the .pak or runs eight
 * threads that fill .part files piece by piece, checks each chunk's SHA-256 and renames finished
 * files. Worker threads update the UI only through BeginInvoke, share progress counters through
 * Interlocked, and share the job queue under its lock.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;
using System.Diagnostics;

namespace NageguSetup
{
    class SetupForm : Form
    {
        /// <summary>
        /// Everything is fetched under this base: the manifest at /manifest.json and every chunk or
        /// blob at /b/ followed by its SHA-256. The environment variable, when set, overrides the
        /// built-in default.
        /// </summary>
        readonly string BaseUrl = Environment.GetEnvironmentVariable("NAGEGU_BASE_URL") ?? "https://files.example";
        const string UserAgent = "NageguSetup/1.5";

        /// <summary>
        /// Also hides Back, shows Repair on page 0, builds the check page instead of the welcome
        /// page, and skips BecomeUpdater after a successful run.
        /// </summary>
        bool updaterMode;                 // 桌面的「那個谷更新器」
        readonly Image side = Program.LoadImage("side.jpg"), head = Program.LoadImage("head.png"), logo = Program.LoadImage("logo.png");
        Panel content = new Panel();
        Button btnBack = new Button(), btnNext = new Button(), btnCancel = new Button(), btnRepair = new Button();
        /// <summary>
        /// SelfUpdate sets this to -1 just before closing, so OnFormClosing does not ask about
        /// aborting. Report only draws while this is 2.
        /// </summary>
        int page;                         // 0歡迎 1路徑 2進度 3完成

        // 設定（0檢查 1路徑 2安裝 3完成）
        TextBox txtPath = new TextBox();
        Label lblSpace = new Label();
        ProgressBar bar = new ProgressBar();
        Label lblStatus = new Label(), lblDetail = new Label();
        CheckBox chkFinish = new CheckBox();
        /// <summary>
        /// Holds manifest "removed" paths that contain no ".." and are not rooted. MakePlan narrows
        /// them to toDelete.
        /// </summary>
        List<string> removed = new List<string>();   // 舊版本多的檔案
        /// <summary>
        /// Holds removed paths that exist on disk and are not protected, as found by the last
        /// MakePlan. DeleteRemoved deletes them and then empties the list.
        /// </summary>
        List<string> toDelete = new List<string>();
        string manifestVersion = "", latestName = "", latestNote = "";
        /// <summary>
        /// setupSha and setupSize come from the manifest "setup" entry. SelfUpdate does nothing
        /// while either is empty or zero. localName is the first line of the version file, or
        /// empty.
        /// </summary>
        string setupSha = "", localName = "";
        long setupSize = 0;
        /// <summary>
        /// Read by the download threads and the hashing loops. It is set by OnFormClosing and
        /// cleared by StartWorker before each new worker starts.
        /// </summary>
        volatile bool cancel = false;
        Thread worker;
        bool finishedOk = false;
        /// <summary>
        /// Set only by OnRepair and cleared by BuildCheck. It also chooses the repair wording on
        /// the progress and finish pages.
        /// </summary>
        bool fullVerify = false;          // 修復：忽略紀錄檔，全部重檢查
        /// <summary>
        /// Set true only after a check run finishes without error. OnNext and BuildInstall trust
        /// plan only when this is true.
        /// </summary>
        bool checkDone = false;           // 檢查更新有結果
        string lastError = "";

        // 離線安裝（安裝包.pak）
        string pakPath;     // 找到的 .pak 路徑；沒有就走網路下載
        /// <summary>
        /// ReadPakManifest sets this to 16 plus the JSON length. ExtractFromPak counts every file's
        /// data offset from here.
        /// </summary>
        long pakDataStart;  // .pak 裡檔案資料從第幾個位元組開始

        /// <summary>
        /// exeDir becomes the target folder in updater mode. A non-null pak switches manifest
        /// loading, extraction and updater placement to the offline route.
        /// </summary>
        public SetupForm(bool updater, string exeDir, string pak)
        {
            updaterMode = updater;
            pakPath = pak;
            // The window title changes later while Report shows a percentage, and BuildFinish sets
            // it back.
            Text = updater ? "那個谷 更新器" : (pak != null ? "那個谷 離線安裝" : "那個谷 安裝程式");
            Font = new Font("Microsoft JhengHei UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 460);
            BackColor = Color.White;
            // If the icon cannot be pulled from the running executable, the default icon is kept.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The left 240 pixels are left free for the side image drawn in OnPaint. Each page
            // draws into this 480x400 panel, and the buttons sit in a 60-pixel bar below it.
            content.SetBounds(240, 0, 480, 400);
            content.BackColor = Color.White;
            Controls.Add(content);

            Panel bottom = new Panel();
            bottom.SetBounds(240, 400, 480, 60);
            bottom.BackColor = Mint;
            Controls.Add(bottom);

            StyleButton(btnRepair, "修復遊戲", false);
            StyleButton(btnBack, "< 上一步", false);
            StyleButton(btnNext, "下一步 >", true);
            StyleButton(btnCancel, "取消", false);
            btnRepair.SetBounds(14, 14, 100, 32);
            btnBack.SetBounds(170, 14, 90, 32);
            btnNext.SetBounds(266, 14, 100, 32);
            btnCancel.SetBounds(376, 14, 90, 32);
            bottom.Controls.Add(btnRepair);
            bottom.Controls.Add(btnBack);
            bottom.Controls.Add(btnNext);
            bottom.Controls.Add(btnCancel);
            // Back is only visible on page 1, so in practice it always returns to page 0.
            btnBack.Click += (s, e) => ShowPage(page - 1);
            btnNext.Click += (s, e) => OnNext();
            btnCancel.Click += (s, e) => Close();
            btnRepair.Click += (s, e) => OnRepair();

            // 安裝程式預設裝到桌面（所有使用者看得到就行）
            txtPath.Text = updater ? exeDir : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "那個谷");
            // Page 0 is the check page in updater mode, which starts a network check right away.
            ShowPage(0);
        }

        /// <summary>
        /// Paints the side image stretched over the left strip and a one-pixel divider at x=239. If
        /// the image failed to load, only the divider is drawn.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            if (side != null) g.DrawImage(side, new Rectangle(0, 0, 240, 460));
            using (Pen p = new Pen(Color.FromArgb(200, 225, 205)))
                g.DrawLine(p, 239, 0, 239, 460);
        }

        /// <summary>
        /// Primary buttons get a filled green look and the others white. The same style is used for
        /// the Browse button built on page 1.
        /// </summary>
        static void StyleButton(Button b, string text, bool primary)
        {
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = primary ? DarkGreen : Color.FromArgb(170, 200, 175);
            b.BackColor = primary ? Green : Color.White;
            b.ForeColor = primary ? Color.White : Color.FromArgb(40, 70, 45);
            b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Labels go into content, which ShowPage clears. Returned labels stay valid only until the
        /// page changes.
        /// </summary>
        Label AddLabel(string text, int x, int y, int w, int h, float size, bool bold, Color color)
        {
            Label l = new Label();
            l.Text = text; l.SetBounds(x, y, w, h);
            l.Font = new Font("Microsoft JhengHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            content.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Draws the 70-pixel mint banner used at the top of the path and progress pages. The head
        /// image is added on its right only if it loaded.
        /// </summary>
        void AddHeader(string title, string sub)
        {
            Panel p = new Panel();
            p.SetBounds(0, 0, 480, 70);
            p.BackColor = Mint;
            content.Controls.Add(p);
            Label t = new Label();
            t.Text = title; t.SetBounds(24, 12, 340, 26);
            t.Font = new Font("Microsoft JhengHei UI", 13f, FontStyle.Bold);
            t.ForeColor = DarkGreen;
            p.Controls.Add(t);
            Label s = new Label();
            s.Text = sub; s.SetBounds(26, 40, 360, 22);
            s.ForeColor = Color.FromArgb(80, 110, 85);
            p.Controls.Add(s);
            if (head != null)
            {
                PictureBox pb = new PictureBox();
                pb.Image = head; pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.SetBounds(392, 8, 76, 56); pb.BackColor = Mint;
                p.Controls.Add(pb);
            }
        }

        /// <summary>
        /// Every page is rebuilt from scratch. Shared controls such as txtPath, bar and the status
        /// labels are added again, so their text and values survive page changes.
        /// </summary>
        void ShowPage(int p)
        {
            page = p;
            content.Controls.Clear();

            // Button states are reset here and then changed by each Build method, for example
            // BuildCheck disables Next until the check ends.
            btnBack.Visible = !updaterMode && p == 1;
            btnRepair.Visible = updaterMode && p == 0;
            btnNext.Visible = true;
            btnNext.Enabled = true;
            btnCancel.Visible = true;
            btnCancel.Enabled = true;
            // On the updater's first page, Cancel reads as Close because no work is running yet.
            btnCancel.Text = (updaterMode && p == 0) ? "關閉" : "取消";

            // Any page number other than 0, 1 or 2 falls through to the finish page.
            if (p == 0) { if (updaterMode) BuildCheck(); else BuildWelcome(); }
            else if (p == 1) BuildPath();
            else if (p == 2) BuildInstall();
            else BuildFinish();
        }

        void BuildWelcome()
        {
            if (logo != null)
            {
                PictureBox pb = new PictureBox();
                pb.Image = logo; pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.SetBounds(90, 24, 300, 190);
                content.Controls.Add(pb);
            }
            AddLabel("歡迎來到 那個谷！", 40, 226, 400, 32, 15f, true, DarkGreen);
            // The wording depends only on whether a .pak was found at startup.
            if (pakPath != null)
                AddLabel("找到安裝包「那個谷安裝包.pak」。\r\n這個安裝程式會把遊戲解壓縮到你選擇的資料夾，\r\n不需要連上網路（約 20 GB）。\r\n\r\n" +
                         "裝完之後可以把安裝包刪掉，之後的更新用「那個谷更新器」。\r\n\r\n按「下一步」繼續。", 42, 266, 420, 130, 9.75f, false, TextColor);
            else
                AddLabel("這個安裝程式會從網路下載遊戲檔案（約 20 GB），\r\n並安裝到你選擇的資料夾。\r\n\r\n" +
                         "下載途中如果斷線，重新執行安裝程式並選同一個資料夾，\r\n已經下載好的部分不會重抓。\r\n\r\n按「下一步」繼續。", 42, 266, 420, 130, 9.75f, false, TextColor);
            // Resets the Next text, because the path and check pages rename it.
            btnNext.Text = "下一步 >";
        }

        /// <summary>
        /// Builds the folder page. txtPath keeps its earlier value, so going back and forward does
        /// not lose the chosen folder.
        /// </summary>
        void BuildPath()
        {
            AddHeader("選擇安裝位置", "遊戲會安裝到下面這個資料夾");
            AddLabel("安裝到：", 26, 96, 200, 22, 9.75f, false, TextColor);
            txtPath.SetBounds(28, 122, 336, 26);
            content.Controls.Add(txtPath);

            Button b = new Button();
            StyleButton(b, "瀏覽…", false);
            b.SetBounds(372, 120, 84, 30);
            b.Click += (s, e) =>
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                {
                    f.Description = "選擇要安裝 那個谷 的位置（會在裡面建立「那個谷」資料夾）";
                    // The game's folder name is always added under the chosen folder, so picking
                    // D:\Games installs into a subfolder of it.
                    if (f.ShowDialog(this) == DialogResult.OK) txtPath.Text = Path.Combine(f.SelectedPath, "那個谷");
                }
            };
            content.Controls.Add(b);

            lblSpace.SetBounds(28, 166, 430, 60);
            lblSpace.ForeColor = Color.FromArgb(80, 110, 85);
            content.Controls.Add(lblSpace);
            txtPath.TextChanged += (s, e) => UpdateSpace();
            // Runs once right away so the free-space line shows before any typing.
            UpdateSpace();

            AddLabel("提示：路徑可以有中文。安裝到桌面不需要系統管理員權限。\r\n裝完後遊戲資料夾裡會有「那個谷更新器」，之後更新遊戲用它。",
                28, 236, 430, 50, 9f, false, Color.Gray);
            btnNext.Text = "安裝";
        }

        /// <summary>
        /// Shows the drive's free space for the current text. A path that cannot be resolved, or a
        /// root that is not a drive, throws, and then only the size requirement is shown.
        /// </summary>
        void UpdateSpace()
        {
            string req = "需要空間：約 20 GB";
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(txtPath.Text));
                DriveInfo d = new DriveInfo(root);
                lblSpace.Text = req + "\r\n" + root + " 可用空間：" + FormatSize(d.AvailableFreeSpace);
            }
            catch { lblSpace.Text = req; }
        }

        // ---- 檢查更新（桌面「那個谷更新器」開啟時的第 0 頁）----
        void BuildCheck()
        {
            AddHeader("檢查更新", "那個谷 更新器：保持遊戲在最新版本");
            // In updater mode txtPath holds exeDir, so this reads the version file in the folder
            // the updater runs from.
            lblCurrent = AddLabel("目前版本：" + ReadLocalName(), 28, 88, 420, 22, 10.5f, false, TextColor);
            lblLatest = AddLabel("最新版本：檢查中…", 28, 112, 420, 22, 10.5f, true, DarkGreen);
            AddLabel("更新內容：", 28, 142, 200, 20, 9.75f, false, TextColor);
            txtNote = new TextBox();
            txtNote.Multiline = true; txtNote.ReadOnly = true;
            txtNote.ScrollBars = ScrollBars.Vertical;
            txtNote.BackColor = Color.FromArgb(248, 252, 248);
            txtNote.SetBounds(28, 164, 428, 150);
            content.Controls.Add(txtNote);
            lblNeed = AddLabel("", 28, 324, 430, 60, 9.75f, false, Color.FromArgb(80, 110, 85));
            btnNext.Text = "更新";
            // Next and Repair stay disabled until CheckWork posts its result, so neither can act
            // on a half-built plan.
            btnNext.Enabled = false;
            btnRepair.Enabled = false;
            checkDone = false; fullVerify = false;
            // CheckWork runs on a background worker and reports back only through BeginInvoke.
            StartWorker(() => CheckWork(false));
        }
        Label lblCurrent, lblLatest, lblNeed;
        TextBox txtNote;

        /// <summary>
        /// Only the first line is used. Install writes the display name there and the version
        /// number on the second line. A missing or unreadable file gives "（未知）".
        /// </summary>
        string ReadLocalName()
        {
            try
            {
                string[] t = File.ReadAllLines(Path.Combine(txtPath.Text, Program.VersionFile));
                localName = t.Length > 0 ? t[0].Trim() : "";
            }
            catch { localName = ""; }
            return localName == "" ? "（未知）" : localName;
        }

        // verifyAll：修復模式，不看紀錄檔，每個檔案都重新檢查
        void CheckWork(bool verifyAll)
        {
            try
            {
                LoadManifest();
                // True means a new updater was started and this window is closing, or the
                // self-update was cancelled. Either way no plan is built.
                if (SelfUpdate()) return;
                BeginInvoke((MethodInvoker)(() =>
                {
                    lblLatest.Text = "最新版本：" + (latestName == "" ? manifestVersion : latestName);
                    txtNote.Text = latestNote == "" ? "（沒有說明）" : latestNote.Replace("\r\n", "\n").Replace("\n", "\r\n");
                    lblNeed.Text = "正在比對本機檔案…";
                }));
                // MakePlan runs on this worker thread, so each progress message is sent to the UI
                // thread.
                MakePlan(txtPath.Text, verifyAll, msg => BeginInvoke((MethodInvoker)(() => lblNeed.Text = msg)));
                if (cancel) return;
                BeginInvoke((MethodInvoker)(() =>
                {
                    checkDone = true;
                    btnRepair.Enabled = true; btnNext.Enabled = true;
                    // When nothing is missing and nothing is to be deleted, Next launches the game
                    // instead of updating.
                    if (plan.Count == 0 && toDelete.Count == 0)
                    {
                        lblNeed.Text = "已是最新版本，所有檔案都完整。";
                        btnNext.Text = "啟動遊戲";
                    }
                    else
                    {
                        // For example, 3 files of 1.5 GB and 2 stale files give two lines: "需要下載：3
                        // 個檔案，約 1.50 GB。" and "需要刪除：2 個舊檔案。".
                        lblNeed.Text = (plan.Count > 0 ? "需要下載：" + plan.Count + " 個檔案，約 " + FormatSize(planBytes) + "。" : "")
                            + (toDelete.Count > 0 ? (plan.Count > 0 ? "\r\n" : "") + "需要刪除：" + toDelete.Count + " 個舊檔案。" : "");
                        btnNext.Text = "更新";
                    }
                }));
            }
            catch (Exception ex)
            {
                // A cancel during closing throws out of the network calls, so errors seen after a
                // cancel are not shown.
                if (cancel) return;
                BeginInvoke((MethodInvoker)(() =>
                {
                    lblLatest.Text = "最新版本：無法取得";
                    lblNeed.Text = ex.Message;
                    // checkDone stays false, so OnNext launches the game instead of starting an
                    // update with no plan.
                    btnRepair.Enabled = true; btnNext.Enabled = true; btnNext.Text = "啟動遊戲";
                    checkDone = false;
                }));
            }
        }

        /// <summary>
        /// After the user agrees, fullVerify makes BuildInstall skip the cached plan and makes
        /// MakePlan hash every file whose size matches, ignoring the record.
        /// </summary>
        void OnRepair()
        {
            if (MessageBox.Show(this, "修復會重新檢查所有遊戲檔案（約 20 GB），需要幾分鐘，\r\n壞掉或不見的檔案會重新下載。要開始嗎？",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            fullVerify = true;
            ShowPage(2);
        }

        /// <summary>
        /// Compares the running executable's SHA-256 with the manifest's setup hash. On a mismatch
        /// it downloads the new build beside it, swaps the files, starts the new one and closes
        /// this window.
        /// </summary>
        bool SelfUpdate()
        {
            if (setupSha == "" || setupSize <= 0) return false;
            // The --no-selfupdate argument turns the check off entirely.
            foreach (string a in Environment.GetCommandLineArgs()) if (a == "--no-selfupdate") return false;
            string cur = Application.ExecutablePath;
            if (Hex(HashFile(cur)) == setupSha) return false;
            BeginInvoke((MethodInvoker)(() => lblNeed.Text = "正在更新「那個谷更新器」本身…"));
            string tmp = cur + ".new";
            // The whole updater is fetched as one blob addressed by its hash. DownloadChunk checks
            // the hash before returning.
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite)) DownloadChunk(fs, 0, setupSha, setupSize);
            if (cancel) { try { File.Delete(tmp); } catch { } return true; }
            // Any .old file left by an earlier swap is removed first, since File.Move fails when
            // the destination exists.
            if (File.Exists(cur + ".old")) File.Delete(cur + ".old");
            // Windows lets a running executable be renamed but not overwritten, so it is moved
            // aside to free its name for the new copy.
            File.Move(cur, cur + ".old");
            File.Move(tmp, cur);
            Process.Start(cur);
            // Setting page to -1 before Close skips the abort question in OnFormClosing.
            BeginInvoke((MethodInvoker)(() => { page = -1; Close(); }));
            return true;
        }
        /// <summary>
        /// Asks for confirmation only while the progress page has a live worker. It then sets
        /// cancel for every loop and waits up to 3 seconds for the worker before closing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (page == 2 && worker != null && worker.IsAlive)
            {
                string msg = updaterMode ? "確定要中止更新嗎？\r\n下次開啟更新器會接著下載。"
                                         : "確定要中止安裝嗎？\r\n已下載的部分會保留，下次選同一個資料夾會接著下載。";
                if (MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true; return;
                }
            }
            cancel = true;
            if (worker != null && worker.IsAlive) worker.Join(3000);
            base.OnFormClosing(e);
        }

        // ==================================================
        // 安裝 / 更新
        // ==================================================

        void Install(string dir, bool reusePlan, bool verifyAll)
        {
            // Runs on the worker thread. It plans unless the updater's plan can be reused, checks
            // disk space, fetches or extracts, then finishes the folder. It always ends on page 3
            // unless cancelled.
            try
            {
                // reusePlan is true only for the updater after a finished check without repair. In
                // that case files, plan and toDelete are already filled.
                if (!reusePlan)
                {
                    LoadManifest();
                    Directory.CreateDirectory(dir);
                    MakePlan(dir, verifyAll, msg => Report(msg));
                }
                if (cancel) return;

                // Estimates bytes still to write by subtracting what is already on disk. For
                // example, a 100 MB file with a 60 MB .part and no target needs 40 MB, and
                // negative results count as 0.
                long remainingBytes = 0;
                foreach (FileEntry f in plan)
                {
                    string target = Target(dir, f);
                    long g = File.Exists(target + ".part") ? new FileInfo(target + ".part").Length : 0;
                    long d = File.Exists(target) ? new FileInfo(target).Length : 0;
                    remainingBytes += Math.Max(0, f.Size - g - d);
                }
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(dir));
                // Keeps a 200 MB margin above the estimate before any download starts.
                if (drive.AvailableFreeSpace < remainingBytes + 200L * 1024 * 1024)
                    throw new Exception("磁碟空間不足：需要約 " + FormatSize(remainingBytes) + "，" + drive.Name + " 只剩 " + FormatSize(drive.AvailableFreeSpace) + "。");

                // doneBytes then grows as PrepareFile counts chunks that are already valid, so the
                // progress bar can start above zero on a resumed run.
                started = DateTime.Now; doneBytes = 0; sessionBytes = 0;
                // At least 1 so the percentage divisions in Report never divide by zero.
                totalSize = Math.Max(1, planBytes);

                if (pakPath != null)
                    ExtractFromPak(dir);
                else
                    RunParallel(dir);
                if (cancel) return;
                // failure holds the first exception thrown by any download thread. It is rethrown
                // here so the normal error page shows it.
                if (failure != null) throw failure;

                // Cleanup, the version file and the record are written only after every planned
                // file is in place. An interrupted run therefore still shows the old version.
                DeleteRemoved(dir);
                // Line one is the display name, or the version when no name exists. Line two is
                // the version.
                File.WriteAllText(Path.Combine(dir, Program.VersionFile), (latestName == "" ? manifestVersion : latestName) + "\r\n" + manifestVersion + "\r\n");
                SaveRecord(dir);
                if (!updaterMode) BecomeUpdater(dir);
                finishedOk = true;
            }
            catch (Exception ex)
            {
                if (cancel) return;
                lastError = "錯誤：" + ex.Message;
                finishedOk = false;
            }
            // Both success and failure show page 3. After a cancel the form is closing, so no page
            // is shown.
            if (!cancel) BeginInvoke((MethodInvoker)(() => ShowPage(3)));
        }

        /// <summary>
        /// Manifest paths use forward slashes and are converted to Windows separators under dir.
        /// </summary>
        static string Target(string dir, FileEntry f)
        {
            return Path.Combine(dir, f.Path.Replace('/', '\\'));
        }

        /// <summary>
        /// Uses the .pak's embedded manifest when present. Otherwise it tries the server up to 4
        /// times, waiting 2, 4, 6 and then 8 seconds after each failure. It then parses the JSON
        /// into the version fields, the setup hash, removed paths and the file list.
        /// </summary>
        void LoadManifest()
        {
            string json = null;
            Exception last = null;
            // 有離線安裝包就先讀它裡面的檔案清單
            if (pakPath != null) json = ReadPakManifest();
            for (int i = 0; i < 4 && json == null; i++)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                        wc.Encoding = Encoding.UTF8;
                        // The ticks query string makes every request URL unique, so a cached copy
                        // of the manifest is not reused.
                        json = wc.DownloadString(BaseUrl + "/manifest.json?t=" + DateTime.UtcNow.Ticks);
                    }
                }
                catch (Exception ex)
                {
                    last = ex;
                    // Once cancel is set, the error is rethrown at once instead of retrying.
                    if (cancel) throw;
                    Thread.Sleep(2000 * (i + 1));
                }
            }
            if (json == null) throw new Exception("連不到下載伺服器（" + (last == null ? "" : last.Message) + "），請檢查網路後重試。");
            JavaScriptSerializer jss = new JavaScriptSerializer();
            // Raises the serializer's length limit so a large file list can be parsed.
            jss.MaxJsonLength = int.MaxValue;
            // "version" and "files" are required. A missing key throws, and the caller's catch
            // turns that into an error message.
            Dictionary<string, object> root = (Dictionary<string, object>)jss.DeserializeObject(json);
            manifestVersion = Convert.ToString(root["version"]);
            latestName = root.ContainsKey("versionName") ? Convert.ToString(root["versionName"]) : "";
            latestNote = root.ContainsKey("note") ? Convert.ToString(root["note"]) : "";
            if (root.ContainsKey("setup"))
            {
                Dictionary<string, object> st = (Dictionary<string, object>)root["setup"];
                setupSha = Convert.ToString(st["sha256"]);
                setupSize = Convert.ToInt64(st["size"]);
            }
            removed = new List<string>();
            if (root.ContainsKey("removed"))
            {
                foreach (object o in (object[])root["removed"])
                {
                    string p = Convert.ToString(o);
                    // Removed paths with ".." or a root are skipped quietly, but the same problem
                    // in a file path aborts the load below.
                    if (!p.Contains("..") && !Path.IsPathRooted(p)) removed.Add(p);
                }
            }
            files = new List<FileEntry>();
            foreach (object o in (object[])root["files"])
            {
                Dictionary<string, object> f = (Dictionary<string, object>)o;
                FileEntry e = new FileEntry();
                e.Path = Convert.ToString(f["p"]);
                e.Size = Convert.ToInt64(f["size"]);
                e.Sha = Convert.ToString(f["sha256"]);
                if (e.Path.Contains("..") || Path.IsPathRooted(e.Path)) throw new Exception("檔案清單有不合法的路徑");
                // Each chunk is a pair of hash and size, listed in file order. Chunk offsets are
                // never stored; PrepareFile, VerifyEach and ExtractFromPak add up the sizes.
                foreach (object c in (object[])f["chunks"])
                {
                    object[] a = (object[])c;
                    e.Chunks.Add(new KeyValuePair<string, long>(Convert.ToString(a[0]), Convert.ToInt64(a[1])));
                }
                files.Add(e);
            }
        }

        List<FileEntry> files;
        List<FileEntry> plan;
        long totalSize;
        long planBytes;

        /// <summary>
        /// Puts every manifest file that is missing, has the wrong length or fails its hash into
        /// plan. Files of the right length are accepted without hashing when the record still
        /// matches. Then stale removed files are picked for toDelete and the record is saved.
        /// </summary>
        void MakePlan(string dir, bool verifyAll, Action<string> progress)
        {
            LoadRecord(dir);
            plan = new List<FileEntry>();
            planBytes = 0;
            for (int n = 0; n < files.Count; n++)
            {
                if (cancel) return;
                FileEntry f = files[n];
                string target = Target(dir, f);
                bool ok = false;
                if (File.Exists(target))
                {
                    FileInfo fi = new FileInfo(target);
                    if (fi.Length == f.Size)
                    {
                        // In repair mode the record is ignored and every file of the right length
                        // is hashed.
                        if (!verifyAll && RecordMatches(f, fi)) ok = true;
                        else
                        {
                            progress("正在檢查檔案：" + f.Path + "（" + (n + 1) + "/" + files.Count + "）");
                            // A file that hashes correctly is added to the record, so the next
                            // check can skip hashing it.
                            if (Hex(HashFile(target)) == f.Sha) { ok = true; Remember(dir, f); }
                        }
                    }
                }
                // planBytes counts whole file sizes, including parts already present. Install uses
                // it as the progress total.
                if (!ok) { plan.Add(f); planBytes += f.Size; }
            }
            toDelete = new List<string>();
            // Paths compare case-insensitively, matching Windows file names, so a removed path
            // that differs only in case from a current file is kept.
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileEntry f in files) keep.Add(f.Path);
            foreach (string p in removed)
            {
                string name = Path.GetFileName(p);
                // The updater, version file and record are never deleted, even if the manifest
                // lists them as removed.
                if (!keep.Contains(p) && !string.Equals(name, Program.UpdaterName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, Program.VersionFile, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, Program.RecordFile, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(Path.Combine(dir, p.Replace('/', '\\')))) toDelete.Add(p);
            }
            // Saves hashes found during this pass so an interrupted check does not repeat them.
            SaveRecord(dir);
        }

        /// <summary>
        /// Clears attributes so read-only files can be deleted, then removes any leftover .part
        /// file and the path's record entry. A file that fails to delete is skipped without
        /// stopping the others.
        /// </summary>
        void DeleteRemoved(string dir)
        {
            foreach (string p in toDelete)
            {
                string path = Path.Combine(dir, p.Replace('/', '\\'));
                try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } if (File.Exists(path + ".part")) File.Delete(path + ".part"); record.Remove(p); } catch { }
            }
            toDelete.Clear();
        }

        /// <summary>
        /// Maps a manifest path to an array of SHA-256 hex, length and last-write UTC ticks. Worker
        /// threads change it only inside FinishFile under recordLock.
        /// </summary>
        Dictionary<string, object> record = new Dictionary<string, object>();
        /// <summary>
        /// A missing, unreadable or non-object record file leaves it empty, which means every file
        /// of the right size gets hashed.
        /// </summary>
        void LoadRecord(string dir)
        {
            record = new Dictionary<string, object>();
            try
            {
                string p = Path.Combine(dir, Program.RecordFile);
                if (File.Exists(p))
                {
                    object o = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(p));
                    var d = o as Dictionary<string, object>;
                    if (d != null) record = d;
                }
            }
            catch { }
        }
        /// <summary>
        /// All three stored values must match. Touching or rewriting a file changes its write time
        /// and forces a fresh hash, even if its content is the same.
        /// </summary>
        bool RecordMatches(FileEntry f, FileInfo fi)
        {
            object o;
            if (!record.TryGetValue(f.Path, out o)) return false;
            object[] a = o as object[];
            if (a == null || a.Length < 3) return false;
            return Convert.ToString(a[0]) == f.Sha && Convert.ToInt64(a[1]) == fi.Length && Convert.ToInt64(a[2]) == fi.LastWriteTimeUtc.Ticks;
        }
        /// <summary>
        /// Reads the file after it reaches its final name, so the stored write time is the one
        /// RecordMatches will compare later.
        /// </summary>
        void Remember(string dir, FileEntry f)
        {
            FileInfo fi = new FileInfo(Target(dir, f));
            if (!fi.Exists) return;
            record[f.Path] = new object[] { f.Sha, fi.Length, fi.LastWriteTimeUtc.Ticks };
        }
        /// <summary>
        /// Attributes are reset to Normal before overwriting and set to Hidden afterwards. Any
        /// error is ignored, which only means more hashing next time.
        /// </summary>
        void SaveRecord(string dir)
        {
            try
            {
                string p = Path.Combine(dir, Program.RecordFile);
                if (File.Exists(p)) File.SetAttributes(p, FileAttributes.Normal);
                File.WriteAllText(p, new JavaScriptSerializer().Serialize(record));
                File.SetAttributes(p, FileAttributes.Hidden);
            }
            catch { }
        }

        // 安裝完把自己變成「那個谷更新器」，桌面放捷徑
        // 離線安裝：從嵌入資源取出「那個谷更新器」放在安裝資料夾。
        void BecomeUpdater(string dir)
        {
            // Puts an updater executable at Program.UpdaterName in dir and adds a desktop shortcut
            // to it. Errors in either step are ignored.
            string me = Application.ExecutablePath;
            string target = Path.Combine(dir, Program.UpdaterName);
            // Offline installs write the embedded "updater.exe" resource. If there is no such
            // resource, nothing is copied, but the shortcut is still made.
            if (pakPath != null)
            {
                try
                {
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater.exe"))
                    {
                        if (s != null)
                        {
                            if (File.Exists(target)) File.Delete(target);
                            using (FileStream f = new FileStream(target, FileMode.Create)) s.CopyTo(f);
                        }
                    }
                }
                catch { }
            }
            else
            {
                try
                {
                    // Does nothing when this executable already sits at the target path.
                    if (!string.Equals(Path.GetFullPath(me), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(target)) File.Delete(target);
                        bool sameVolume = string.Equals(Path.GetPathRoot(Path.GetFullPath(me)), Path.GetPathRoot(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase);
                        // On the same volume the running file is simply renamed into place. Across
                        // volumes it is copied, and a hidden cmd waits about three seconds with
                        // ping before deleting the original after this process has exited.
                        if (sameVolume) File.Move(me, target);
                        else
                        {
                            File.Copy(me, target);
                            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 >nul & del /f /q \"%SETUP_OLD_EXE%\"") { CreateNoWindow = true, UseShellExecute = false };
                            // The old path is passed through an environment variable, which the
                            // command line refers to inside quotes.
                            psi.EnvironmentVariables["SETUP_OLD_EXE"] = me;
                            Process.Start(psi);
                        }
                    }
                }
                catch { }
            }
            // Builds the desktop shortcut through the WScript.Shell COM object by late binding.
            // ",0" picks the first icon inside the updater executable.
            try
            {
                string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "那個谷更新器.lnk");
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { link });
                Type s = sc.GetType();
                s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
                s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "那個谷 更新器" });
                s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
        }

        // 讀離線安裝包開頭的檔案清單，並記下檔案資料的起始位置
        string ReadPakManifest()
        {
            // Layout: 8 header bytes, of which the first 6 are compared; a little-endian Int64
            // JSON length, limited to 1 to 64 MB; the UTF-8 manifest; then every file's data in
            // manifest order. For example, a 5,000-byte manifest puts data at byte 5,016.
            using (FileStream fs = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader r = new BinaryReader(fs))
            {
                byte[] magic = r.ReadBytes(8);
                if (Encoding.ASCII.GetString(magic, 0, 6) != "NGPAK1") throw new Exception("安裝包格式不正確，請重新下載。");
                long len = r.ReadInt64();
                if (len <= 0 || len > 64L * 1024 * 1024) throw new Exception("安裝包損壞，請重新下載。");
                byte[] json = r.ReadBytes((int)len);
                pakDataStart = 16 + len;
                return Encoding.UTF8.GetString(json);
            }
        }

        /// <summary>
        /// Clears cancel and starts one background thread, which will not keep the process alive
        /// after the window closes. The previous worker's reference is replaced.
        /// </summary>
        void StartWorker(ThreadStart work)
        {
            cancel = false;
            worker = new Thread(work);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Builds the progress page and starts Install on a worker. The folder and flags are read
        /// here on the UI thread so the worker never reads controls.
        /// </summary>
        void BuildInstall()
        {
            if (updaterMode) AddHeader(fullVerify ? "正在修復 那個谷" : "正在更新 那個谷", "請稍候，完成前不要關閉這個視窗");
            else if (pakPath != null) AddHeader("正在解壓縮 那個谷", "請稍候，完成前不要關閉這個視窗");
            else AddHeader("正在安裝 那個谷", "請稍候，下載完成前不要關閉這個視窗");
            lblStatus.SetBounds(28, 100, 430, 24);
            lblStatus.ForeColor = TextColor;
            content.Controls.Add(lblStatus);
            bar.SetBounds(28, 130, 428, 26);
            // The 0 to 1000 range gives the bar tenths of a percent. Report computes the value the
            // same way.
            bar.Minimum = 0; bar.Maximum = 1000; bar.Value = 0;
            content.Controls.Add(bar);
            lblDetail.SetBounds(28, 166, 430, 90);
            lblDetail.ForeColor = Color.FromArgb(90, 110, 95);
            content.Controls.Add(lblDetail);
            btnNext.Enabled = false;
            btnNext.Text = "下一步 >";
            lblStatus.Text = "正在取得檔案清單…";
            lblDetail.Text = "";
            string dir = txtPath.Text.Trim();
            // A repair or an incomplete check always plans again inside Install.
            bool reuse = updaterMode && checkDone && !fullVerify;     // 更新器：已經比對過就接著用結果
            bool verify = fullVerify;
            StartWorker(() => Install(dir, reuse, verify));
        }

        /// <summary>
        /// Resets the window title, which Report had changed to show a percentage, and shows
        /// success or the last error.
        /// </summary>
        void BuildFinish()
        {
            Text = updaterMode ? "那個谷 更新器" : "那個谷 安裝程式";
            string title, msg;
            if (!finishedOk)
            {
                title = updaterMode ? "更新沒有完成" : "安裝沒有完成";
                msg = lastError + "\r\n\r\n" + (updaterMode ? "請重新開啟更新器再試一次。" : "重新執行安裝程式並選同一個資料夾，會從中斷的地方繼續。");
            }
            else if (updaterMode)
            {
                title = fullVerify ? "修復完成！" : "更新完成！";
                msg = "那個谷已更新到 " + (latestName == "" ? manifestVersion : latestName) + "。";
            }
            else
            {
                title = "安裝完成！";
                msg = "那個谷已經安裝到：\r\n" + txtPath.Text + "\r\n\r\n執行資料夾裡的「那個谷登入器.exe」就可以開始遊戲。\r\n之後要更新遊戲，請開啟桌面的「那個谷更新器」。";
            }
            AddLabel(title, 40, 150, 400, 36, 16f, true, finishedOk ? DarkGreen : Color.Firebrick);
            AddLabel(msg, 42, 196, 420, 130, 9.75f, false, TextColor);
            if (head != null)
            {
                PictureBox pb = new PictureBox();
                pb.Image = head; pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.SetBounds(180, 40, 120, 90);
                content.Controls.Add(pb);
            }
            chkFinish.Text = updaterMode ? "啟動遊戲" : "開啟遊戲資料夾";
            chkFinish.Checked = true;
            chkFinish.SetBounds(42, 340, 300, 26);
            // The launch or open-folder option is offered only after success.
            chkFinish.Visible = finishedOk;
            content.Controls.Add(chkFinish);
            btnBack.Visible = false;
            btnCancel.Visible = false;
            btnNext.Text = "完成";
        }

        /// <summary>
        /// Page 0 goes to the path page in installer mode. In updater mode it updates when a
        /// finished check found work, and otherwise launches the game and closes. Page 1 normalises
        /// the path and starts installing. Page 3 closes.
        /// </summary>
        void OnNext()
        {
            if (page == 0)
            {
                if (!updaterMode) { ShowPage(1); return; }
                // 更新器：檢查完看有沒有東西要下載，沒有就直接啟動遊戲
                if (checkDone && plan != null && (plan.Count > 0 || toDelete.Count > 0)) ShowPage(2);
                else { LaunchGame(); Close(); }
            }
            else if (page == 1)
            {
                string dir = txtPath.Text.Trim();
                // Turns relative input into a full path. Text that cannot be a path stays on the
                // page with a message.
                try { dir = Path.GetFullPath(dir); }
                catch { MessageBox.Show(this, "路徑不正確，請重新選擇。", Text); return; }
                txtPath.Text = dir;
                ShowPage(2);
            }
            else if (page == 3)
            {
                // The checkbox is ignored after a failure because it is hidden then.
                if (finishedOk && chkFinish.Checked)
                {
                    if (updaterMode) LaunchGame();
                    else { try { Process.Start("explorer.exe", "\"" + txtPath.Text + "\""); } catch { } }
                }
                Close();
            }
        }

        /// <summary>
        /// Starts Program.LauncherName with the game folder as its working folder, or opens the
        /// folder when the launcher is missing. Start errors are ignored.
        /// </summary>
        void LaunchGame()
        {
            string exe = Path.Combine(txtPath.Text, Program.LauncherName);
            try
            {
                if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = txtPath.Text });
                else Process.Start("explorer.exe", "\"" + txtPath.Text + "\"");
            }
            catch { }
        }

        /// <summary>
        /// doneBytes counts progress, including chunks already valid, and is reduced when a
        /// download fails. sessionBytes counts only bytes moved in this run and is used for speed.
        /// </summary>
        long doneBytes = 0, sessionBytes = 0;
        DateTime started;
        Exception failure = null;
        /// <summary>
        /// pending counts queued or running jobs and changes only under the jobs lock. filesDone
        /// counts renamed files.
        /// </summary>
        int filesDone = 0, pending = 0;

        /// <summary>
        /// Written by whichever thread worked last, so the status line shows one active file, not
        /// all of them.
        /// </summary>
        string currentFile = "";
        /// <summary>
        /// Serialises FinishFile so renames and record saves from different threads do not overlap.
        /// </summary>
        readonly object recordLock = new object();

        // ---------------------------------------------------
        // 下載
        // 固定 8 條並行連線，大檔案切成 8 MB 一段多條同時抓，
        // 有逾時、斷線、校驗錯誤都自動重試，
        // 接著既有的 .part 下載，每段下完就驗證。
        // ---------------------------------------------------

        DateTime lastReport = DateTime.MinValue;

        // 一個檔案的下載進度
        class FileState
        {
            public FileEntry File;
            public string Part;          // 暫存檔
            public string Target;        // 正式檔路徑
            /// <summary>
            /// Decremented under a lock on this object as each chunk passes its hash. The thread
            /// that brings it to zero renames the file.
            /// </summary>
            public int Remaining;        // 這個檔案還沒驗證完的分塊數
        }

        // 檔案清單裡的一段（自己有 SHA-256）
        class ChunkState
        {
            public FileState File;
            public long Offset, Size;    // 在正式檔裡的位置與長度
            public string Hash;          // 這一段的 SHA-256
            /// <summary>
            /// Number of pieces of this chunk not yet downloaded. The thread that brings it to zero
            /// hashes the whole chunk.
            /// </summary>
            public int Remaining;        // 這一段還沒下完的片數
            /// <summary>
            /// A chunk is re-queued after a hash mismatch up to two times. The third mismatch fails
            /// the whole run.
            /// </summary>
            public int Attempts;         // 校驗失敗重下的次數
        }

        // 一個要下的片（最多 8 MB）
        class Job
        {
            public ChunkState Chunk;
            public long Offset;          // 在這一段裡的位移
            public long Length;          // 要下幾個位元組
            /// <summary>
            /// A piece may fail on the network 12 times. The 13th failure fails the run, while
            /// slow-line aborts are not counted.
            /// </summary>
            public int Errors;           // 連不上、超時的次數
        }

        /// <summary>
        /// A 20 MB chunk becomes three jobs of 8, 8 and 4 MB, each fetched with its own range
        /// request.
        /// </summary>
        const long PieceSize = 8L * 1024 * 1024;   // 大檔案每片 8 MB
        /// <summary>
        /// The number of worker threads in RunParallel. DownloadPiece's slow-line check also uses
        /// it as the number of connections.
        /// </summary>
        const int ParallelDownloads = 8;           // 固定同時下載的檔案（分塊）數

        /// <summary>
        /// Copies each planned file's chunks from the .pak into its .part, hashing every chunk,
        /// then renames it through FinishFile. Any bad hash or short read aborts the whole install.
        /// </summary>
        void ExtractFromPak(string dir)
        {
            failure = null; filesDone = 0;
            // 算每個檔案在 .pak 裡的起始位置（所有檔案串在一起，不分塊）
            Dictionary<string,long> start = new Dictionary<string,long>();
            long pos = pakDataStart;
            // Offsets cover every manifest file, not only planned ones, because the .pak stores
            // all files back to back. For example, with data starting at 5,016 and a first file of
            // 100 bytes, the second file starts at 5,116.
            foreach (FileEntry f in files) { start[f.Path] = pos; pos += f.Size; }
            long pkSize = new FileInfo(pakPath).Length;
            // Checks up front that the .pak is long enough for all the data, so a half-downloaded
            // pack fails before anything is written.
            if (pkSize < pos) throw new Exception("安裝包不完整（可能沒下載完），請重新下載。");

            byte[] buf = new byte[1024 * 1024];
            using (FileStream pk = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.Read, buf.Length))
            {
                foreach (FileEntry f in plan)
                {
                    if (cancel) return;
                    currentFile = f.Path;
                    FileState st = new FileState();
                    st.File = f; st.Target = Target(dir, f); st.Part = st.Target + ".part";
                    Directory.CreateDirectory(Path.GetDirectoryName(st.Target));
                    pk.Position = start[f.Path];
                    // Create empties any old .part. Extraction always writes the whole file again,
                    // with no resume.
                    using (FileStream o = new FileStream(st.Part, FileMode.Create, FileAccess.Write, FileShare.None, buf.Length))
                    {
                        foreach (KeyValuePair<string, long> c in f.Chunks)
                        {
                            using (SHA256 s = SHA256.Create())
                            {
                                long left = c.Value;
                                while (left > 0)
                                {
                                    if (cancel) return;
                                    // Reads at most one buffer and never past the chunk's end, so
                                    // the hash covers exactly the chunk's bytes.
                                    int n = pk.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                    if (n <= 0) throw new Exception("安裝包不完整，請重新下載。");
                                    s.TransformBlock(buf, 0, n, null, 0);
                                    o.Write(buf, 0, n);
                                    left -= n;
                                    Interlocked.Add(ref doneBytes, n);
                                    Interlocked.Add(ref sessionBytes, n);
                                    Report(null);
                                }
                                s.TransformFinalBlock(buf, 0, 0);
                                if (Hex(s.Hash) != c.Key) throw new Exception("安裝包裡的「" + f.Path + "」損壞，請重新下載安裝包。");
                            }
                        }
                    }
                    // The old target is removed so the File.Move in FinishFile does not fail
                    // because the name is taken.
                    if (File.Exists(st.Target)) File.Delete(st.Target);
                    FinishFile(dir, st);
                }
            }
        }

        // 開一個以上的執行緒分工合作
        void RunParallel(string dir)
        {
            // Prepares every planned file first, filling the queue, and only then starts the eight
            // workers. It returns after all of them exit.
            failure = null;
            filesDone = 0;
            pending = 0;
            Queue<Job> jobs = new Queue<Job>();
            for (int i = 0; i < plan.Count; i++)
            {
                if (cancel) return;
                FileState st = PrepareFile(dir, plan[i], jobs);
                // Files whose chunks all passed already are renamed here, and they add nothing to
                // the queue.
                if (st.Remaining == 0) FinishFile(dir, st);   // 已經下載好了，只要改名
            }
            Thread[] threads = new Thread[ParallelDownloads];
            for (int i = 0; i < threads.Length; i++)
            {
                threads[i] = new Thread(() => WorkLoop(dir, jobs));
                threads[i].IsBackground = true;
                threads[i].Start();
            }
            foreach (Thread t in threads) t.Join();
        }

        // 把一段切成小片，放進下載隊列
        void EnqueueChunk(ChunkState c, Queue<Job> jobs)
        {
            // The caller must hold the jobs lock, because pending is changed here. A chunk of size
            // 0 adds no jobs and sets Remaining to 0.
            int pieces = 0;
            for (long off = 0; off < c.Size; off += PieceSize)
            {
                Job j = new Job();
                j.Chunk = c; j.Offset = off;
                j.Length = Math.Min(PieceSize, c.Size - off);
                jobs.Enqueue(j);
                pieces++;
            }
            c.Remaining = pieces;
            pending += pieces;
        }

        // 檢查某一段的 SHA-256
        bool VerifyRange(string path, long offset, long size, string hash)
        {
            // Hashes size bytes from offset and compares the result with the expected hex. If the
            // file ends early it returns false.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                fs.Position = offset;
                byte[] buf = new byte[1024 * 1024];
                long left = size;
                while (left > 0)
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) return false;
                    sha.TransformBlock(buf, 0, n, null, 0);
                    left -= n;
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash) == hash;
            }
        }

        // 檔案全部驗證完就改名成正式檔案
        void FinishFile(string dir, FileState st)
        {
            // A file counts as installed once it has its real name and a record entry. Saving the
            // record after every file lets a later run skip files that finished before an
            // interruption.
            lock (recordLock)
            {
                // File.Move fails if the target exists. PrepareFile moves it aside and
                // ExtractFromPak deletes it before calling this.
                File.Move(st.Part, st.Target);
                Remember(dir, st.File);
                SaveRecord(dir);
                filesDone++;
            }
        }

        // 準備一個檔案：檢查已有的部分，不對的段放進下載隊列
        FileState PrepareFile(string dir, FileEntry f, Queue<Job> jobs)
        {
            // Sets up a file's .part, checks what it already holds, and queues every chunk that
            // fails its hash. Valid chunks are added to doneBytes.
            FileState st = new FileState();
            st.File = f;
            st.Target = Target(dir, f);
            st.Part = st.Target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(st.Target));

            // 「更新器」要把現在的檔案留下來當作來源：改名成 .part
            if (File.Exists(st.Target))
            {
                // An existing target with wrong content becomes the .part, so chunks that still
                // match are reused instead of downloaded.
                if (File.Exists(st.Part)) File.Delete(st.Part);
                File.Move(st.Target, st.Part);
            }

            // 找出哪些段是對的（上次中斷留下的、下次可以直接用）
            bool[] ok = new bool[f.Chunks.Count];
            // An empty or missing .part skips hashing; all its chunks stay false and are queued.
            if (File.Exists(st.Part) && new FileInfo(st.Part).Length > 0)
            {
                Report("檢查已下載的部分：" + f.Path);
                ok = VerifyEach(st.Part, f);
            }

            // 先把暫存檔的長度做對，下載就能直接寫到正確的位置
            using (FileStream fs = new FileStream(st.Part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                // Once the file has its final length, each piece can write at its own offset in
                // any order.
                if (fs.Length != f.Size) fs.SetLength(f.Size);   // 不夠就補 0、太長就剪掉
            }

            long offset = 0;
            for (int n = 0; n < f.Chunks.Count; n++)
            {
                if (ok[n])
                {
                    Interlocked.Add(ref doneBytes, f.Chunks[n].Value);
                }
                else
                {
                    ChunkState c = new ChunkState();
                    c.File = st;
                    c.Offset = offset;
                    c.Size = f.Chunks[n].Value;
                    c.Hash = f.Chunks[n].Key;
                    // Workers have not started yet, but EnqueueChunk still needs the jobs lock for
                    // pending.
                    lock (jobs) EnqueueChunk(c, jobs);
                    // Counts chunks, not pieces, because a file finishes chunk by chunk.
                    st.Remaining++;
                }
                offset += f.Chunks[n].Value;
            }
            return st;
        }

        /// <summary>
        /// Each worker takes one piece at a time. When a chunk's last piece lands it verifies the
        /// chunk, and when a file's last chunk passes it finishes the file. It exits when no work
        /// is left, on cancel, or when any worker has failed.
        /// </summary>
        void WorkLoop(string dir, Queue<Job> jobs)
        {
            while (true)
            {
                Job j;
                lock (jobs)
                {
                    while (jobs.Count == 0)
                    {
                        // An empty queue with pending above zero means other threads still hold
                        // pieces that may be put back. The thread waits up to 500 ms at a time
                        // instead of leaving.
                        if (pending == 0 || cancel || failure != null) return;   // 全部下完了
                        Monitor.Wait(jobs, 500);
                    }
                    if (cancel || failure != null) return;
                    j = jobs.Dequeue();
                }
                ChunkState c = j.Chunk;
                try
                {
                    currentFile = c.File.File.Path;
                    // false means a recoverable failure. DownloadPiece has already undone its
                    // progress bytes for the piece.
                    if (!DownloadPiece(j))
                    {
                        // 逾時、連線被關掉、或暫時讀不到 → 這一片放回隊列，稍後重新要
                        if (cancel) return;
                        if (j.Errors > 12) throw new Exception("下載 " + currentFile + " 一直失敗，請檢查網路後重試。");
                        // The piece keeps its Errors count when put back, so retries spread across
                        // threads still add up to the limit.
                        lock (jobs) { jobs.Enqueue(j); Monitor.PulseAll(jobs); }
                        continue;
                    }
                    if (cancel) return;

                    // 這一段全部下完了 → 檢查這一段的 SHA-256
                    bool chunkDone;
                    // Only the thread that brings this count to zero moves on to verify the chunk.
                    lock (c) { c.Remaining -= 1; chunkDone = c.Remaining == 0; }
                    if (chunkDone)
                    {
                        // Pieces are never hashed alone. The whole chunk is checked against its
                        // manifest hash after its last piece arrives.
                        if (VerifyRange(c.File.Part, c.Offset, c.Size, c.Hash))
                        {
                            bool fileDone;
                            lock (c.File) { c.File.Remaining -= 1; fileDone = c.File.Remaining == 0; }
                            if (fileDone) FinishFile(dir, c.File);   // 全部段都及格 → 改名
                        }
                        else
                        {
                            // 這一段壞了 → 整段重下
                            if (++c.Attempts > 2) throw new Exception("下載 " + currentFile + " 失敗：檔案檢查碼不符");
                            // The chunk's bytes were counted as done while its pieces arrived.
                            // They are taken back here before it is fetched again.
                            Interlocked.Add(ref doneBytes, -c.Size);
                            Report("下載的資料有誤，重新下載這一段…");
                            // Re-queuing adds the chunk's pieces to pending before the current
                            // piece is taken off below, so pending never drops to zero in between.
                            lock (jobs) { EnqueueChunk(c, jobs); Monitor.PulseAll(jobs); }
                        }
                    }
                    // PulseAll wakes threads waiting on an empty queue so they can see pending
                    // reach zero and exit.
                    lock (jobs) { pending -= 1; Monitor.PulseAll(jobs); }
                }
                catch (Exception ex)
                {
                    // Only the first exception is kept. Waking the others makes them see failure
                    // and stop.
                    lock (jobs) { if (failure == null) failure = ex; Monitor.PulseAll(jobs); }
                    return;
                }
            }
        }

        // 下載一片（可以是整段，也可以是段裡的一段）
        bool DownloadPiece(Job j)
        {
            // Writes one range of a chunk blob into the .part at the chunk offset plus the piece
            // offset. It returns false when the piece should be retried.
            ChunkState c = j.Chunk;
            long got = 0;
            HttpWebRequest req = null;
            try
            {
                // Each piece opens its own write stream with shared access, so eight threads can
                // write different ranges of the same .part at once.
                using (FileStream fs = new FileStream(c.File.Part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Position = c.Offset + j.Offset;
                    req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/b/" + c.Hash);
                    req.UserAgent = UserAgent;
                    req.Timeout = 20000;
                    req.ReadWriteTimeout = 20000;
                    // The Range header is inclusive and relative to the chunk blob. For example,
                    // the second 8 MB piece asks for bytes 8388608 to 16777215.
                    req.AddRange(j.Offset, j.Offset + j.Length - 1);
                    Stopwatch elapsed = Stopwatch.StartNew();
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    {
                        // A full 200 response is accepted only when this piece covers the whole
                        // chunk. Otherwise the data would land at the wrong offset.
                        if (resp.StatusCode != HttpStatusCode.PartialContent)
                            if (j.Offset != 0 || j.Length != c.Size) throw new IOException("伺服器不支援分段下載");
                        byte[] buf = new byte[128 * 1024];
                        int n;
                        while (got < j.Length && (n = s.Read(buf, 0, (int)Math.Min(buf.Length, j.Length - got))) > 0)
                        {
                            // Returns true on cancel so the caller does not re-queue. WorkLoop
                            // then sees cancel and exits.
                            if (cancel) return true;
                            fs.Write(buf, 0, n);
                            got += n;
                            Interlocked.Add(ref doneBytes, n);
                            Interlocked.Add(ref sessionBytes, n);
                            Report(null);
                            // 用了 15 秒還拉不到每條連線平均速度的 1/4，就放棄這條線路，另開一條
                            double sec = elapsed.Elapsed.TotalSeconds;
                            // For example, after 100 s of run time and 800 MB in this session, the
                            // average is 1 MB/s per connection. A piece that has 4 MB after 20 s
                            // (0.2 MB/s) is under a quarter of that and is dropped.
                            if (sec > 15)
                            {
                                double run = Math.Max(1, (DateTime.Now - started).TotalSeconds);
                                double avg = Interlocked.Read(ref sessionBytes) / run / ParallelDownloads;
                                if (got / sec < avg / 4) { req.Abort(); throw new TimeoutException("連線太慢"); }
                            }
                        }
                    }
                    // A body that ends before the requested length counts as a network error.
                    if (got != j.Length) throw new IOException("下載中斷");
                    fs.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Takes back the bytes this attempt added to progress. sessionBytes is left alone
                // because it only feeds the speed figure.
                Interlocked.Add(ref doneBytes, -got);
                if (cancel) return true;

                // 連線太慢不消耗重試次數，換一條線路重新要就好；
                // 其他網路錯誤才計入重試次數，並稍等再試
                if (ex is TimeoutException)
                    Report("有一條連線太慢，換一條重抓…");
                else
                {
                    j.Errors++;
                    Report("網路不穩，重新連線中…");
                    // Waits 1 second per error so far, never more than 6 seconds.
                    Thread.Sleep(Math.Min(j.Errors, 6) * 1000);
                }
                return false;
            }
        }

        // 回報進度；note 是 null 時顯示目前的檔案，並控制更新頻率
        void Report(string note)
        {
            // Called from the worker and download threads. The status text is built here and only
            // the control updates are posted to the UI thread.
            if (page != 2) return;                               // 只在安裝頁更新
            // Plain progress calls are limited to one every 200 ms. Calls with a message always go
            // through.
            if (note == null && (DateTime.Now - lastReport).TotalMilliseconds < 200) return;   // 控制更新頻率
            lastReport = DateTime.Now;
            long done = Interlocked.Read(ref doneBytes);
            long total = Math.Max(1, totalSize);
            double secs = Math.Max(1, (DateTime.Now - started).TotalSeconds);
            double speed = Interlocked.Read(ref sessionBytes) / secs;
            // The remaining time is shown only above 1 KB/s, so a stalled start does not give a
            // huge estimate.
            string left = speed > 1024 ? FormatTime((total - done) / speed) : "計算中";
            string status = note == null ? (pakPath != null ? "正在解壓縮：" : "正在下載：") + currentFile + "（已完成 " + filesDone + "/" + (plan == null ? 0 : plan.Count) + " 個檔案）" : note;
            string detail = started == DateTime.MinValue ? "" :
                "已完成 " + FormatSize(done) + " / " + FormatSize(total) + "（" + (done * 100 / total) + "%）\r\n" +
                "速度 " + FormatSize((long)speed) + "/秒　剩餘時間 約 " + left;
            // In tenths of a percent: 5 GB done of 20 GB gives 250, a quarter of the bar.
            int pct = (int)(done * 1000 / total);
            string title = (updaterMode ? "那個谷 更新器" : "那個谷 安裝程式") + (started == DateTime.MinValue ? "" : " - " + (done * 100 / total) + "%");
            // BeginInvoke can throw once the window handle is gone, for example while closing, and
            // those errors are ignored.
            try
            {
                BeginInvoke((MethodInvoker)(() =>
                {
                    lblStatus.Text = status;
                    lblDetail.Text = detail;
                    bar.Value = Math.Max(0, Math.Min(1000, pct));
                    Text = title;
                }));
            }
            catch { }
        }

        // 檢查檔案現在就有的部分，回傳每一段是不是對的
        // （讀一遍檔案就全部檢查完）
        bool[] VerifyEach(string path, FileEntry f)
        {
            bool[] ok = new bool[f.Chunks.Count];  // 預設全部為 false
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buf = new byte[1024 * 1024];
                long offset = 0;
                for (int i = 0; i < f.Chunks.Count; i++)
                {
                    KeyValuePair<string, long> c = f.Chunks[i];
                    long left = c.Value;
                    // A chunk that would run past the file's end is left false without reading it.
                    // A file cut short therefore keeps its earlier valid chunks.
                    if (offset + left <= fs.Length)
                    {
                        fs.Position = offset;
                        using (SHA256 sha = SHA256.Create())
                        {
                            while (left > 0)
                            {
                                // On cancel the flags found so far are returned and the rest stay
                                // false.
                                if (cancel) return ok;
                                int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                if (n <= 0) break;
                                sha.TransformBlock(buf, 0, n, null, 0);
                                left -= n;
                            }
                            sha.TransformFinalBlock(buf, 0, 0);
                            ok[i] = left == 0 && Hex(sha.Hash) == f.Chunks[i].Key;
                        }
                    }
                    offset += c.Value;
                }
            }
            return ok;
        }

        // 計算整個檔案的 SHA-256
        byte[] HashFile(string path)
        {
            // Hashes the whole file in 1 MB reads. On cancel it stops early and returns the hash
            // of the part read so far.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buf = new byte[1024 * 1024];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (cancel) break;
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return sha.Hash;
            }
        }

        /// <summary>
        /// Downloads one blob in order into fs, hashing as it writes, and resumes from the byte
        /// count with an open-ended Range after network errors. Each outer attempt starts again at
        /// offset, up to 3 attempts. Within an attempt, 8 network errors in a row are allowed, with
        /// waits of 3, 6, 9… seconds.
        /// </summary>
        void DownloadChunk(FileStream fs, long offset, string hash, long size)
        {
            int attempt = 1;
            while (true)
            {
                long got = 0;
                try
                {
                    fs.Position = offset;
                    byte[] buf = new byte[256 * 1024];
                    using (SHA256 sha = SHA256.Create())
                    {
                        int errs = 0;
                        while (got < size)
                        {
                            if (cancel) return;
                            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/b/" + hash);
                            req.UserAgent = UserAgent;
                            req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                            // Resume requests ask from byte got to the end. A server that answers
                            // 200 is rejected below, since the data would repeat bytes already
                            // written.
                            if (got > 0) req.AddRange(got);
                            try
                            {
                                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                                using (Stream s = resp.GetResponseStream())
                                {
                                    if (got > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                                        throw new Exception("伺服器不支援續傳");
                                    int n;
                                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        if (cancel) return;
                                        // Guards against a body longer than the manifest size,
                                        // which would otherwise run past the blob's space.
                                        if (got + n > size) throw new Exception("下載的資料比預期多");
                                        fs.Write(buf, 0, n);
                                        sha.TransformBlock(buf, 0, n, null, 0);
                                        got += n;
                                        Interlocked.Add(ref doneBytes, n);
                                        Interlocked.Add(ref sessionBytes, n);
                                        Report(null);
                                    }
                                }
                                // A response that ends cleanly resets the error count. The loop
                                // asks again only if got is still short of size.
                                errs = 0;
                            }
                            catch (WebException)
                            {
                                if (++errs > 8) throw;
                                Report("網路中斷，" + (errs * 3) + " 秒後重試…");
                                Thread.Sleep(3000 * errs);
                            }
                            catch (IOException)
                            {
                                if (++errs > 8) throw;
                                Report("網路中斷，" + (errs * 3) + " 秒後重試…");
                                Thread.Sleep(3000 * errs);
                            }
                        }
                        sha.TransformFinalBlock(buf, 0, 0);
                        if (Hex(sha.Hash) != hash) throw new Exception("檔案檢查碼不符");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Interlocked.Add(ref doneBytes, -got);
                    if (cancel) return;
                    // The third failed attempt, including a hash mismatch, is reported with the
                    // current file's name.
                    if (attempt >= 3) throw new Exception("下載 " + currentFile + " 失敗：" + ex.Message);
                    Report("下載的資料有誤，重新下載這一段…");
                    Thread.Sleep(2000);
                }
                attempt++;
            }
        }

        /// <summary>
        /// Lowercase hex, two characters per byte; a byte of 0xA7 gives "a7". Every hash comparison
        /// expects the manifest hashes in this form.
        /// </summary>
        static string Hex(byte[] b)
        {
            char[] c = new char[b.Length * 2];
            const string d = "0123456789abcdef";
            for (int i = 0; i < b.Length; i++) { c[i * 2] = d[b[i] >> 4]; c[i * 2 + 1] = d[b[i] & 15]; }
            return new string(c);
        }
        /// <summary>
        /// Uses binary units: 5,242,880 bytes gives "5.0 MB" and 1,610,612,736 gives "1.50 GB".
        /// </summary>
        static string FormatSize(long n)
        {
            if (n >= 1024L * 1024 * 1024) return (n / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            if (n >= 1024 * 1024) return (n / (1024.0 * 1024)).ToString("0.0") + " MB";
            if (n >= 1024) return (n / 1024.0).ToString("0") + " KB";
            return n + " B";
        }
        /// <summary>
        /// Truncates instead of rounding: 3,725 seconds gives "1 小時 2 分" and 75.9 seconds gives "1
        /// 分 15 秒".
        /// </summary>
        static string FormatTime(double s)
        {
            if (s < 60) return ((int)s) + " 秒";
            if (s < 3600) return ((int)(s / 60)) + " 分 " + ((int)(s % 60)) + " 秒";
            return ((int)(s / 3600)) + " 小時 " + ((int)(s % 3600 / 60)) + " 分";
        }

        /// <summary>
        /// The palette shared by the buttons, headers and labels.
        /// </summary>
        static readonly Color Green = Color.FromArgb(46, 160, 67);
        static readonly Color DarkGreen = Color.FromArgb(28, 110, 48);
        static readonly Color Mint = Color.FromArgb(236, 248, 238);
        static readonly Color TextColor = Color.FromArgb(50, 60, 52);
    }
}
