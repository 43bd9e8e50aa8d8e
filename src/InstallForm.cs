/*
 * Shows an install or upgrade window; installing copies 魔核.exe and this executable into a per-user
 * folder and starts the copy, while upgrading waits for a given process to end, overwrites the
 * target file and starts it. A loopback TCP listener on a fixed port lets a later launch bring
 * this window forward just by connecting. Preview mode copies nothing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

/// 安装与升级窗口。
class InstallForm : Form
{
    const int Port = 47613;
    public static string AppPath = Path.Combine(Application.StartupPath, "魔核.exe");
    public string Shot;
    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spell 工作台");
    bool preview;
    Label label = new Label { Dock = DockStyle.Fill };
    Button button = new Button { Text = "安装", Dock = DockStyle.Bottom };

    public InstallForm(bool preview, string upgrade, string to, int waitPid)
    {
        this.preview = preview;
        Text = "Spell 工作台 安装";
        Controls.Add(label);
        Controls.Add(button);
        AcceptButton = button;
        button.Click += (s, e) => Install();
        StartPreview(upgrade == null ? "install" : "upgrade");
        if (upgrade != null && !preview)
        {
            var timer = new Timer { Enabled = true };
            timer.Tick += (s, e) =>
            {
                // Keeps ticking while that process runs; GetProcessById throws ArgumentException
                // when no such process exists, which counts as exited, and a waitPid of zero or
                // less skips waiting.
                try { if (waitPid > 0 && !Process.GetProcessById(waitPid).HasExited) return; }
                catch (ArgumentException) { }
                timer.Stop();
                File.Copy(upgrade, to, true);
                Start(to);
                Close();
            };
        }
        // A SocketException here means the port is already in use, so this window simply does not
        // listen.
        try { var listener = new TcpListener(IPAddress.Loopback, Port); listener.Start(); Listen(listener); }
        catch (SocketException) { }
    }

    /// 把另一进程打开的窗口提到前面。
    public static bool BringUpRunning()
    {
        // Succeeds only if another window is listening, whose Listen loop then restores and
        // activates it.
        try { new TcpClient().Connect(IPAddress.Loopback, Port); return true; }
        catch (SocketException) { return false; }
    }

    public void StartPreview(string phase)
    {
        bool up = phase == "upgrade";
        label.Text = up ? "正在升级，请稍候……" : "将安装到：" + dir;
        button.Visible = !up;
    }

    /// 窗口上屏后截图并关闭。
    public void Snap()
    {
        Shown += (s, e) =>
        {
            // Processes pending messages so the window is painted before the screen is copied.
            Application.DoEvents();
            var bitmap = new Bitmap(Width, Height);
            Graphics.FromImage(bitmap).CopyFromScreen(Location, Point.Empty, Size);
            bitmap.Save(Shot);
            Close();
        };
    }

    void Install()
    {
        if (!preview)
        {
            if (!File.Exists(AppPath)) { label.Text = "找不到 " + AppPath; return; }
            Directory.CreateDirectory(dir);
            File.Copy(AppPath, Path.Combine(dir, "魔核.exe"), true);
            string shell = Path.Combine(dir, "Spell 工作台.exe");
            // This executable is copied in under the shell name, and that copy is what gets
            // started.
            File.Copy(Application.ExecutablePath, shell, true);
            Start(shell);
        }
        Close();
    }

    /// 像 Forward 启动魔核那样启动。
    static void Start(string exe)
    {
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    async void Listen(TcpListener listener)
    {
        while (true)
        {
            (await listener.AcceptTcpClientAsync()).Close();
            // A connection carries no data; it only signals to restore and activate the window.
            WindowState = FormWindowState.Normal;
            Activate();
        }
    }
}
