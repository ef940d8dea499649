/*
 * Tests drive InvisibleForm and API by writing window lines to the file named by TASKBARS, then
 * reading back the rendering-policy calls logged in DWM_LOG. Private handlers, fields and WndProc
 * are reached through reflection, and tray menu items are clicked by text prefix. Host clears the
 * log after each read, so every assertion sees only the calls made since the previous read. One
 * test instead launches the built program under mono and waits for its startup call and its timer.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System;
using Xunit;

namespace OpaqueTaskbar.Tests
{
    // Each test writes the stand-in's desktop file (TASKBARS) and reads what reached the host (DWM_LOG)
    public class InvisibleFormTests
    {
        /// <summary>
        /// Each line is a window class followed by four coordinates. Other must never reach the
        /// log, and Moved keeps Second's class with a new rectangle.
        /// </summary>
        private const string Main = "Shell_TrayWnd 0 1040 1920 1080";
        private const string Other = "Notepad 100 100 900 700";
        private const string Second = "Shell_SecondaryTrayWnd 1920 1040 3840 1080";
        private const string Moved = "Shell_SecondaryTrayWnd 1920 0 3840 40";
        private static readonly string Log = Environment.GetEnvironmentVariable("DWM_LOG");

        private static void Desktop(params string[] windows)
        {
            // Overwrites the whole file, so windows from an earlier call disappear.
            File.WriteAllLines(Environment.GetEnvironmentVariable("TASKBARS"), windows);
        }

        private static string[] Host()
        {
            string[] calls = File.ReadAllLines(Log);
            // Truncating after the read lets Start and Wait discard or count only new calls.
            File.WriteAllText(Log, "");
            return calls;
        }

        private static string[] Policy(int value, params string[] taskbars)
        {
            // Policy(1, Main, Second) yields "Shell_TrayWnd 0 1040 1920 1080 attribute 2 = 1" and
            // then the Second line, in argument order, matching DWMWA_NCRENDERING_POLICY with
            // DWMNCRP_DISABLED.
            return taskbars.Select(taskbar => taskbar + " attribute 2 = " + value).ToArray();
        }

        private static object Call(InvisibleForm form, string member, params object[] args)
        {
            MethodInfo method = typeof(InvisibleForm).GetMethod(member, BindingFlags.NonPublic | BindingFlags.Instance);
            // Looks for a private instance method first, falling back to a private instance field
            // such as cm or trayIcon.
            return method != null ? method.Invoke(form, args) : typeof(InvisibleForm).GetField(member, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Send(InvisibleForm form, int msg)
        {
            Call(form, "WndProc", Message.Create(form.Handle, msg, IntPtr.Zero, IntPtr.Zero));
        }

        private static void Click(InvisibleForm form, string text)
        {
            ((ContextMenuStrip)Call(form, "cm")).Items.Cast<ToolStripItem>().First(item => item.Text.StartsWith(text)).PerformClick();
        }

        // The form as Main makes it: taskbars found, then made opaque once
        private static InvisibleForm Start(bool notray, params string[] windows)
        {
            Desktop(windows);
            InvisibleForm form = new InvisibleForm(notray);
            API.DisableTaskbarTransparency();
            // Drops the startup calls, so each test asserts only what its own actions cause.
            Host();
            return form;
        }

        private static string[] Wait(int calls)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, then returns every logged line,
            // which may be more than the number asked for.
            for (int i = 0; i < 100 && File.ReadAllLines(Log).Length < calls; i++)
                Thread.Sleep(100);
            return Host();
        }

        [Fact]
        public void StartWithoutTrayMakesEveryTaskbarOpaqueAndPolls()
        {
            Desktop(Main, Other, Second);
            Host();
            string exe = Path.Combine(Path.GetDirectoryName(typeof(API).Assembly.Location), "OpaqueTaskbar.exe");
            // The mixed-case /NoTray checks that Main matches the switch without regard to case.
            Process program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" /NoTray") { UseShellExecute = false });
            try
            {
                Assert.Equal(Policy(1, Main, Second), Wait(2));
                Desktop(Main, Other, Moved);
                // Moving a taskbar logs four lines. The first two, skipped here, are the enable
                // pair checked in MovedTaskbarGetsOpaqueAgainOnceOnNextPoll.
                Assert.Equal(Policy(1, Main, Moved), Wait(4).Skip(2));
            }
            finally
            {
                // Killing in finally keeps the process from outliving a failed assertion.
                program.Kill();
            }
        }

        [Fact]
        public void DisableItemMakesEveryTaskbarOpaque()
        {
            InvisibleForm form = Start(false, Main, Other, Second);
            Click(form, "Disable");
            Assert.Equal(Policy(1, Main, Second), Host());
            Click(form, "Exit");
        }

        [Fact]
        public void EnableItemGivesTransparencyBack()
        {
            InvisibleForm form = Start(false, Main, Second);
            Click(form, "Enable");
            Assert.Equal(Policy(2, Main, Second), Host());
            // While transparency is enabled, a theme change must not make the taskbars opaque
            // again.
            Send(form, 0x031A);
            Assert.Empty(Host());
            Click(form, "Exit");
        }

        [Fact]
        public void DoubleClickToggles()
        {
            InvisibleForm form = Start(false, Main, Second);
            Call(form, "trayIcon_DoubleClick", form, EventArgs.Empty);
            Assert.Equal(Policy(2, Main, Second), Host());
            Call(form, "trayIcon_DoubleClick", form, EventArgs.Empty);
            Assert.Equal(Policy(1, Main, Second), Host());
            Click(form, "Exit");
        }

        [Fact]
        public void ExitItemHidesIconAndEndsLoop()
        {
            InvisibleForm form = Start(false, Main);
            bool hung = false;
            Application.Idle += (sender, e) => Click(form, "Exit");
            form.Show();
            // The one-shot timer fires after 5000 ms and ends the loop on the UI thread. hung
            // therefore stays false only if Exit ended the loop first.
            using (new System.Threading.Timer(state => form.BeginInvoke(new MethodInvoker(() => { hung = true; Application.ExitThread(); })), null, 5000, -1))
                Application.Run();
            Assert.False(hung);
            Assert.False(((NotifyIcon)Call(form, "trayIcon")).Visible);
        }

        [Fact]
        public void MovedTaskbarGetsOpaqueAgainOnceOnNextPoll()
        {
            InvisibleForm form = Start(true, Main, Second);
            Call(form, "timer_Tick", form, EventArgs.Empty);
            // Unchanged rectangles produce no calls.
            Assert.Empty(Host());
            Desktop(Main, Moved);
            Call(form, "timer_Tick", form, EventArgs.Empty);
            // The new list is first enabled and then disabled, so exactly Main and Moved appear.
            Assert.Equal(Policy(2, Main, Moved).Concat(Policy(1, Main, Moved)), Host());
            Call(form, "timer_Tick", form, EventArgs.Empty);
            // A third tick is silent, showing that the stored rectangles were refreshed.
            Assert.Empty(Host());
        }

        [Fact]
        public void ThemeAndDwmMessagesReapplyOpaque()
        {
            InvisibleForm form = Start(true, Main, Second);
            // WM_THEMECHANGED, WM_DWMCOMPOSITIONCHANGED, WM_DWMNCRENDERINGCHANGED and
            // WM_DWMCOLORIZATIONCOLORCHANGED.
            foreach (int msg in new int[] { 0x031A, 0x031E, 0x031F, 0x0320 })
            {
                Send(form, msg);
                Assert.Equal(Policy(1, Main, Second), Host());
            }
        }

        [Fact]
        public void TaskbarCreatedFindsAndMakesNewTaskbarOpaque()
        {
            InvisibleForm form = Start(false, Main);
            Desktop(Main, Other, Second);
            Send(form, API.WM_TaskbarCreated);
            // TaskbarCreated rescans, so Second, absent at start, now appears.
            Assert.Equal(Policy(1, Main, Second), Host());
            Click(form, "Enable");
            Host();
            Send(form, API.WM_TaskbarCreated);
            // Once transparency is enabled, TaskbarCreated no longer reapplies the opaque policy.
            Assert.Empty(Host());
            Click(form, "Exit");
        }

        [Fact]
        public void NoTaskbarFoundDoesNothing()
        {
            Start(true, Other);
            API.DisableTaskbarTransparency();
            // With no taskbar class on the desktop, the list is empty and nothing is logged.
            Assert.Empty(Host());
        }
    }
}
