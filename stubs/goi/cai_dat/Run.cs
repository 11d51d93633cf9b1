// Stands in for the launcher of the installed tool, which is not part of this project.
// Starts run.bat from the folder of its own EXE.
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

static class Run
{
    static void Main()
    {
        string thuMuc = Path.GetDirectoryName(Application.ExecutablePath);
        Process.Start(new ProcessStartInfo(Path.Combine(thuMuc, "run.bat")) { WorkingDirectory = thuMuc, UseShellExecute = true });
    }
}
