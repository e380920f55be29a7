/*
 * Finds a server on the local IPv4 subnet by requesting update.xml from every host address. It
 * then downloads a versioned zip from the first server that answered, extracts it, runs the MSI
 * inside and writes that server's service URL for the installed program before the process exits.
 * The constructor starts the scan on a pool thread and starts two dispatcher timers: one redraws
 * the progress bar from the shared completed-probe counter, and the other falls back after five
 * minutes. Probe tasks add to the found lists and the counter under m_LockObject, and the
 * m_CheckingIPs and m_RanInstaller flags gate the download step. If no server answers, the window
 * swaps the progress bar for a text box, and a typed address is probed the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace StoreLiveQuickInstaller
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Number of probes expected in the current search: MAX_IP for the subnet scan, 1 for a
        /// manual retry. CheckforCompleteAsync compares it with m_CompletedThreadCount.
        /// </summary>
        private int m_ThreadCount;
        /// <summary>
        /// Probes that have finished for any reason (success, cancel or error). Increments are made
        /// under m_LockObject.
        /// </summary>
        private int m_CompletedThreadCount;
        /// <summary>
        /// Last counter value drawn by the progress timer, so a tick with no change does nothing.
        /// </summary>
        private int m_PrevBarValue;
        /// <summary>
        /// True while a search is running. CheckforCompleteAsync clears it before the download
        /// starts, and RetryAsync sets it again.
        /// </summary>
        private bool m_CheckingIPs;
        /// <summary>
        /// Set on the first entry into the download branch, so later timer ticks or probe
        /// completions don't download or install again.
        /// </summary>
        private bool m_RanInstaller;
        private readonly HttpClient m_Client;
        /// <summary>
        /// Addresses of servers whose update.xml matched, kept in step with m_CompletedResponseList
        /// by index. Entry 0 is the one used.
        /// </summary>
        private readonly List<string> m_CompletedList;
        private readonly List<string> m_CompletedResponseList;
        private readonly DispatcherTimer m_ProgressBarTimer;
        /// <summary>
        /// Guards the found lists and the completed counter, which concurrent probe tasks update.
        /// </summary>
        private readonly Object m_LockObject = new Object();
        /// <summary>
        /// Serialises appends to the log file, so lines from parallel probes don't collide.
        /// </summary>
        private readonly Object m_FileLockObject = new Object();

        const int MAX_IP = 255;
        const int DefaultProgressBarSize = 100;
        const string SUPPORT_NUMBER = "555-010-0199";

        public MainWindow()
        {
            InitializeComponent();

            m_CompletedThreadCount = 0;
            m_PrevBarValue = 0;
            m_CheckingIPs = true;
            m_RanInstaller = false;
            m_ThreadCount = 0;

            // Forces every HTTP connection onto an IPv4 TCP socket, matching the IPv4 subnet that
            // FindServer scans.
            SocketsHttpHandler socketsHttpHandler = new SocketsHttpHandler {
                // Callback to replace default socket connection with an IPv4 TCP socket.
                ConnectCallback = async (context, token) => {
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(context.DnsEndPoint, token);
                    // The stream owns the socket, so disposing the connection also closes the
                    // socket.
                    return new NetworkStream(socket, ownsSocket: true);
                }
            };

            // Each request, including each of the subnet probes, is abandoned after 30 seconds.
            m_Client = new HttpClient(socketsHttpHandler) { Timeout = TimeSpan.FromSeconds(30) };

            m_CompletedList = [];
            m_CompletedResponseList = [];

            // Fires every five minutes while the window is open. Until the installer has run, each
            // tick retries the download or shows manual entry.
            DispatcherTimer timeout = new();
            timeout.Tick += ServerNotFoundTimer_Tick;
            timeout.Interval = new TimeSpan(0, 5, 0);
            timeout.Start();

            m_ProgressBarTimer = new DispatcherTimer();
            m_ProgressBarTimer.Tick += ProgressBarTimer_Tick;
            // The interval reuses DefaultProgressBarSize as milliseconds, giving a redraw every
            // 100 ms.
            m_ProgressBarTimer.Interval = new TimeSpan(0, 0, 0, 0, DefaultProgressBarSize);
            m_ProgressBarTimer.Start();

            // Runs the scan off the UI thread, because name resolution and the wait for all probes
            // block.
            _ = Task.Run(FindServer);
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke. The lambda is async, so Invoke returns
        /// once the lambda reaches its first await on the download.
        /// </summary>
        private void DownloadInstaller()
        {
            Dispatcher.Invoke(async () =>
            {
                DateTime Start = DateTime.Now;

                if (m_CompletedList.Count > 0)
                {
                    if (!m_RanInstaller)
                    {
                        m_RanInstaller = true;
                        lbStatus.Content = "Downloading Installer";
                        Log("Downloading installer.");

                        string response = m_CompletedResponseList[0];
                        // Takes the text between the first <value> and the first </value> as the
                        // version (7 is the length of "<value>"). For example,
                        // "...<value>1.2</value>..." gives "1.2", and the request goes to
                        // StoreLiveUpdate/1.2.zip on the same server.
                        string version = response.Substring((response.IndexOf("<value>") + 7), (response.IndexOf("</value>") - response.IndexOf("<value>") - 7));

                        try
                        {
                            var zip = new MemoryStream(await m_Client.GetByteArrayAsync($"http://{m_CompletedList[0]}/StoreLiveUpdate/{version}.zip"));

                            zip.Seek(0, SeekOrigin.Begin);

                            Directory.CreateDirectory(@"C:\ProgramData\StoreLIVE!\");
                            Directory.CreateDirectory(@"C:\ProgramData\StoreLIVE!\StoreLive! Manager");
		                    // Extracts over any existing files. Entries filtered by ShouldSkip are
		                    // left out.
		                    ExtractWithSkipping(zip, @"C:\ProgramData\StoreLIVE!\StoreLive! Manager\");

                            // UpdateWindow(100, 90, 5) gives 90 + 100/100*5 = 95%.
                            UpdateWindow(DefaultProgressBarSize, 90, 5);

                            lbStatus.Content = "Running Installer";
                            Log("Running installer.");

                            // The runas verb asks Windows to elevate msiexec. WaitForExit holds
                            // further steps until the MSI has finished.
                            Process installerProcess = new Process
                            {
                                StartInfo = {
                                    FileName = "msiexec.exe",
                                    WorkingDirectory = @"C:\ProgramData\StoreLIVE!\StoreLive! Manager\",
                                    Arguments = " /i \"C:\\ProgramData\\StoreLIVE!\\StoreLive! Manager\\StoreLIVEManagerSetup.msi\"",
                                    Verb = "runas"
                                }
                            };
                            installerProcess.Start();
                            installerProcess.WaitForExit();

                            UpdateWindow(DefaultProgressBarSize, 95, 5);

                            lbStatus.Content = "Configuring Application";
                            Log("Configuring application.");

                            try
                            {
                                // Tells the installed program which server to talk to. A failed
                                // write is ignored and the steps continue.
                                File.WriteAllText(@"C:\ProgramData\StoreLIVE!\StoreLive! Manager\url.txt", $"http://{m_CompletedList[0]}/StoreLiveService/PosBeService.svc");
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                Process icaclProcess = new Process();
                                icaclProcess.StartInfo.FileName = "ICACLS";
                                // Gives the Everyone group full control of url.txt. The loop below
                                // polls every 500 ms until ICACLS exits.
                                icaclProcess.StartInfo.Arguments = " \"C:\\ProgramData\\StoreLIVE!\\StoreLive! Manager\\url.txt\" /grant Everyone:F";
                                icaclProcess.Start();
                                while (!icaclProcess.HasExited)
                                {
                                    Thread.Sleep(500);
                                }
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                Process posBeProcess = new Process();

                                // When both program folders hold the executable, the x86 one wins
                                // because it is checked second. When neither does, FileName stays
                                // empty, Start throws, and the catch ignores it.
                                if (File.Exists("C:\\Program Files\\StoreLive! Manager\\PosBe.exe"))
                                {
                                    posBeProcess.StartInfo.FileName = @"C:\Program Files\StoreLive! Manager\PosBe.exe";
                                }
                                if (File.Exists("C:\\Program Files (x86)\\StoreLive! Manager\\PosBe.exe"))
                                {
                                    posBeProcess.StartInfo.FileName = @"C:\Program Files (x86)\StoreLive! Manager\PosBe.exe";
                                }

                                posBeProcess.Start();
                            }
                            catch (Exception)
                            {
                            }

                            DateTime End = DateTime.Now;
                            Log($"Download installer time: {(End - Start).TotalSeconds} seconds.");

                            // Environment.Exit ends the process at once, after the window close
                            // and application shutdown have been requested.
                            Close();
                            Application.Current.Shutdown();
                            Environment.Exit(0);
                        }
                        catch (Exception ex)
                        {
                            // m_RanInstaller stays true, so later timer ticks won't attempt the
                            // download again after a failure.
                            Log($"{ex} Exception caught.");
                        }
                    }
                }
                else
                {
                    //display not found
                    //display ip address/line to enter
                    DisplayServerNotFound();
                }
            });
        }

        /// <summary>
        /// Only a response containing the Version setting element counts as a server. Cancelling
        /// the shared token then makes every other in-flight probe end with TaskCanceledException.
        /// </summary>
        private void UpdateXmlReadComplete(string response, string ip, CancellationTokenSource cts)
        {
            if (response.Contains("<name setting=\"Version\">"))
            {
                lock (m_LockObject)
                {
                    m_CompletedList.Add(ip);
                    m_CompletedResponseList.Add(response);
                }
                cts.Cancel();
            }
        }
        /// <summary>
        /// Writes every file entry of the zip below destinationDirectory, creating subfolders as
        /// needed. A file is skipped when its name matches ShouldSkip.
        /// </summary>
        public static void ExtractWithSkipping(Stream zipStream, string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);
            // The trailing separator keeps a sibling such as "Manager2" from passing the prefix
            // test below.
            var destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationDirectory)) + Path.DirectorySeparatorChar;
            using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                // Directory entries have an empty Name, and their folders are created anyway when
                // files inside them are written.
                if (string.IsNullOrEmpty(entry.Name)) continue; // skip directories
                if (ShouldSkip(entry.FullName)) continue;

                // Create full path, which must stay inside the destination folder
                var outPath = Path.GetFullPath(Path.Combine(destinationDirectory, entry.FullName));
                // The combined path is resolved first, so an entry containing ".." that points
                // outside the destination throws IOException and stops the extraction.
                if (!outPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"Zip entry {entry.FullName} lies outside {destinationDirectory}.");

                // Ensure parent directory exists
                var parent = Path.GetDirectoryName(outPath);
                if (parent != null) Directory.CreateDirectory(parent);

                // Extract the file, overwrite if exists
                entry.ExtractToFile(outPath, overwrite: true);
            }
        }

        /// <summary>
        /// Compares only the file-name part, ignoring case, so a listed name is skipped in any
        /// folder of the archive.
        /// </summary>
        private static bool ShouldSkip(string fileFullName)
        {
            if (Path.GetFileName(fileFullName).Equals("Ionic.Zip.Reduced.dll", StringComparison.OrdinalIgnoreCase))
                return true;
            if (Path.GetFileName(fileFullName).Equals("Web.config.bak", StringComparison.OrdinalIgnoreCase))
                return true;
            if (Path.GetFileName(fileFullName).Equals("upload.aspx", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Maps progressvalue (0 to 100) onto a band of the bar that starts at prevalue and is
        /// sectionvalue wide.
        /// </summary>
        private void UpdateWindow(decimal progressvalue, decimal prevalue, decimal sectionvalue)
        {
            Dispatcher.Invoke(() =>
            {
                Log($"Update window hit {progressvalue} {prevalue} {sectionvalue}.");
                // For example, (50, 10, 80) gives 10 + 50/100*80 = 50, and (100, 10, 80) gives 90.
                decimal newvalue = prevalue + (progressvalue / DefaultProgressBarSize * sectionvalue);
                lbProgressPercent.Content = decimal.Round(newvalue, 0, MidpointRounding.AwayFromZero).ToString() + "%";
                progressbar1.Value = Convert.ToInt32(newvalue);
            });
        }

        /// <summary>
        /// Stops progress redraws and changes the layout so the status label, the address box and
        /// the retry button are shown instead of the bar.
        /// </summary>
        private void DisplayServerNotFound()
        {
            Dispatcher.Invoke(() =>
            {
                m_ProgressBarTimer.Stop();

                gridMain.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                lbStatus.VerticalAlignment = VerticalAlignment.Center;
                lbStatus.Content = "Server Not Found - Enter StoreLIVE Server IP:";

                Log("Server not found.");

                progressbar1.Visibility = Visibility.Hidden;
                lbProgressPercent.Visibility = Visibility.Hidden;
                tbManualEntry.Visibility = Visibility.Visible;
                btnRetry.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Called exactly once per probe on every exit path of CheckforServer, so the count can
        /// reach m_ThreadCount.
        /// </summary>
        private void IncrementCompletedThreadCount()
        {
            lock (m_LockObject)
            {
                m_CompletedThreadCount++;
            }
        }

        /// <summary>
        /// Appends a line with a millisecond timestamp to log.txt in the application folder.
        /// </summary>
        private void Log(string msg)
        {
            lock (m_FileLockObject)
            {
                File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + @"log.txt", $"{DateTime.Now:HH:mm:ss.ffff} {msg}\r\n");
            }
        }

        private void FindServer()
        {
            DateTime Start = DateTime.Now;
            string subnetPrefix = string.Empty;
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

            if (host.AddressList.Length > 0)
            {
                foreach (IPAddress address in host.AddressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        subnetPrefix = address.ToString().Substring(0, address.ToString().LastIndexOf('.') + 1);
                    }
                }
            }

            // The token cancels after 10 seconds, or earlier when a server is found, and this
            // stops the probes still in flight.
            CancellationTokenSource tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            m_ThreadCount = MAX_IP;

            List<Task> tasks = new List<Task>();
            for (int i = 0; i < MAX_IP; i++)
            {
                if (tokenSource.IsCancellationRequested)
                {
                    break;
                }
                tasks.Add(CheckforServer(subnetPrefix + i.ToString(), tokenSource));
            }

            // Blocks this pool thread until every probe has finished or been cancelled.
            Task.WhenAll(tasks).GetAwaiter().GetResult();
            if ((m_CompletedList == null) || (m_CompletedList.Count == 0))
            {
                DisplayServerNotFound();
            }
            DateTime End = DateTime.Now;
            Log($"Find server time: {(End - Start).TotalSeconds} seconds.");
        }

        /// <summary>
        /// Probes one host for update.xml, records it if it qualifies, and always counts itself as
        /// completed.
        /// </summary>
        private async Task CheckforServer(string ip, CancellationTokenSource cts)
        {
            if (cts.IsCancellationRequested)
            {
                IncrementCompletedThreadCount();
                return;
            }

            try
            {
                var updateXml = await m_Client.GetStringAsync($"http://{ip}/StoreLiveUpdate/update.xml", cts.Token);
                Log($"{ip}: Success");
                IncrementCompletedThreadCount();
                // Recording happens after the increment, so CheckforCompleteAsync sees both the
                // found server and the updated count.
                UpdateXmlReadComplete(updateXml, ip, cts);
                await CheckforCompleteAsync();

            }
            catch (TaskCanceledException)
            {
                IncrementCompletedThreadCount();

            }
            catch (Exception ex)
            {
                // Hosts that answer without the file (404) are common in a subnet scan and are not
                // logged.
                if (!ex.Message.Contains("404 (Not Found)"))
                {
                    Log($"{ip}: Failed with message {ex.Message}");
                }
                IncrementCompletedThreadCount();
            }

            // After a server is found the token is cancelled, so cancelled probes skip this check.
            // The successful probe has already run it.
            if (!cts.IsCancellationRequested)
            {
                await CheckforCompleteAsync();
            }
        }

        /// <summary>
        /// Starts the download when every probe is counted or a server is already in the list.
        /// m_CheckingIPs gates this to one trigger per search.
        /// </summary>
        private async Task CheckforCompleteAsync()
        {
            if ((m_CompletedThreadCount == m_ThreadCount) || (m_CompletedList.Count > 0))
            {
                if (m_CheckingIPs)
                {
                    UpdateWindow(DefaultProgressBarSize, 10, 80);
                    m_CheckingIPs = false;
                    await Task.Delay(10);
                    DownloadInstaller();
                }
            }
        }

        /// <summary>
        /// Probes the typed address as a one-probe search, with a fresh token that has no time
        /// limit. The HttpClient's 30-second timeout still applies.
        /// </summary>
        private async Task RetryAsync()
        {
            if (!string.IsNullOrEmpty(tbManualEntry.Text))
            {
                m_ThreadCount = 1;
                m_CompletedThreadCount = 0;
                m_CheckingIPs = true;
                lbStatus.Content = $"Checking {tbManualEntry.Text}...";
                Log($"Checking {tbManualEntry.Text}...");

                m_ProgressBarTimer.Start();

                tbManualEntry.Visibility = Visibility.Hidden;
                btnRetry.Visibility = Visibility.Hidden;
                progressbar1.Visibility = Visibility.Visible;
                progressbar1.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetRow(progressbar1, 1);

                UpdateWindow(DefaultProgressBarSize, 50, 80);

                // The text is placed directly into the URL, so either a host name or an IP
                // address, optionally with a port, can be entered.
                await CheckforServer(tbManualEntry.Text, new CancellationTokenSource());
            }
        }

        private void ServerNotFoundTimer_Tick(object? sender, EventArgs e)
        {
            Log("Timeout timer ticked.");
            if (!m_RanInstaller)
            {
                if (m_CompletedList.Count > 0)
                {
                    DownloadInstaller();
                }
                else
                {
                    DisplayServerNotFound();
                }
            }
        }

        /// <summary>
        /// Redraws the 10–90% band from the completed-probe count. It stops when the search ends or
        /// every subnet probe has finished.
        /// </summary>
        private void ProgressBarTimer_Tick(object? sender, EventArgs e)
        {
            if (m_CheckingIPs && m_PrevBarValue != m_CompletedThreadCount)
            {
                Log("Progress Bar timer tick " + m_CompletedThreadCount.ToString());
                m_PrevBarValue = m_CompletedThreadCount;
                // For example, 51 completed probes give 51/255*100 = 20, drawn as 10 + 20/100*80 =
                // 26%.
                UpdateWindow((decimal)m_CompletedThreadCount / MAX_IP * DefaultProgressBarSize, 10, 80);
                if (m_CompletedThreadCount == MAX_IP)
                {
                    m_ProgressBarTimer.Stop();
                    return;
                }
            }
            else
            {
                if (!m_CheckingIPs)
                {
                    m_ProgressBarTimer.Stop();
                    return;
                }
            }
        }

        /// <summary>
        /// Pressing Enter in the address box acts like the retry button.
        /// </summary>
        private async void tbManualEntry_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await RetryAsync();
            }
        }
        private async void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            await RetryAsync();
        }
    }
}
