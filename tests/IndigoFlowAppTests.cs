/*
 * Integration tests drive a real IndigoFlowApp through its tray menu and check the effects from
 * outside: a log file that gains one line per window launch, HTTP answers on the loopback port,
 * and the server Process read from private fields by reflection. Start returns only after the
 * first window launch is logged. Every test ends through Exit so the spawned server stops before
 * the next test needs the port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Port 8787 and the named mutex are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeMex.Flow.Tests
{
    public class IndigoFlowAppTests
    {
        /// <summary>
        /// Base address polled by Answers and expected in the window launch arguments; the listener
        /// tests use the same port 8787.
        /// </summary>
        private const string APP_URL = "http://127.0.0.1:8787";
        /// <summary>
        /// One line per window launch, so tests compare line counts taken before and after an
        /// action.
        /// </summary>
        private static readonly string WindowLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "studio-window.log");

        private static int WindowsOpened()
        {
            // Returns 0 before any launch has created the log.
            return File.Exists(WindowLog) ? File.ReadAllLines(WindowLog).Length : 0;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 600 times at 100 ms, about 60 seconds, then asserts once more so a
            // timeout fails the test instead of returning quietly.
            for (int i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        private static bool Answers()
        {
            try
            {
                // Only a page containing the Studio title counts as an answer; a refused
                // connection or HTTP error raises WebException and gives false.
                using (WebClient web = new WebClient())
                    return web.DownloadString(APP_URL).Contains("<title>IndigoFlow Studio</title>");
            }
            catch (WebException)
            {
                return false;
            }
        }

        private static T Field<T>(IndigoFlowApp app, string name)
        {
            // Reads a private instance field by name; if no such field exists, GetField returns
            // null and the call throws.
            return (T)typeof(IndigoFlowApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
        }

        private static void Click(IndigoFlowApp app, string text)
        {
            NotifyIcon tray = Field<NotifyIcon>(app, "trayIcon");
            // First throws if no menu item has exactly this text.
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(item => item.Text == text).PerformClick();
        }

        // Constructs the app as Main does and waits for its background window-open.
        private static IndigoFlowApp Start()
        {
            int opened = WindowsOpened();
            IndigoFlowApp app = new IndigoFlowApp();
            WaitFor(() => WindowsOpened() > opened);
            return app;
        }

        private static void Exit(IndigoFlowApp app)
        {
            // Read before the click so the process can still be awaited afterwards; null means the
            // app started no server of its own.
            Process server = Field<Process>(app, "serverProcess");
            Click(app, "Exit");
            if (server != null)
                Assert.True(server.WaitForExit(60000));
        }

        [Fact]
        public void StartRunsTheServerAndOpensTheStudioWindow()
        {
            IndigoFlowApp app = Start();
            Assert.NotNull(Field<Process>(app, "serverProcess"));
            Assert.True(Answers());
            // The last logged launch must open the app URL with its own user-data directory.
            Assert.StartsWith("--app=" + APP_URL + " --user-data-dir=", File.ReadAllLines(WindowLog).Last());
            Exit(app);
        }

        [Fact]
        public void OpenItemOpensTheWindowAgain()
        {
            IndigoFlowApp app = Start();
            int opened = WindowsOpened();
            Click(app, "Open IndigoFlow Studio");
            WaitFor(() => WindowsOpened() == opened + 1);
            Exit(app);
        }

        [Fact]
        public void RestartItemReplacesTheServer()
        {
            IndigoFlowApp app = Start();
            Process old = Field<Process>(app, "serverProcess");
            int oldId = old.Id;
            Click(app, "Restart Studio Engine");
            // Restart disposes the old Process, so it is looked up again by id.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(oldId));
            Process fresh = Field<Process>(app, "serverProcess");
            Assert.NotSame(old, fresh);
            // The replacement server may still be starting, so poll until it serves the page.
            WaitFor(Answers);
            Assert.False(fresh.HasExited);
            Exit(app);
        }

        [Fact]
        public void ExitStopsItsServerAndHidesTheIcon()
        {
            IndigoFlowApp app = Start();
            NotifyIcon tray = Field<NotifyIcon>(app, "trayIcon");
            Exit(app);
            // Shutdown may lag behind the click, so poll until the page stops answering.
            WaitFor(() => !Answers());
            Assert.False(tray.Visible);
        }

        [Fact]
        public void ServerAlreadyListeningIsUsedAndLeftRunning()
        {
            // A bare listener occupies the port without serving the title page, yet the app must
            // start no server of its own.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 8787);
            listener.Start();
            try
            {
                IndigoFlowApp app = Start();
                Assert.Null(Field<Process>(app, "serverProcess"));
                Exit(app);
                // Connecting succeeds only if Exit left the outside listener running.
                using (TcpClient client = new TcpClient())
                    client.Connect("127.0.0.1", 8787);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SecondLaunchOnlyOpensTheWindow()
        {
            // Holding the single-instance mutex makes Main act as a second launch.
            using (Mutex held = new Mutex(true, "IndigoFlow_SingleInstance_Mutex_v1"))
            {
                int opened = WindowsOpened();
                // Run aside, so that a launch that goes on into the message loop fails the test.
                Thread launch = new Thread(() => IndigoFlowApp.Main(new string[0])) { IsBackground = true };
                launch.Start();
                Assert.True(launch.Join(60000));
                WaitFor(() => WindowsOpened() > opened);
                // No server may answer, since that launch must not start one.
                Assert.False(Answers());
                // Released by its owning thread before disposal.
                held.ReleaseMutex();
            }
        }
    }
}
