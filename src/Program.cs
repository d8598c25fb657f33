/*
 * Runs a five-step repair of an installed desktop program from a small WinForms window. It finds
 * the install folder, ends the program and two helper processes, relaunches the program with
 * administrator rights and waits for it to stay up. It then runs the folder's SslUtil.exe and, on
 * success, shows a picture guide. The button starts this sequence on a background thread, and that
 * thread sends every UI change back through Invoke. Progress goes to the coloured log box and,
 * when the AppData folder could be created, to log.txt there; the same folder holds path.txt with
 * a folder the user picked earlier.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace VssSslFix
{
    static class Program
    {
        /// <summary>
        /// WinForms dialogs such as FolderBrowserDialog need a single-threaded apartment, which
        /// this attribute gives the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    class MainForm : Form
    {
        /// <summary>
        /// FindInstallDir checks this folder first; any other location comes from path.txt or the
        /// folder picker.
        /// </summary>
        const string DefaultDir = @"C:\Program Files (x86)\Vietnam Social Security\Vietnam Social Security Declaration";
        const string AppExeName = "vss-declaration.exe";
        /// <summary>
        /// Process names are the executable names without ".exe", which is the form
        /// Process.GetProcessesByName matches against.
        /// </summary>
        const string AppProcName = "vss-declaration";
        const string UpdaterProcName = "vss-declaration-updater";
        const string SslExeName = "SslUtil.exe";
        const string SslProcName = "SslUtil";

        /// <summary>
        /// Timing for Execute: a settle pause after launch, a limit for the program to appear, and
        /// how long to wait for SslUtil, all in seconds.
        /// </summary>
        const int WaitAfterStartSeconds = 5;
        const int WaitProcessTimeoutSeconds = 60;
        const int SslUtilTimeoutSeconds = 120;

        Label lblTitle;
        Label lblStatus;
        Button btnStart;
        RichTextBox txtLog;
        /// <summary>
        /// Marked as a background thread in btnStart_Click, so an unfinished run does not keep the
        /// process alive after the window closes.
        /// </summary>
        Thread worker;
        /// <summary>
        /// Stays null when the AppData folder could not be created; ReadSavedDir, SaveDir and
        /// WriteLogFile check for that and quietly do nothing.
        /// </summary>
        string configDir;
        string logFile;

        public MainForm()
        {
            Text = "Công cụ sửa lỗi Cài đặt SSL - Vietnam Social Security Declaration";
            Font = new Font("Segoe UI", 10f);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(620, 430);

            lblTitle = new Label();
            lblTitle.Text = "Sửa lỗi \"Cài đặt SSL\" - Vietnam Social Security Declaration";
            lblTitle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblTitle.Location = new Point(15, 12);
            lblTitle.Size = new Size(590, 26);
            Controls.Add(lblTitle);

            Label lblHint = new Label();
            lblHint.Text = "Bấm \"Bắt đầu xử lý\". Công cụ sẽ tự tắt phần mềm, mở lại bằng quyền quản trị và chạy SslUtil. Vui lòng không thao tác trên máy cho tới khi có thông báo hoàn tất.";
            lblHint.Location = new Point(15, 42);
            lblHint.Size = new Size(590, 46);
            Controls.Add(lblHint);

            btnStart = new Button();
            btnStart.Text = "Bắt đầu xử lý";
            btnStart.Location = new Point(15, 95);
            btnStart.Size = new Size(160, 36);
            btnStart.Click += new EventHandler(btnStart_Click);
            Controls.Add(btnStart);

            lblStatus = new Label();
            lblStatus.Text = "Sẵn sàng.";
            lblStatus.Location = new Point(190, 102);
            lblStatus.Size = new Size(415, 24);
            Controls.Add(lblStatus);

            txtLog = new RichTextBox();
            txtLog.Location = new Point(15, 142);
            txtLog.Size = new Size(590, 272);
            txtLog.ReadOnly = true;
            txtLog.BackColor = Color.White;
            txtLog.Font = new Font("Segoe UI", 9.5f);
            Controls.Add(txtLog);

            // A failure here leaves both paths null, which turns off the saved folder and file
            // logging instead of stopping the form from opening.
            try
            {
                configDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "VssSslFix");
                Directory.CreateDirectory(configDir);
                logFile = Path.Combine(configDir, "log.txt");
            }
            catch (Exception)
            {
                configDir = null;
                logFile = null;
            }

            // The admin check waits for Shown because Log uses Invoke, which needs the window
            // handle that exists once the form is on screen.
            Shown += new EventHandler(MainForm_Shown);
        }

        void MainForm_Shown(object sender, EventArgs e)
        {
            // This is only a warning and the button stays enabled; the relaunch step asks for
            // elevation on its own.
            if (!IsAdmin())
            {
                Warn("Công cụ chưa có quyền quản trị. Hãy đóng và mở lại bằng cách chuột phải > Run as administrator.");
            }
        }

        /// <summary>
        /// Any failure to read the current identity is treated as not being an administrator.
        /// </summary>
        static bool IsAdmin()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return false;
            }
        }

        void btnStart_Click(object sender, EventArgs e)
        {
            // Keeping the button disabled stops a second worker from starting while one is
            // running; Run enables it again at the end.
            btnStart.Enabled = false;
            txtLog.Clear();
            lblStatus.Text = "Đang xử lý...";
            worker = new Thread(new ThreadStart(Run));
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Runs on the worker thread. An exception escaping Execute is logged as unexpected and
        /// counts as failure, so the UI is always reset.
        /// </summary>
        void Run()
        {
            bool success = false;
            try
            {
                success = Execute();
            }
            catch (Exception e)
            {
                Err("Lỗi không mong muốn: " + e.Message);
            }
            // Invoke throws if the form was closed during the run; swallowing that lets the
            // background thread end quietly.
            try
            {
                Invoke((MethodInvoker)delegate
                {
                    btnStart.Enabled = true;
                    btnStart.Text = "Chạy lại";
                    lblStatus.Text = success ? "Hoàn tất." : "Chưa hoàn tất. Vui lòng chụp màn hình cửa sổ này gửi bộ phận hỗ trợ.";
                    if (success)
                    {
                        ShowGuide();
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each step logs its progress, and the first failing step returns false so later steps
        /// never run. True means SslUtil was started and the program was still running when SslUtil
        /// was launched.
        /// </summary>
        bool Execute()
        {
            Info("Bước 1/5: Tìm thư mục cài đặt phần mềm...");
            string dir = FindInstallDir();
            if (dir == null)
            {
                Err("Không xác định được thư mục cài đặt. Đã hủy.");
                return false;
            }
            Ok("Thư mục cài đặt: " + dir);
            string appExe = Path.Combine(dir, AppExeName);
            string sslExe = Path.Combine(dir, SslExeName);

            Info("Bước 2/5: Tắt phần mềm đang chạy...");
            int killed = 0;
            killed += KillAll(AppProcName);
            killed += KillAll(UpdaterProcName);
            killed += KillAll(SslProcName);
            // The pause gives killed processes time to leave the process list. Only the main
            // program is checked again, so a helper that survived does not stop the run.
            Thread.Sleep(1500);
            if (Process.GetProcessesByName(AppProcName).Length > 0)
            {
                Err("Không tắt được phần mềm. Hãy mở Task Manager, tắt \"Vietnam Social Security Declaration\" rồi bấm Chạy lại.");
                return false;
            }
            // The count covers all three names; for example, one main program and one updater give
            // "2" in the message.
            if (killed == 0) Ok("Phần mềm chưa mở, không cần tắt.");
            else Ok("Đã tắt " + killed + " tiến trình.");

            Info("Bước 3/5: Mở phần mềm bằng quyền quản trị...");
            try
            {
                // StartProcess asks for administrator rights with the "runas" verb, so the program
                // runs elevated even when the helper itself was not. The returned handle is not
                // needed and is released at once.
                using (StartProcess(appExe, dir)) { }
            }
            catch (Exception e)
            {
                Err("Không mở được vss-declaration.exe: " + e.Message);
                return false;
            }

            // Polls every 500 ms against a wall-clock deadline, so with a 60-second limit there
            // are about 120 checks before giving up.
            bool appRunning = false;
            DateTime deadline = DateTime.Now.AddSeconds(WaitProcessTimeoutSeconds);
            while (DateTime.Now < deadline)
            {
                if (Process.GetProcessesByName(AppProcName).Length > 0)
                {
                    appRunning = true;
                    break;
                }
                SetStatus("Đang chờ phần mềm khởi động...");
                Thread.Sleep(500);
            }
            if (!appRunning)
            {
                Err("Sau " + WaitProcessTimeoutSeconds + " giây vẫn chưa thấy phần mềm chạy. Vui lòng thử lại.");
                return false;
            }
            Ok("Phần mềm đã chạy. Chờ thêm " + WaitAfterStartSeconds + " giây cho ổn định...");
            // Counts down from 5 to 1 at one second per step, then confirms the program did not
            // exit on its own during that time.
            for (int i = WaitAfterStartSeconds; i >= 1; i--)
            {
                SetStatus("Chờ phần mềm ổn định... " + i + " giây");
                Thread.Sleep(1000);
            }
            if (Process.GetProcessesByName(AppProcName).Length == 0)
            {
                Err("Phần mềm đã tự tắt sau khi mở. Vui lòng thử lại.");
                return false;
            }

            Info("Bước 4/5: Chạy SslUtil...");
            SetStatus("Đang chạy SslUtil...");
            try
            {
                // With shell execute, Process.Start can return null when no new process object is
                // available; in that case there is nothing to wait on and the run only logs that
                // the command was sent.
                using (Process sslProc = StartProcess(sslExe, dir))
                {
                    if (sslProc != null)
                    {
                        // A timeout only produces a warning; SslUtil is left running and the run
                        // still reaches step 5 and reports success.
                        if (sslProc.WaitForExit(SslUtilTimeoutSeconds * 1000))
                        {
                            Ok("SslUtil đã chạy xong.");
                        }
                        else
                        {
                            Warn("SslUtil chạy quá " + SslUtilTimeoutSeconds + " giây, tiếp tục bước cuối.");
                        }
                    }
                    else
                    {
                        Ok("Đã gửi lệnh chạy SslUtil.");
                    }
                }
            }
            catch (Exception e)
            {
                Err("Không chạy được SslUtil.exe: " + e.Message);
                return false;
            }

            Info("Bước 5/5: Hoàn tất phần chuẩn bị.");
            Ok("Phần mềm vẫn đang mở. Hãy làm theo hướng dẫn: chuột phải biểu tượng phần mềm ở khay hệ thống > Cài đặt SSL.");
            return true;
        }

        /// <summary>
        /// Tries three sources in order: the default folder, the folder saved in path.txt, then
        /// asking the user. Only a folder the user picks is saved. A cancelled picker returns null,
        /// and Execute then stops.
        /// </summary>
        string FindInstallDir()
        {
            if (IsValidDir(DefaultDir)) return DefaultDir;
            string saved = ReadSavedDir();
            if (IsValidDir(saved))
            {
                Info("Không thấy thư mục mặc định, dùng thư mục đã chọn lần trước.");
                return saved;
            }
            Warn("Không tìm thấy thư mục cài đặt mặc định. Mời chọn thư mục.");
            string chosen = null;
            try
            {
                // This method runs on the worker thread, so the dialogs are shown on the UI thread
                // through Invoke, and the chosen path comes back as Invoke's return value.
                chosen = (string)Invoke(new Func<string>(AskFolder));
            }
            catch (Exception)
            {
                return null;
            }
            if (chosen != null) SaveDir(chosen);
            return chosen;
        }

        string AskFolder()
        {
            MessageBox.Show(this,
                "Không tìm thấy thư mục cài đặt mặc định của phần mềm.\n\n" +
                "Bấm OK, sau đó chọn thư mục chứa file vss-declaration.exe và SslUtil.exe.\n" +
                "(Thường là thư mục \"Vietnam Social Security Declaration\")",
                "Chọn thư mục phần mềm", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Repeats with a new dialog until the user picks a folder holding both executables or
            // cancels the picker.
            while (true)
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Chọn thư mục cài đặt phần mềm Vietnam Social Security Declaration";
                    dlg.ShowNewFolderButton = false;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                    if (IsValidDir(dlg.SelectedPath))
                    {
                        return dlg.SelectedPath;
                    }
                    MessageBox.Show(this,
                        "Thư mục này không có file vss-declaration.exe hoặc SslUtil.exe.\nVui lòng chọn lại.",
                        "Sai thư mục", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// A folder is valid only if both executables are present; any exception, such as one from
        /// malformed path text, counts as invalid.
        /// </summary>
        static bool IsValidDir(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            try
            {
                return Directory.Exists(dir)
                    && File.Exists(Path.Combine(dir, AppExeName))
                    && File.Exists(Path.Combine(dir, SslExeName));
            }
            catch (Exception)
            {
                return false;
            }
        }

        string ReadSavedDir()
        {
            try
            {
                if (configDir == null) return null;
                string p = Path.Combine(configDir, "path.txt");
                if (!File.Exists(p)) return null;
                // Trim removes stray whitespace or a trailing newline from a hand-edited file;
                // FindInstallDir still validates the result.
                return File.ReadAllText(p).Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        void SaveDir(string dir)
        {
            try
            {
                if (configDir == null) return;
                // Replaces any previously saved folder.
                File.WriteAllText(Path.Combine(configDir, "path.txt"), dir);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns how many processes Kill succeeded on. The 10-second WaitForExit result is
        /// ignored, so a counted process may still be exiting. A failure is logged with its PID and
        /// not counted, and every Process object is disposed.
        /// </summary>
        int KillAll(string name)
        {
            int count = 0;
            Process[] procs = Process.GetProcessesByName(name);
            for (int i = 0; i < procs.Length; i++)
            {
                Process p = procs[i];
                try
                {
                    p.Kill();
                    p.WaitForExit(10000);
                    count++;
                }
                catch (Exception e)
                {
                    Warn("Không tắt được " + name + " (PID " + p.Id + "): " + e.Message);
                }
                finally
                {
                    p.Dispose();
                }
            }
            return count;
        }

        /// <summary>
        /// A verb only works with UseShellExecute set. Declining the elevation prompt makes
        /// Process.Start throw, and Execute catches this and reports it as a failed step.
        /// </summary>
        static Process StartProcess(string path, string workDir)
        {
            ProcessStartInfo psi = new ProcessStartInfo(path);
            psi.WorkingDirectory = workDir;
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            return Process.Start(psi);
        }

        void ShowGuide()
        {
            using (GuideForm f = new GuideForm())
            {
                // Shown modally on the UI thread, because Run calls this inside its Invoke
                // delegate.
                f.ShowDialog(this);
            }
        }

        void SetStatus(string text)
        {
            try
            {
                // Invoke throws once the form is gone; the status text is simply dropped then.
                Invoke((MethodInvoker)delegate { lblStatus.Text = text; });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds lines such as "14:03:07  [OK] message". The file is written before the disposal
        /// check, so the log file still gets the line after the window has closed.
        /// </summary>
        void Log(string prefix, string msg, Color color)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + prefix + msg;
            WriteLogFile(line);
            if (IsDisposed) return;
            try
            {
                Invoke((MethodInvoker)delegate
                {
                    // Moving the caret to the end before setting SelectionColor makes only the
                    // appended line take the colour and leaves earlier lines unchanged.
                    txtLog.SelectionStart = txtLog.TextLength;
                    txtLog.SelectionColor = color;
                    txtLog.AppendText(line + Environment.NewLine);
                    txtLog.ScrollToCaret();
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The four levels differ only in prefix and colour; all of them write to both the box and
        /// the file.
        /// </summary>
        void Info(string m) { Log("", m, Color.Black); }
        void Ok(string m) { Log("[OK] ", m, Color.Green); }
        void Warn(string m) { Log("[!] ", m, Color.FromArgb(200, 120, 0)); }
        void Err(string m) { Log("[LỖI] ", m, Color.Firebrick); }

        void WriteLogFile(string line)
        {
            try
            {
                if (logFile != null)
                {
                    // Each line is appended as it is written, so the file keeps the progress of a
                    // run that ends unexpectedly.
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    class GuideForm : Form
    {
        public GuideForm()
        {
            Text = "Bước cuối: bấm Cài đặt SSL";
            Font = new Font("Segoe UI", 10f);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(640, 400);

            Label lbl = new Label();
            lbl.Text = "Đã xử lý xong! Phần mềm đang mở sẵn.\n\n" +
                "Bước cuối, bạn làm như sau:\n" +
                "1. Nhìn xuống góc phải dưới màn hình (khay hệ thống), bấm mũi tên ^ nếu biểu tượng bị ẩn.\n" +
                "2. Chuột phải vào biểu tượng của phần mềm.\n" +
                "3. Chọn \"Cài đặt SSL\" như hình bên.";
            lbl.Location = new Point(15, 15);
            lbl.Size = new Size(310, 320);
            Controls.Add(lbl);

            PictureBox pb = new PictureBox();
            pb.Location = new Point(340, 15);
            pb.Size = new Size(285, 335);
            pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.BorderStyle = BorderStyle.FixedSingle;
            try
            {
                // The name must match the embedded resource name exactly. A missing resource
                // returns null, and an unreadable image is caught, so the picture box simply stays
                // empty.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("huongdan.png");
                if (s != null)
                {
                    pb.Image = Image.FromStream(s);
                }
            }
            catch (Exception)
            {
            }
            Controls.Add(pb);

            Button ok = new Button();
            ok.Text = "Đã hiểu";
            ok.Size = new Size(120, 34);
            ok.Location = new Point(505, 358);
            // Setting DialogResult makes this button close the modal dialog, and AcceptButton lets
            // Enter do the same.
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
