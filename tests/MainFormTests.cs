using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

// The tests share the tool's config folder and the stand-in's process name, so they run one at a
// time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VssSslFix.Tests
{
    /// <summary>
    /// Each test builds the real main window, presses its button and reads what the window,
    /// log.txt and path.txt show. XDG_CONFIG_HOME points at a temporary folder, so the user's own
    /// path.txt and log.txt stay as they were.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        const string AppProcName = "vss-declaration";
        const string Time = @"^\d\d:\d\d:\d\d  ";

        static readonly string StubsDir = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "bin"));

        readonly string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string configHome = Path.Combine(Path.GetTempPath(), "VssSslFix.Tests." + Guid.NewGuid().ToString("N"));
        readonly string pathFile;
        readonly string logFile;

        MainForm form;
        Button button;
        Label status;
        RichTextBox log;
        Timer timer;
        readonly HashSet<Form> answered = new HashSet<Form>();
        // The caption of every dialog that opened over the main window, in order.
        readonly List<string> dialogs = new List<string>();

        public MainFormTests()
        {
            string toolDir = Path.Combine(configHome, "VssSslFix");
            Directory.CreateDirectory(toolDir);
            pathFile = Path.Combine(toolDir, "path.txt");
            logFile = Path.Combine(toolDir, "log.txt");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }

        public void Dispose()
        {
            if (timer != null) timer.Dispose();
            if (form != null) form.Dispose();
            foreach (Process p in Process.GetProcessesByName(AppProcName))
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
                catch (Exception)
                {
                }
                p.Dispose();
            }
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
            Directory.Delete(configHome, true);
        }

        /// <summary>
        /// Shows the main window as Program.Main builds it. Each dialog that opens over it is
        /// handed once to answer, from a timer that runs inside the dialog's own modal loop.
        /// </summary>
        void Open(Action<Form> answer)
        {
            form = new MainForm();
            form.Show();
            button = form.Controls.OfType<Button>().Single();
            status = form.Controls.OfType<Label>().Single(l => l.Text == "Sẵn sàng.");
            log = form.Controls.OfType<RichTextBox>().Single();
            timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (f == form || !f.Visible || !answered.Add(f)) continue;
                    dialogs.Add(f.Text);
                    answer(f);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Presses the button and pumps messages until the run has enabled it again.
        /// </summary>
        void Press()
        {
            button.PerformClick();
            Assert.False(button.Enabled);
            Stopwatch watch = Stopwatch.StartNew();
            while (!button.Enabled)
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(45), "The run did not end.");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Clicks the dialog's button. A dialog without it is not the one expected: closing it
        /// lets the run end, and the test's checks then fail.
        /// </summary>
        static void Click(Form f, string text)
        {
            Button b = f.Controls.OfType<Button>().FirstOrDefault(x => x.Text == text);
            if (b != null) b.PerformClick();
            else f.Close();
        }

        string[] WindowLines()
        {
            return log.Text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        }

        [Fact]
        public void FullRunThenRunAgainClosesTheRunningProgram()
        {
            // A hand-edited path.txt ends with a newline.
            File.WriteAllText(pathFile, StubsDir + "\n");
            int guides = 0;
            bool picture = false;
            Open(delegate(Form f)
            {
                GuideForm guide = f as GuideForm;
                if (guide != null)
                {
                    guides++;
                    picture = guide.Controls.OfType<PictureBox>().Single().Image != null;
                }
                Click(f, "Đã hiểu");
            });

            Press();
            Assert.Equal("Hoàn tất.", status.Text);
            Assert.Equal("Chạy lại", button.Text);
            Assert.Equal(new[] { "Bước cuối: bấm Cài đặt SSL" }, dialogs);
            Assert.Equal(1, guides);
            Assert.True(picture, "The guide's picture was not loaded.");
            int firstId = Assert.Single(Process.GetProcessesByName(AppProcName)).Id;

            string[] lines = WindowLines();
            Assert.Equal(lines, File.ReadAllLines(logFile));
            for (int i = 1; i <= 5; i++)
            {
                Assert.Contains(lines, l => Regex.IsMatch(l, Time + "Bước " + i + "/5: "));
            }
            Assert.Contains(lines, l => Regex.IsMatch(l, Time + @"\[OK\] Thư mục cài đặt: " + Regex.Escape(StubsDir) + "$"));
            Assert.Contains(lines, l => Regex.IsMatch(l, Time + @"\[OK\] SslUtil đã chạy xong\.$"));

            Press();
            Assert.Equal("Hoàn tất.", status.Text);
            Assert.Equal(2, guides);
            Assert.Contains(WindowLines(), l => Regex.IsMatch(l, Time + @"\[OK\] Đã tắt 1 tiến trình\.$"));
            Assert.NotEqual(firstId, Assert.Single(Process.GetProcessesByName(AppProcName)).Id);
            Assert.Equal(lines.Concat(WindowLines()), File.ReadAllLines(logFile));
        }

        [Fact]
        public void WrongFolderAsksAgainAndCancelEndsTheRun()
        {
            // The saved folder exists but holds neither executable.
            File.WriteAllText(pathFile, configHome);
            int browse = 0;
            Open(delegate(Form f)
            {
                if (f.Text != "Browse For Folder") Click(f, "OK");
                // OK takes the dialog's first selection, a folder without the executables.
                else if (++browse == 1) Click(f, "OK");
                else f.Close();
            });

            Press();
            Assert.Equal(new[] { "Chọn thư mục phần mềm", "Browse For Folder", "Sai thư mục", "Browse For Folder" }, dialogs);
            string[] lines = WindowLines();
            Assert.Contains(lines, l => Regex.IsMatch(l, Time + @"\[!\] Không tìm thấy thư mục cài đặt mặc định\. Mời chọn thư mục\.$"));
            Assert.Contains(lines, l => Regex.IsMatch(l, Time + @"\[LỖI\] Không xác định được thư mục cài đặt\. Đã hủy\.$"));
            Assert.Equal(lines, File.ReadAllLines(logFile));
            Assert.StartsWith("Chưa hoàn tất.", status.Text);
            Assert.Equal(configHome, File.ReadAllText(pathFile));
            Assert.Empty(Process.GetProcessesByName(AppProcName));
        }
    }
}
