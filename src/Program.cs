/*
 * Decides between two jobs: when launched under one fixed executable name it relays its command
 * line to a sibling executable and exits; otherwise it parses switches and runs InstallForm.
 * "--activate" stops parsing and only sets the exit code. With a shot path, the form captures
 * itself once loaded.
 */
using System;
using System.IO;
using System.Windows.Forms;

/// 安装界面的外层承载。
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // 以「Spell 工作台.exe」的名字被启动时立刻转交给同目录的魔核，自己退场。
        if (String.Equals(Path.GetFileName(Application.ExecutablePath), "Spell 工作台.exe", StringComparison.OrdinalIgnoreCase))
        {
            Forward();
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string shot = null, upgrade = null, to = null, phase = "install";
        int waitPid = 0;
        bool preview = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--activate")
            {
                // Exit code is 0 when BringUpRunning returns true, else 1; arguments after this
                // switch are never read.
                Environment.ExitCode = InstallForm.BringUpRunning() ? 0 : 1;
                return;
            }
            if (args[i] == "--shot" && i + 1 < args.Length) shot = args[++i];
            else if (args[i] == "--preview") preview = true;
            else if (args[i] == "--phase" && i + 1 < args.Length) phase = args[++i];
            else if (args[i] == "--upgrade" && i + 1 < args.Length) upgrade = args[++i];
            else if (args[i] == "--to" && i + 1 < args.Length) to = args[++i];
            else if (args[i] == "--pid" && i + 1 < args.Length) Int32.TryParse(args[++i], out waitPid);
            else if (args[i] == "--app" && i + 1 < args.Length) InstallForm.AppPath = args[++i];
        }
        var form = new InstallForm(preview, upgrade, to, waitPid) { Shot = shot };
        if (shot != null && (upgrade == null || preview))
            form.Load += (s, e) => { if (preview) form.StartPreview(phase); form.Snap(); };
        Application.Run(form);
    }

    /// 把亮相交给同目录的魔核，原样转交命令行参数；外壳随即退场。
    static void Forward()
    {
        string dir = Path.GetDirectoryName(Application.ExecutablePath);
        string app = Path.Combine(dir, "魔核.exe");
        if (!File.Exists(app)) return; // 没有可亮相的魔核就静默退出
        string cmd = Environment.CommandLine.TrimStart();
        // A quoted name ends after its closing quote: "\"a b.exe\" -x" gives end 9 and rest "-x";
        // a missing space or closing quote yields an empty rest.
        int end = cmd.StartsWith("\"") ? cmd.IndexOf('"', 1) + 1 : cmd.IndexOf(' ');
        string rest = end > 0 && end < cmd.Length ? cmd.Substring(end).TrimStart() : "";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(app, rest) { UseShellExecute = false, WorkingDirectory = dir });
    }
}
