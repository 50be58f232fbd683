/*
 * Runs a tray application that keeps a local Node.js server on port 8787 running and opens it in a
 * browser app window. Main uses a named mutex to allow one instance; a second launch only opens
 * the window and exits. The constructor builds the tray menu, locates node and studio.js, and
 * starts node unless something already answers on the port. A pool thread then polls the port and
 * opens the window. The serverProcess field is shared by StartServer, RestartServer and Shutdown,
 * so only a process this instance started is ever killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace ZendeMex.Flow
{
    public class IndigoFlowApp : ApplicationContext
    {
        private const int SERVER_PORT = 8787;
        private const string APP_URL = "http://127.0.0.1:8787";
        private NotifyIcon trayIcon;
        /// <summary>
        /// Holds the node process this instance launched; it stays null when the port was already
        /// taken at startup, so Restart and Exit then leave the other listener alone.
        /// </summary>
        private Process serverProcess = null;
        private string appDir;
        private string nodeExe;
        private string studioScript;
        /// <summary>
        /// Static so that Main can release and close it after the message loop ends; it is owned
        /// from creation until then.
        /// </summary>
        private static Mutex singleInstanceMutex = null;

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Single instance enforcement
            bool createdNew;
            // Passing true asks for initial ownership, and createdNew is false when another
            // process already created this name.
            singleInstanceMutex = new Mutex(true, "IndigoFlow_SingleInstance_Mutex_v1", out createdNew);
            if (!createdNew)
            {
                // Already running — just launch/bring up the browser window
                OpenStudioWindow();
                return;
            }

            // The finally block releases the mutex even if the application context throws;
            // ReleaseMutex is wrapped because it throws when the calling thread does not own the
            // mutex.
            try
            {
                Application.Run(new IndigoFlowApp());
            }
            finally
            {
                if (singleInstanceMutex != null)
                {
                    try { singleInstanceMutex.ReleaseMutex(); } catch {}
                    singleInstanceMutex.Close();
                }
            }
        }

        public IndigoFlowApp()
        {
            // Resolve assets directory (executable's location)
            appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

            // The tray must be built after appDir is set, because InitializeTray reads appDir to
            // find favicon.ico.
            InitializeTray();

            // 1. Locate Node.js runtime
            nodeExe = FindNode();
            // FindNode falls back to the bare name "node.exe", so this branch is reached only when
            // that method returns null or empty.
            if (string.IsNullOrEmpty(nodeExe))
            {
                DialogResult result = MessageBox.Show(
                    "Node.js (v18+) runtime is required to run IndigoFlow Studio.\n\nWould you like to visit nodejs.org to download Node.js LTS?",
                    "IndigoFlow Studio - Node.js Required",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                
                if (result == DialogResult.Yes)
                {
                    try {
                        Process.Start(new ProcessStartInfo("https://nodejs.org") { UseShellExecute = true });
                    } catch {}
                }
                // ExitThread ends the application context, so Application.Run in Main returns
                // without ever entering a visible message loop.
                ExitThread();
                return;
            }

            // 2. Locate studio.js
            studioScript = FindStudioScript();
            // A port that already accepts connections is treated as a running server, and no
            // second node is launched.
            if (!IsPortInUse(SERVER_PORT))
            {
                if (!string.IsNullOrEmpty(studioScript))
                {
                    StartServer();
                }
            }

            // 3. Poll the local port in background and launch when ready
            ThreadPool.QueueUserWorkItem((state) => {
                // This call blocks the pool thread, never the UI thread. Fifteen seconds gives 60
                // polls, each of which can take up to about 650 ms when nothing answers.
                bool ready = WaitForServer(15); // up to 15 seconds
                // The window opens even when the wait timed out, so the page may load before the
                // server is ready.
                OpenStudioWindow();
                if (ready && trayIcon != null)
                {
                    trayIcon.ShowBalloonTip(3000, "IndigoFlow Studio Active", "AI Video & Film Suite is running on http://127.0.0.1:8787", ToolTipIcon.Info);
                }
            });
        }

        private void InitializeTray()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            // Every handler runs on the UI thread that owns the tray's context menu.
            menu.Items.Add("Open IndigoFlow Studio", null, (s, e) => OpenStudioWindow());
            menu.Items.Add("Restart Studio Engine", null, (s, e) => RestartServer());
            menu.Items.Add("-");
            menu.Items.Add("Visit ZendeMex Studio", null, (s, e) => {
                try {
                    Process.Start(new ProcessStartInfo("https://vendor.example/") { UseShellExecute = true });
                } catch {}
            });
            menu.Items.Add("-");
            menu.Items.Add("Exit", null, (s, e) => Shutdown());

            // The stock application icon is the default, used when favicon.ico is missing or
            // cannot be loaded.
            Icon trayIconIcon = SystemIcons.Application;
            string iconPath = Path.Combine(appDir, "favicon.ico");
            if (File.Exists(iconPath))
            {
                try { trayIconIcon = new Icon(iconPath); } catch {}
            }

            trayIcon = new NotifyIcon()
            {
                Icon = trayIconIcon,
                ContextMenuStrip = menu,
                Text = "IndigoFlow AI Studio (Port 8787)",
                Visible = true
            };

            trayIcon.DoubleClick += (s, e) => OpenStudioWindow();
        }

        /// <summary>
        /// Search order is a node.exe next to the executable, then fixed install folders, then
        /// every PATH entry, and the first existing file wins.
        /// </summary>
        private string FindNode()
        {
            // 1. Check bundled node.exe in bin
            string local = Path.Combine(appDir, "node.exe");
            if (File.Exists(local)) return local;

            // 2. Check standard installation paths
            string[] stdPaths = new string[] {
                @"C:\Program Files\nodejs\node.exe",
                @"C:\Program Files (x86)\nodejs\node.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "node", "node.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe")
            };
            foreach (string p in stdPaths)
                if (File.Exists(p)) return p;

            // 3. Check PATH system environment variable
            string envPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Empty PATH segments, such as the one left by a trailing semicolon, are skipped, and
            // an entry with characters that Path.Combine rejects is ignored by the catch.
            foreach (string dir in envPath.Split(';'))
            {
                if (string.IsNullOrEmpty(dir)) continue;
                try {
                    string full = Path.Combine(dir.Trim(), "node.exe");
                    if (File.Exists(full)) return full;
                } catch {}
            }

            // When nothing is found, the bare name is returned so that process start can still
            // resolve it through the system search.
            return "node.exe";
        }

        /// <summary>
        /// Candidates are tried in order and the first file that exists is returned.
        /// </summary>
        private string FindStudioScript()
        {
            // 1. Check sibling dist folder (typical distribution setup: dist/studio.js)
            string local = Path.Combine(appDir, "dist", "studio.js");
            if (File.Exists(local)) return local;

            // 2. Check parent folder dist (if bin is dist/bin)
            string[] tryPaths = new string[] {
                Path.Combine(appDir, "studio.js"),
                Path.Combine(appDir, "..", "dist", "studio.js"),
                @"Y:\Projects\IndigoFlow\dist\studio.js",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "IndigoFlow", "dist", "studio.js")
            };
            foreach (string p in tryPaths)
                if (File.Exists(p)) return p;

            // The default path is returned even if it does not exist; StartServer checks existence
            // again and quietly does nothing.
            return local; // return default path for startup
        }

        /// <summary>
        /// Reports whether anything accepts a TCP connection on loopback within 400 ms, and any
        /// error counts as not in use.
        /// </summary>
        private bool IsPortInUse(int port)
        {
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    var result = tcp.BeginConnect("127.0.0.1", port, null, null);
                    // A timed-out wait leaves the connect pending, and disposing the client at the
                    // end of the using block abandons it.
                    if (result.AsyncWaitHandle.WaitOne(400) && tcp.Connected)
                    {
                        tcp.EndConnect(result);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Launches node hidden with the script path quoted, so paths containing spaces survive
        /// argument parsing.
        /// </summary>
        private void StartServer()
        {
            try
            {
                if (string.IsNullOrEmpty(studioScript) || !File.Exists(studioScript)) return;
                
                // Determine working directory (where node_modules, package.json are, usually parent of dist)
                string workingDir = Path.GetDirectoryName(Path.GetDirectoryName(studioScript));
                // The working directory is the grandparent of the script. For example,
                // C:\App\dist\studio.js gives C:\App. The app folder is used when that directory
                // is missing.
                if (string.IsNullOrEmpty(workingDir) || !Directory.Exists(workingDir))
                    workingDir = appDir;

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = nodeExe;
                psi.Arguments = "\"" + studioScript + "\"";
                psi.WorkingDirectory = workingDir;
                // Shell execute is required for WindowStyle.Hidden to take effect on the node
                // console.
                psi.UseShellExecute = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                // Releases the handle of the process this replaces, which Restart has killed.
                Process previous = serverProcess;
                // Process.Start with shell execute can return null, and Restart relies on a new,
                // non-null object to decide whether to notify.
                serverProcess = Process.Start(psi);
                if (previous != null) previous.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not start background server: " + ex.Message, "IndigoFlow Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Polls every 250 ms for up to maxSeconds times four attempts, and returns true on the
        /// first successful connect.
        /// </summary>
        private bool WaitForServer(int maxSeconds)
        {
            for (int i = 0; i < maxSeconds * 4; i++)
            {
                if (IsPortInUse(SERVER_PORT))
                    return true;
                Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// Static so that Main can call it from a second instance before any application object
        /// exists.
        /// </summary>
        public static void OpenStudioWindow()
        {
            string edgeX86Path = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
            string edge64BitPath = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";
            string chromePath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            
            // isolated user data directory for the app window
            string profileDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IndigoFlow",
                "StudioProfile"
            );

            // The browsers are tried in order: Edge x86, Edge x64, Chrome, then the default
            // handler for the URL. The app and profile switches open a chromeless window with its
            // own user data folder.
            try
            {
                if (File.Exists(edgeX86Path))
                {
                    Process.Start(new ProcessStartInfo(edgeX86Path, "--app=" + APP_URL + " --user-data-dir=\"" + profileDir + "\"") { UseShellExecute = false });
                    return;
                }
                if (File.Exists(edge64BitPath))
                {
                    Process.Start(new ProcessStartInfo(edge64BitPath, "--app=" + APP_URL + " --user-data-dir=\"" + profileDir + "\"") { UseShellExecute = false });
                    return;
                }
                if (File.Exists(chromePath))
                {
                    Process.Start(new ProcessStartInfo(chromePath, "--app=" + APP_URL + " --user-data-dir=\"" + profileDir + "\"") { UseShellExecute = false });
                    return;
                }
                // Fallback to default browser if Edge/Chrome not found
                Process.Start(new ProcessStartInfo(APP_URL) { UseShellExecute = true });
            }
            catch
            {
                // The catch retries with the default browser when starting a browser executable
                // throws.
                try {
                    Process.Start(new ProcessStartInfo(APP_URL) { UseShellExecute = true });
                } catch {}
            }
        }

        private void RestartServer()
        {
            // The old reference is kept so that a notification is shown only when StartServer
            // actually replaces the process.
            Process previous = serverProcess;
            try
            {
                // HasExited can throw when no process is attached, and the surrounding catch
                // absorbs that.
                if (serverProcess != null && !serverProcess.HasExited)
                {
                    serverProcess.Kill();
                    // Gives the old process up to 2 s to release the port.
                    serverProcess.WaitForExit(2000);
                }
            }
            catch {}
            
            // As at startup, a listener still on the port (one this instance did not start, or
            // an old process that has not exited) means a new node could not bind to it.
            if (!IsPortInUse(SERVER_PORT))
            {
                StartServer();
            }
            
            // Notify the user only when a new server process was started
            if (trayIcon != null && serverProcess != null && serverProcess != previous)
            {
                // The balloon is shown from the menu handler, which runs on the UI thread.
                trayIcon.ShowBalloonTip(2000, "IndigoFlow Studio", "Server engine restarted on port 8787.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Kills only the node process this instance started, hides and disposes the tray icon so
        /// it does not linger in the notification area, and then ends the application context.
        /// </summary>
        private void Shutdown()
        {
            try
            {
                if (serverProcess != null && !serverProcess.HasExited)
                {
                    serverProcess.Kill();
                }
            }
            catch {}
            
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            // After this call, Application.Run in Main returns, and its finally block releases the
            // mutex.
            ExitThread();
        }
    }
}
