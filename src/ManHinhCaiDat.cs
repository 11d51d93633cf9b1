/*
 * Runs a one-window installer that takes a target folder from the user and then does the work on a
 * background thread. That thread checks free space, unpacks the embedded goi.zip resource into the
 * folder and runs the unpacked install.ps1 in a hidden PowerShell. It then builds a launcher EXE
 * from Run.cs and creates shortcuts. The worker and the UI share thuMucCai, logInstall and
 * exeMoTool, and the worker reaches controls only through DatTrangThai and HienXong, which marshal
 * onto the UI thread with Invoke. When the worker finishes, HienXong re-enables input and shows
 * either the launch button or the log button.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;

// Bo cai Media Support Tools: giai nen goi nhung vao thu muc cai, chay install.ps1 (hien tien do theo [i/7]),
// tao MediaSupportTools.exe tu Run.cs va loi tat Desktop + Start Menu.

internal class ManHinhCaiDat : Form
{
    /// <summary>
    /// Used for the window title, the shortcut names and the subfolder that OnChon appends to a
    /// picked folder.
    /// </summary>
    const string TEN_TOOL = "Media Support Tools";
    /// <summary>
    /// Used for the launcher EXE name and for the default install folder name.
    /// </summary>
    const string TEN_FILE = "MediaSupportTools";
    /// <summary>
    /// These must match the manifest resource names exactly, because GetManifestResourceStream
    /// returns null for any other name.
    /// </summary>
    const string RES_GOI = "goi.zip";
    const string RES_LOGO = "logo.png";

    // Ten cac buoc, theo so [i/7] ma install.ps1 in ra.
    static readonly string[] BUOC = {
        "Kiểm tra máy",
        "Cài thành phần hệ thống",
        "Cài bộ chạy phần mềm",
        "Cài bộ xử lý video",
        "Cài các thành phần của phần mềm",
        "Cài khung cửa sổ phần mềm",
        "Tải dữ liệu nhận chữ trên video",
        "Cài phông chữ và hoàn tất" };

    Label lblTen, lblPhienBan, lblTrangThai;
    TextBox txtThuMuc;
    Button btnChon, btnCai, btnMoTool, btnMoLog, btnDong;
    ProgressBar thanh;
    PictureBox anhLogo;

    /// <summary>
    /// thuMucCai is set on the UI thread by OnCai before the worker starts. logInstall and
    /// exeMoTool are written by the worker and read later by the button handlers. An empty string
    /// means the value has not been set.
    /// </summary>
    string thuMucCai = "", phienBan = "", logInstall = "", exeMoTool = "";

    /// <summary>
    /// WinForms and FolderBrowserDialog need a single-threaded apartment, so the STA attribute must
    /// stay on Main.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ManHinhCaiDat());
    }

    public ManHinhCaiDat()
    {
        // The version is read before the UI is built because lblPhienBan's text uses it. txtThuMuc
        // can only be filled afterwards, since DungGiaoDien creates it.
        phienBan = DocPhienBanTrongGoi();
        DungGiaoDien();
        txtThuMuc.Text = ThuMucMacDinh();
    }

    void DungGiaoDien()
    {
        Text = "Cài đặt " + TEN_TOOL;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 400);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        // If icon extraction fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        anhLogo = new PictureBox();
        anhLogo.SetBounds(24, 22, 56, 56);
        anhLogo.SizeMode = PictureBoxSizeMode.Zoom;
        anhLogo.Image = LogoTuResource();
        Controls.Add(anhLogo);
        lblTen = new Label();
        lblTen.SetBounds(92, 26, 440, 28);
        lblTen.Text = TEN_TOOL;
        lblTen.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
        lblTen.ForeColor = Color.FromArgb(90, 50, 160);
        Controls.Add(lblTen);

        lblPhienBan = new Label();
        lblPhienBan.SetBounds(94, 56, 440, 20);
        // When no version was found, the "Phiên bản …" part is dropped and only the trailing note
        // is shown.
        lblPhienBan.Text = (phienBan != "" ? "Phiên bản " + phienBan + "  —  " : "") + "cài đặt trên máy này (cần mạng)";
        lblPhienBan.ForeColor = Color.Gray;
        Controls.Add(lblPhienBan);

        Label lblThu = new Label();
        lblThu.SetBounds(24, 104, 512, 20);
        lblThu.Text = "Thư mục cài đặt:";
        Controls.Add(lblThu);

        txtThuMuc = new TextBox();
        txtThuMuc.SetBounds(24, 126, 408, 26);
        Controls.Add(txtThuMuc);
        btnChon = new Button();
        btnChon.SetBounds(440, 125, 96, 28);
        btnChon.Text = "Chọn…";
        btnChon.Click += new EventHandler(OnChon);
        Controls.Add(btnChon);

        Label lblGhiChu = new Label();
        lblGhiChu.SetBounds(24, 160, 512, 36);
        lblGhiChu.Text = "Không cần quyền quản trị. Cài lại hoặc cập nhật sẽ GIỮ NGUYÊN cài đặt, kênh và dữ liệu.";
        lblGhiChu.ForeColor = Color.Gray;
        Controls.Add(lblGhiChu);

        btnCai = new Button();
        btnCai.SetBounds(24, 204, 512, 40);
        btnCai.Text = "Cài đặt";
        btnCai.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        btnCai.BackColor = Color.FromArgb(90, 50, 160);
        btnCai.ForeColor = Color.White;
        btnCai.FlatStyle = FlatStyle.Flat;
        btnCai.Click += new EventHandler(OnCai);
        Controls.Add(btnCai);

        thanh = new ProgressBar();
        thanh.SetBounds(24, 262, 512, 20);
        thanh.Minimum = 0;
        thanh.Maximum = 100;
        Controls.Add(thanh);

        lblTrangThai = new Label();
        lblTrangThai.SetBounds(24, 290, 512, 44);
        lblTrangThai.Text = "";
        Controls.Add(lblTrangThai);

        // btnMoTool and btnMoLog sit at the same position, and HienXong never shows both: the
        // first appears on success, the second only on failure.
        btnMoTool = new Button();
        btnMoTool.SetBounds(24, 348, 260, 34);
        btnMoTool.Text = "Mở " + TEN_TOOL;
        btnMoTool.Visible = false;
        btnMoTool.Click += new EventHandler(OnMoTool);
        Controls.Add(btnMoTool);

        btnMoLog = new Button();
        btnMoLog.SetBounds(24, 348, 180, 34);
        btnMoLog.Text = "Mở nhật ký lỗi";
        btnMoLog.Visible = false;
        btnMoLog.Click += new EventHandler(OnMoLog);
        Controls.Add(btnMoLog);

        btnDong = new Button();
        btnDong.SetBounds(456, 348, 80, 34);
        btnDong.Text = "Đóng";
        btnDong.Click += new EventHandler(OnDong);
        Controls.Add(btnDong);
    }

    void OnChon(object s, EventArgs e)
    {
        FolderBrowserDialog dlg = new FolderBrowserDialog();
        dlg.Description = "Chọn thư mục cài " + TEN_TOOL;
        // Assigning text that is not a valid path can throw, so the dialog then opens at its
        // default location.
        try { dlg.SelectedPath = txtThuMuc.Text; } catch { }
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // For example, picking E:\Apps gives E:\Apps\Media Support Tools, while picking a folder
        // that already contains core is used unchanged.
        string pick = dlg.SelectedPath;
        // Da la thu muc cai cu (core\ ton tai) thi dung thang; goi thu muc khac = ghep them "Media Support Tools"
        if (Directory.Exists(Path.Combine(pick, "core"))) txtThuMuc.Text = pick;
        else txtThuMuc.Text = Path.Combine(pick, TEN_TOOL);
    }

    void OnCai(object s, EventArgs e)
    {
        // Whitespace and surrounding quotes are stripped, so a pasted "D:\Tools" with its quotes
        // still works.
        string dich = (txtThuMuc.Text == null) ? "" : txtThuMuc.Text.Trim().Trim('"');
        // Text of 3 characters or fewer is rejected, which covers empty input and a bare drive
        // root such as D:\; D:\X passes.
        if (dich.Length <= 3) { Bao("Hãy chọn một thư mục cài, ví dụ D:\\" + TEN_TOOL + " (không cài thẳng vào gốc ổ đĩa)."); return; }
        // GetFullPath resolves relative text against the current directory and throws on malformed
        // paths, which are reported before anything is touched.
        try { dich = Path.GetFullPath(dich); }
        catch (Exception ex) { Bao("Đường dẫn không hợp lệ: " + ex.Message); return; }
        thuMucCai = dich;
        // Input stays disabled so thuMucCai cannot change while the worker runs; HienXong turns it
        // back on.
        btnCai.Enabled = false; btnChon.Enabled = false; txtThuMuc.Enabled = false;
        btnMoTool.Visible = false; btnMoLog.Visible = false;
        // The window stays responsive while the worker runs. Because it is a background thread,
        // closing the window mid-install ends the process and the worker with it.
        new Thread(new ThreadStart(ChayCai)) { IsBackground = true }.Start();
    }

    void OnMoTool(object s, EventArgs e)
    {
        // Mo DUNG bai cai: EXE moi tao; neu khong co (loi tao EXE) thi fallback run.bat.
        try
        {
            string dich = exeMoTool;
            if (dich == "" || !File.Exists(dich)) dich = Path.Combine(thuMucCai, "run.bat");
            // Shell execution lets run.bat start through its file association. The working
            // directory is the install folder for both targets.
            Process.Start(new ProcessStartInfo(dich) { WorkingDirectory = thuMucCai, UseShellExecute = true });
            Close();
        }
        catch (Exception ex) { Bao("Không mở được tool: " + ex.Message); }
    }

    void OnMoLog(object s, EventArgs e)
    {
        // Opens the log in its associated program; any failure is ignored.
        try { if (logInstall != "" && File.Exists(logInstall)) Process.Start(logInstall); } catch { }
    }

    void OnDong(object s, EventArgs e) { Close(); }

    // ========= Quy trinh cai / cap nhat (chay nen, khong lam treo giao dien) =========
    void ChayCai()
    {
        try
        {
            // Free space is checked first, so a full drive fails before the tool folders are
            // deleted during extraction.
            KiemTraODia(thuMucCai);
            DatTrangThai("Đang giải nén gói…", 3);
            int n = GiaiNenGoiNhung(thuMucCai);
            DatTrangThai("Đã chép " + n + " tập tin.", 10);

            string ps1 = Path.Combine(thuMucCai, "install.ps1");
            // install.ps1 must come from the package itself; if it is missing, the install aborts
            // before any script runs.
            if (!File.Exists(ps1)) throw new Exception("Gói cài thiếu install.ps1 — gói nhúng không đầy đủ.");
            // The log path is recorded before the script runs, so the failure path can offer the
            // log if the script created it.
            logInstall = Path.Combine(thuMucCai, "install_log.txt");

            DatTrangThai("Đang chuẩn bị môi trường máy (tải những thứ còn thiếu)…", 12);
            // Blocks this worker until PowerShell exits; meanwhile OnDongInstall moves the bar
            // between 12 and 94.
            int ma = ChayInstall(ps1, thuMucCai);
            // Any nonzero exit code aborts the install, so no launcher or shortcuts are made.
            if (ma != 0)
                throw new Exception("Bước cài môi trường bị lỗi (mã " + ma + "). Mở nhật ký lỗi để xem chi tiết, sửa xong chạy lại bộ cài — nó chỉ làm tiếp phần còn thiếu.");

            DatTrangThai("Tạo ứng dụng mở nhanh và lối tắt…", 96);
            // The result may be empty, in which case both the shortcuts and OnMoTool fall back to
            // run.bat.
            exeMoTool = TaoExeMoTool(thuMucCai);
            TaoLoiTat(thuMucCai, exeMoTool);

            DatTrangThai("Cài xong " + TEN_TOOL + " " + phienBan + ". Lần đầu mở: nhập mã người dùng được cấp để kích hoạt.", 100);
            HienXong(true);
        }
        catch (Exception ex)
        {
            // The bar stays where the failure happened and only the text changes.
            DatTrangThai("LỖI: " + ex.Message, thanh.Value);
            HienXong(false);
        }
    }

    void HienXong(bool ok)
    {
        // Invoke blocks the worker until the UI thread has applied the change.
        if (InvokeRequired) { Invoke((MethodInvoker)delegate { HienXong(ok); }); return; }
        btnCai.Enabled = true; btnChon.Enabled = true; txtThuMuc.Enabled = true;
        btnCai.Text = ok ? "Cài lại" : "Thử lại";
        btnMoTool.Visible = ok;
        // The log button needs a failure and an existing log file; a failure before logInstall was
        // set on the first attempt leaves it hidden.
        btnMoLog.Visible = !ok && logInstall != "" && File.Exists(logInstall);
    }

    void DatTrangThai(string s, int phan)
    {
        if (InvokeRequired) { Invoke((MethodInvoker)delegate { DatTrangThai(s, phan); }); return; }
        lblTrangThai.Text = s;
        // Values outside 0–100, such as 105 from an out-of-range step number, update only the
        // text.
        if (phan >= 0 && phan <= 100) thanh.Value = phan;
    }

    void Bao(string s)
    {
        MessageBox.Show(this, s, TEN_TOOL, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ========= Giai nen goi nhung -> thu muc cai =========
    // Chi ghi file cua tool; data/, runtime/ va config that (khong phai .example) bi bo qua. Bao ve zip-slip.
    int GiaiNenGoiNhung(string thuMuc)
    {
        Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(RES_GOI);
        if (st == null) throw new Exception("Bộ cài này chưa nhúng gói cài (thiếu resource " + RES_GOI + ").");
        byte[] goi;
        // The whole package is buffered so its first bytes can be checked and the archive can be
        // opened from memory.
        using (MemoryStream mem = new MemoryStream()) { st.CopyTo(mem); goi = mem.ToArray(); }
        // The first two bytes must match the ZIP local-header signature, and data shorter than 4
        // bytes is rejected.
        if (goi.Length < 4 || goi[0] != 0x50 || goi[1] != 0x4B) throw new Exception("Gói nhúng không phải tập tin nén hợp lệ.");

        // goc is normalised to exactly one trailing separator, so the containment test below
        // compares whole folder names.
        string goc = Path.GetFullPath(thuMuc).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(thuMuc);
        // Chi xoa thu muc CUA TOOL truoc khi chep ban moi.
        string[] thuMucTool = { "core", "web", "web_kd", "app" };
        // Deletion errors are ignored, so a locked file leaves an old folder partly in place, and
        // the new files are written over it.
        foreach (string d in thuMucTool)
        {
            string dd = Path.Combine(thuMuc, d);
            try { if (Directory.Exists(dd)) Directory.Delete(dd, true); } catch { }
        }

        int dem = 0;
        using (MemoryStream ms = new MemoryStream(goi))
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read))
        {
            // Goi co tien to goc (thu muc boc ngoai) thi bo tien to do.
            string tienTo = TienToGoc(zip);
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string ten = e.FullName.Replace('\\', '/');
                // Directory entries are skipped; folders are created from the file paths instead.
                if (ten.EndsWith("/") || ten.Length == 0) continue;
                if (tienTo.Length > 0)
                {
                    // With the prefix "pkg/", "pkg/core/a.py" becomes "core/a.py" and
                    // "other/readme.txt" is dropped.
                    if (!ten.StartsWith(tienTo)) continue;
                    ten = ten.Substring(tienTo.Length);
                }
                if (ten.Length == 0) continue;
                // The first path segment is compared in lowercase, so "Data/…" and "Runtime/…" are
                // skipped too.
                string dauTien = ten.Split('/')[0].ToLowerInvariant();
                if (dauTien == "data" || dauTien == "runtime") continue;
                // Inside config only paths containing ".example" anywhere are written. For
                // example, config/settings.example.json is copied, while config/settings.json on
                // disk is left untouched.
                if (dauTien == "config" && ten.IndexOf(".example", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;  // khong ghi de config that
                string dich = Path.GetFullPath(Path.Combine(thuMuc, ten.Replace('/', '\\')));
                // Entries whose resolved path falls outside the install folder are skipped rather
                // than written. Because goc ends in a separator, "D:\X" does not accept
                // "D:\Xother\file".
                if (!dich.StartsWith(goc, StringComparison.OrdinalIgnoreCase))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dich));
                // FileMode.Create overwrites a file that already exists at the destination.
                using (Stream src = e.Open(), dst = new FileStream(dich, FileMode.Create, FileAccess.Write))
                    src.CopyTo(dst);
                // Only files actually written are counted, not skipped entries.
                dem++;
            }
        }
        return dem;
    }

    // Nhan dien goc cua goi theo install.ps1 hoac core/version.py(c); lay tien to ngan nhat.
    static string TienToGoc(ZipArchive zip)
    {
        // goc stays null until a marker entry is found; the shortest prefix seen so far wins.
        string goc = null;
        foreach (ZipArchiveEntry e in zip.Entries)
        {
            string ten = e.FullName.Replace('\\', '/');
            string t = null;
            if (ten == "install.ps1") t = "";
            else if (ten.EndsWith("/install.ps1")) t = ten.Substring(0, ten.Length - "install.ps1".Length);
            else if (ten == "core/version.py" || ten == "core/version.pyc") t = "";
            else if (ten.EndsWith("/core/version.py")) t = ten.Substring(0, ten.Length - "core/version.py".Length);
            else if (ten.EndsWith("/core/version.pyc")) t = ten.Substring(0, ten.Length - "core/version.pyc".Length);
            // For example, "pkg/install.ps1" gives "pkg/" and "pkg/tools/core/version.py" gives
            // "pkg/tools/", so "pkg/" is kept. A top-level marker gives "", which nothing shorter
            // can replace.
            if (t != null && (goc == null || t.Length < goc.Length)) goc = t;
        }
        // With no marker found, the prefix is empty and every entry keeps its own path.
        return goc ?? "";
    }

    int ChayInstall(string ps1, string thuMuc)
    {
        // The -TuExe switch is passed to the script, and the Bypass policy applies only to this
        // PowerShell run.
        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1 + "\" -TuExe");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        // Both streams are drained asynchronously, so neither pipe can fill and stall the script.
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.WorkingDirectory = thuMuc;
        using (Process pr = Process.Start(psi))
        {
            pr.OutputDataReceived += new DataReceivedEventHandler(OnDongInstall);
            pr.ErrorDataReceived += new DataReceivedEventHandler(OnDongInstall);
            pr.BeginOutputReadLine();
            pr.BeginErrorReadLine();
            // WaitForExit with no timeout also waits for the asynchronous readers to reach end of
            // stream, so no progress line arrives after the exit code is returned.
            pr.WaitForExit();
            return pr.ExitCode;
        }
    }

    void OnDongInstall(object s, DataReceivedEventArgs e)
    {
        // Null Data marks the end of a stream.
        if (e == null || e.Data == null) return;
        string dong = e.Data.Trim();
        if (dong.Length == 0) return;
        // Tien do theo dong "[i/7] noi dung" cua install.ps1.
        Match m = Regex.Match(dong, @"\[(\d+)\s*/\s*7\]\s*(.*)");
        if (m.Success)
        {
            int i;
            int.TryParse(m.Groups[1].Value, out i);
            // The script's steps map onto the band 12–94: step 0 gives 12, step 3 gives 12 + 35 =
            // 47 and step 7 gives 94. This leaves 96 and 100 for the final stages.
            int phan = 12 + (int)(i * 82.0 / 7.0);
            // BUOC holds 8 names for steps 0 to 7, and other numbers show a generic label. A
            // number too large for int leaves i at 0.
            string tenBuoc = (i >= 0 && i < BUOC.Length) ? BUOC[i] : "Đang cài";
            DatTrangThai("Bước " + i + "/7: " + tenBuoc + "…", phan);
        }
    }

    // ========= MediaSupportTools.exe mo nhanh (tu Run.cs) =========
    string TaoExeMoTool(string thuMuc)
    {
        // Thu tao EXE moi; neu khong duoc thi tra EXE cu (neu co) hoac "" (fallback run.bat).
        string exe = Path.Combine(thuMuc, TEN_FILE + ".exe");
        try
        {
            string runCs = Path.Combine(thuMuc, "cai_dat", "Run.cs");
            if (!File.Exists(runCs)) return File.Exists(exe) ? exe : "";
            string csc = TimCsc();
            // Without a compiler, the existing EXE from an earlier install is returned, or "" if
            // there is none.
            if (csc == "") return File.Exists(exe) ? exe : "";
            // icon_noi_bo.ico is preferred over icon.ico, and the icon switch is added only if one
            // of them exists.
            string icon = Path.Combine(thuMuc, "app", "icon_noi_bo.ico");
            if (!File.Exists(icon)) icon = Path.Combine(thuMuc, "app", "icon.ico");
            // Codepage 65001 makes the compiler read Run.cs as UTF-8, and winexe produces a
            // program without a console window.
            string arg = "/nologo /codepage:65001 /target:winexe /platform:anycpu /optimize+ /out:\""
                + exe + "\" " + (File.Exists(icon) ? "/win32icon:\"" + icon + "\" " : "")
                + "/r:System.Windows.Forms.dll \"" + runCs + "\"";
            // The compiler's exit code is not read; success is judged only by whether the EXE
            // exists afterwards, so a failed compile still returns an EXE left from an earlier
            // install.
            using (Process p = Process.Start(new ProcessStartInfo(csc, arg) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = thuMuc }))
                p.WaitForExit();
            return File.Exists(exe) ? exe : "";
        }
        catch { return File.Exists(exe) ? exe : ""; }
    }

    static string TimCsc()
    {
        string[] ung = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Microsoft.NET\Framework64\v4.0.30319\csc.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Microsoft.NET\Framework\v4.0.30319\csc.exe") };
        // The 64-bit framework compiler is tried before the 32-bit one.
        foreach (string u in ung) if (File.Exists(u)) return u;
        return "";
    }

    // ========= Loi tat Desktop + Start Menu =========
    void TaoLoiTat(string thuMuc, string exe)
    {
        string target = (exe != "" && File.Exists(exe)) ? exe : Path.Combine(thuMuc, "run.bat");
        string icon = Path.Combine(thuMuc, "app", "icon_noi_bo.ico");
        if (!File.Exists(icon)) icon = Path.Combine(thuMuc, "app", "icon.ico");
        string[] noi = { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                         Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
        foreach (string th in noi)
        {
            try
            {
                // The shortcut folder is created if it does not exist yet.
                if (th == "" || !Directory.Exists(th)) Directory.CreateDirectory(th);
                string lnk = Path.Combine(th, TEN_TOOL + ".lnk");
                // Tao .lnk qua WScript (late-bind, khong can them tham chieu COM)
                Type sh = Type.GetTypeFromProgID("WScript.Shell");
                object o = Activator.CreateInstance(sh);
                object shortcut = sh.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, o, new object[] { lnk });
                Type st = shortcut.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { thuMuc });
                // Window style 1 opens the target in a normal window, and the ",0" suffix below
                // selects the first icon in the file.
                st.InvokeMember("WindowStyle", BindingFlags.SetProperty, null, shortcut, new object[] { 1 });
                if (File.Exists(icon)) st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { icon + ",0" });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { TEN_TOOL });
                // Save writes the .lnk file, replacing any earlier shortcut with the same name.
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            }
            catch { /* loi tat la phu, khong lam hong cai dat */ }
        }
    }

    // ========= Kiem tra o dia dich =========
    void KiemTraODia(string thuMuc)
    {
        // The drive is taken from the path root, so D:\Tools checks D:\.
        DriveInfo o = new DriveInfo(Path.GetPathRoot(thuMuc));
        if (!o.IsReady) throw new Exception("Ổ " + o.Name + " không dùng được — chọn ổ khác.");
        // Bytes are divided by 2^30; a drive with 2.5 GB free fails with the message "2.5 GB".
        double gb = o.AvailableFreeSpace / 1073741824.0;
        if (gb < 3.0)
            throw new Exception("Ổ " + o.Name + " chỉ còn " + gb.ToString("0.0") + " GB — cần ít nhất 3 GB (nên 10 GB). Chọn ổ khác.");
    }

    // ========= Thu muc cai mac dinh =========
    // O D co dinh con tren 5 GB thi dung D:\MediaSupportTools; neu khong thi %LOCALAPPDATA%.
    static string ThuMucMacDinh()
    {
        try
        {
            foreach (DriveInfo o in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready or not fixed are skipped. Errors are caught per
                    // drive, so one bad drive does not stop the scan.
                    if (!o.IsReady || o.DriveType != DriveType.Fixed) continue;
                    string ten = o.Name.ToUpperInvariant();
                    // The threshold 5368709120 is 5 × 2^30 bytes, and the first qualifying D drive
                    // yields, for example, D:\MediaSupportTools.
                    if (ten.StartsWith("D") && o.AvailableFreeSpace > 5368709120L)
                        return Path.Combine(o.RootDirectory.FullName, TEN_FILE);
                }
                catch { }
            }
        }
        catch { }
        // The per-user local application data folder is the fallback whenever no D drive
        // qualifies.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), TEN_FILE);
    }

    // Doc phien ban tu goi nhung (core/version.py hoac phien_ban.txt) de hien "Phien ban ...".
    string DocPhienBanTrongGoi()
    {
        try
        {
            // This opens a separate resource stream from the one used in GiaiNenGoiNhung, so
            // reading the version here does not affect extraction.
            Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(RES_GOI);
            if (st == null) return "";
            using (ZipArchive zip = new ZipArchive(st, ZipArchiveMode.Read))
            {
                // Entries are checked in archive order, and the first one that yields a version
                // wins.
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string ten = e.FullName.Replace('\\', '/');
                    if (ten.EndsWith("/core/version.py") || ten == "core/version.py")
                    {
                        using (StreamReader r = new StreamReader(e.Open(), Encoding.UTF8))
                        {
                            // For example, PHIEN_BAN = "2.1.0" returns 2.1.0; a version.py without
                            // that assignment is passed over.
                            Match m = Regex.Match(r.ReadToEnd(), "PHIEN_BAN\\s*=\\s*\"([^\"]+)\"");
                            if (m.Success) return m.Groups[1].Value;
                        }
                    }
                    // phien_ban.txt counts only at the root or exactly one folder deep.
                    if (ten == "phien_ban.txt" || (ten.EndsWith("/phien_ban.txt") && ten.IndexOf('/') == ten.LastIndexOf('/')))
                    {
                        using (StreamReader r = new StreamReader(e.Open(), Encoding.UTF8))
                        {
                            string v = r.ReadToEnd().Trim();
                            // Two to four numeric parts are required: "1.2.3" is accepted, while
                            // "1" or "v1.2" are rejected.
                            if (Regex.IsMatch(v, @"^\d+(\.\d+){1,3}$")) return v;
                        }
                    }
                }
            }
        }
        catch {}
        // Any failure, or an archive with no usable version, yields "", and the label then omits
        // the version.
        return "";
    }

    static Image LogoTuResource()
    {
        try
        {
            Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(RES_LOGO);
            if (st == null) return null;
            // A missing or unreadable logo yields null, which leaves the picture box empty.
            return Image.FromStream(st);
        }
        catch { return null; }
    }
}
