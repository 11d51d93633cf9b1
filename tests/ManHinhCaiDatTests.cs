/*
 * Exercises the installer form's private members through reflection, using a real temporary folder
 * for each install test and in-memory zip archives for prefix detection. Most tests create the
 * form, drive one private method, then read its labels, progress bar and button to check the
 * visible outcome.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The installer's class is internal and its members private, so the tests reach them by reflection.
public class ManHinhCaiDatTests
{
    /// <summary>
    /// Passing true makes a missing type or assembly throw when the class is first used, instead of
    /// leaving Loai null.
    /// </summary>
    static readonly Type Loai = Type.GetType("ManHinhCaiDat, ManHinhCaiDat", true);
    const BindingFlags Moi = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    static object Goi(object form, string ten, params object[] thamSo)
    {
        // Unwrapping the TargetInvocationException lets a test see the installer's own exception
        // type rather than the reflection wrapper.
        try { return Loai.GetMethod(ten, Moi).Invoke(form, thamSo); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    static T Truong<T>(object form, string ten) { return (T)Loai.GetField(ten, Moi).GetValue(form); }

    static string ThuMucTam()
    {
        // A GUID-named folder keeps each test's files apart, so tests can run together without
        // collisions.
        string d = Path.Combine(Path.GetTempPath(), "mhcd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void KhoiDong_DocGoiNhung()
    {
        using (Form form = (Form)Activator.CreateInstance(Loai))
        {
            Assert.Contains("Phiên bản 1.0.0", Truong<Label>(form, "lblPhienBan").Text);
            // ThuMucMacDinh is static, which is why it is invoked with a null target.
            Assert.Equal((string)Goi(null, "ThuMucMacDinh"), Truong<TextBox>(form, "txtThuMuc").Text);
            Assert.NotNull(Truong<PictureBox>(form, "anhLogo").Image);
        }
    }

    [Fact]
    public void CaiDat_GiaiNenChayInstallVaGiuDuLieu()
    {
        string thuMuc = ThuMucTam();
        Directory.CreateDirectory(Path.Combine(thuMuc, "data"));
        Directory.CreateDirectory(Path.Combine(thuMuc, "core"));
        File.WriteAllText(Path.Combine(thuMuc, "data", "cua_toi.txt"), "x");
        File.WriteAllText(Path.Combine(thuMuc, "core", "cu.txt"), "x");
        using (Form form = (Form)Activator.CreateInstance(Loai))
        {
            // ChayCai installs into thuMucCai, so the field must be set before the call.
            Loai.GetField("thuMucCai", Moi).SetValue(form, thuMuc);
            Goi(form, "ChayCai");
            Assert.StartsWith("Cài xong", Truong<Label>(form, "lblTrangThai").Text);
            Assert.Equal(100, Truong<ProgressBar>(form, "thanh").Value);
            Assert.True(File.Exists(Path.Combine(thuMuc, "install.ps1")));
            Assert.True(File.Exists(Path.Combine(thuMuc, "install_log.txt")));
            Assert.True(File.Exists(Path.Combine(thuMuc, "config", "cau_hinh.json.example")));
            // The checks expect only the example config to be written, the user's file under data
            // to survive, and the old file under core to be removed.
            Assert.False(File.Exists(Path.Combine(thuMuc, "config", "cau_hinh.json")));
            Assert.False(File.Exists(Path.Combine(thuMuc, "data", "kenh.txt")));
            Assert.True(File.Exists(Path.Combine(thuMuc, "data", "cua_toi.txt")));
            Assert.False(File.Exists(Path.Combine(thuMuc, "core", "cu.txt")));
            Assert.Equal("Cài lại", Truong<Button>(form, "btnCai").Text);
        }
    }

    [Fact]
    public void ChayInstall_TienDoVaMaLoi()
    {
        string thuMuc = ThuMucTam();
        string ps1 = Path.Combine(thuMuc, "install.ps1");
        File.WriteAllText(ps1, "Write-Output '[3/7] a'\nWrite-Output '[10/7] b'\nexit 3\n");
        using (Form form = (Form)Activator.CreateInstance(Loai))
        {
            // The script's exit code 3 is expected as ChayInstall's return value.
            Assert.Equal(3, (int)Goi(form, "ChayInstall", ps1, thuMuc));
            Assert.Equal("Bước 10/7: Đang cài…", Truong<Label>(form, "lblTrangThai").Text);
            // The label follows the last step line, even the out-of-range 10/7, while the bar is
            // expected to stay at 47.
            Assert.Equal(47, Truong<ProgressBar>(form, "thanh").Value);
        }
    }

    static ZipArchive Zip(params string[] ten)
    {
        MemoryStream ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed, and rewinding lets the
        // read archive start from the beginning.
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (string t in ten) zip.CreateEntry(t);
        ms.Position = 0;
        return new ZipArchive(ms, ZipArchiveMode.Read);
    }

    [Fact]
    public void TienToGoc_TienToNganNhat()
    {
        // The shortest matching prefix wins, and a root-level match gives an empty prefix.
        Assert.Equal("", Goi(null, "TienToGoc", Zip("install.ps1", "a/install.ps1")));
        Assert.Equal("pkg/", Goi(null, "TienToGoc", Zip("pkg/sub/install.ps1", "pkg/install.ps1")));
        Assert.Equal("x/", Goi(null, "TienToGoc", Zip("x/core/version.pyc")));
    }
}
