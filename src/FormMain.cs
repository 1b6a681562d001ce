/*
 * Downloads a set of firmware files named in a JSON configuration and then flashes them to every
 * serial port found, through an external Python command run once per port. On start the form reads
 * config.json from the program folder. The download button first replaces that configuration from
 * the configuration's SyncPath, then sizes the files, then streams them into the Esp32Firmware
 * folder while labels and the progress bar are updated. The toolbar that starts flashing begins
 * disabled and is enabled only after a run in which every file downloads. Flashing runs on
 * background threads that share a one-slot list, so the ports are served one at a time, and the
 * threads report back to the UI through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json;
using LanmeDex.SuperbotMini.BiSaiBan.Models;

namespace LanmeDex.SuperbotMini.BiSaiBan
{
    public class FormMain : Form
    {
        /// <summary>
        /// Set by the cancel button and cleared at the start of each download run; read between
        /// files and after each chunk read.
        /// </summary>
        private bool cancelRequested;

        /// <summary>
        /// Counts the files in the current run whose download finished without an exception;
        /// compared with totalFiles to decide whether the run succeeded.
        /// </summary>
        private int completedFiles;

        /// <summary>
        /// Port names such as "COM3", refilled by loadPort; the start handler gives one worker
        /// thread to each entry.
        /// </summary>
        private List<string> coms;

        /// <summary>
        /// Null if loadConfig fails. It is replaced from the network each time the download button
        /// is pressed.
        /// </summary>
        private Esp32FirmwareInfo config;

        /// <summary>
        /// Bytes written across all files of the current run, including files whose size was
        /// unknown.
        /// </summary>
        private long downloadedBytes;

        /// <summary>
        /// Downloaded files are saved here under the last segment of their URL path, and the start
        /// handler looks for them here under the same name.
        /// </summary>
        private string downloadPath;

        /// <summary>
        /// Filled by getTotalDownloadSizeAsync and then consumed in order by downloadAllFilesAsync;
        /// cleared at the start of each run.
        /// </summary>
        private List<DownloadItem> downloadQueue;

        /// <summary>
        /// A single client with a 30 second timeout, used for the configuration, the size probes
        /// and the file downloads.
        /// </summary>
        private HttpClient httpClient;
        
        /// <summary>
        /// Stops a second download run from starting while one is in progress.
        /// </summary>
        private bool isDownloading;

        /// <summary>
        /// Sum of the Content-Length values that the servers reported; zero makes
        /// updateTotalProgress fall back to counting files.
        /// </summary>
        private long totalBytes;

        private int totalFiles;

        /// <summary>
        /// While true, loadPort returns at once and leaves coms as it was.
        /// </summary>
        private bool isProcessing;

        /// <summary>
        /// Holds every worker thread that the start handler launches, so the stop handler can abort
        /// them.
        /// </summary>
        private Queue<Thread> threads;

        private IContainer components;
        private ImageList imageListEsp32Toolbar;
        private ToolStripButton toolStripButtonEsp32Refresh;
        private ImageList imageListEsp32Status;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private ToolStrip toolStripToolbar;
        private ToolStripButton toolStripButtonEsp32Stop;
        private ToolStripButton toolStripButtonEsp32Start;
        private ToolStripButton toolStripButtonEsp32Uncheck;
        private ToolStripButton toolStripButtonEsp32LoadPort;
        private Panel panel1;
        private ToolStripButton toolStripButtonEsp32Check;
        private ToolStripButton toolStripButtonEsp32Edit;
        private Label lblCurrentFile;
        private Label lblTotalSize;
        private Label label3;
        private Label lblCompletedFiles;
        private Label lblTotalFiles;
        private Label lblStatus;
        private ProgressBar progressBar;
        private Button btnDownload;
        private Label lblProgress;
        private Button btnCancel;
        private RichTextBox richTextBoxEsp32Log;
        private Label label1;
        private Panel panel2;

        /// <summary>
        /// The controls must exist before the stop button is disabled. loadConfig runs after
        /// InitializeComponent because on failure it hooks the form's Load event to close the
        /// window.
        /// </summary>
        public FormMain()
        {
            coms = new List<string>();
            downloadPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Esp32Firmware");
            downloadQueue = new List<DownloadItem>();
            threads = new Queue<Thread>();

            InitializeComponent();
            setupHttpClient();
            loadConfig();

            isProcessing = false;
            toolStripButtonEsp32Stop.Enabled = false;

            Text = "比赛板烧录-" + getVersion() + "   by · Bririrel.Digital";
        }

        /// <summary>
        /// Appends a timestamped line to the log box and scrolls to it. It must run on the UI
        /// thread, so worker threads queue it with BeginInvoke.
        /// </summary>
        private void addLog(string msg)
        {
            var logMessage = "[" + DateTime.Now.ToString() + "]: " + msg;
            richTextBoxEsp32Log.AppendText(logMessage);
            richTextBoxEsp32Log.AppendText("\n");
            richTextBoxEsp32Log.ScrollToCaret();
        }

        private void alert(string msg)
        {
            MessageBox.Show(msg);
        }

        /// <summary>
        /// Returns false at the first path that does not exist. An empty array returns true.
        /// </summary>
        public bool checkAllFilesExist(string[] filePaths)
        {
            if (filePaths == null) throw new ArgumentNullException(nameof(filePaths));

            foreach (var path in filePaths)
                if (!File.Exists(path))
                    return false;

            return true;
        }

        /// <summary>
        /// Downloads the queued files one after another. A cancellation stops the loop. Any other
        /// error is shown in the status label and the loop moves on to the next file, so
        /// completedFiles can end up lower than totalFiles and the run is then not treated as
        /// complete.
        /// </summary>
        private async Task downloadAllFilesAsync()
        {
            foreach (var item in downloadQueue)
            {
                if (cancelRequested)
                    break;

                try
                {
                    await downloadFileAsync(item.Url);

                    completedFiles++;
                    lblCompletedFiles.Text = string.Format("已完成: {0}", completedFiles);
                    updateTotalProgress();
                }
                catch (OperationCanceledException)
                {
                    lblStatus.Text = "下载已取消";
                    break;
                }
                catch (Exception ex)
                {
                    lblStatus.Text = string.Concat("错误: ", ex.Message);

                    lblCompletedFiles.Text = string.Format("已完成: {0}", completedFiles);
                }
            }
        }

        /// <summary>
        /// Returns the response body as text. A non-success status throws, and retrieveConfigAsync
        /// catches it.
        /// </summary>
        private async Task<string> downloadConfigAsync(string cfgUrl)
        {
            // The response is disposed once the body has been read into a string.
            using (var response = await httpClient.GetAsync(cfgUrl)) {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Takes the file name from the URL path, so a path of /fw/app.bin is saved as app.bin in
        /// downloadPath. If the path has no name, a timestamped .bin name is used instead. Progress
        /// updates are marshalled to the UI thread by the update helpers.
        /// </summary>
        private async Task downloadFileAsync(string url)
        {
            var fileName = Path.GetFileName(new Uri(url).AbsolutePath);
            if (string.IsNullOrEmpty(fileName) || fileName == "/")
                fileName = string.Format("{0:yyyyMMddHHmmss}.bin", DateTime.Now);

            var filePath = Path.Combine(downloadPath, fileName);

            updateCurrentFile(fileName);

            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // in 8 KB chunks instead of being buffered in memory.
            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                response.EnsureSuccessStatusCode();
                var contentLength = response.Content.Headers.ContentLength;

                try {
                    using (var httpStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write)) {
                        var buffer = new byte[8192];
                        int bytesRead;
                        long fileDownloaded = 0;
                        var lastProgressUpdate = DateTime.Now;

                        // Cancellation is checked after each read and before the write, so at most
                        // one chunk is read after the cancel button is pressed.
                        while ((bytesRead = await httpStream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                            if (cancelRequested)
                                throw new OperationCanceledException();

                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            fileDownloaded += bytesRead;
                            downloadedBytes += bytesRead;

                            // Limits label and progress-bar updates to about ten per second; for
                            // example, 50 chunks arriving within 100 ms produce a single update.
                            var elapsed = DateTime.Now - lastProgressUpdate;
                            if (elapsed.TotalMilliseconds >= 100) {
                                updateTotalProgress();
                                updateCurrentFileProgress(fileName, fileDownloaded, contentLength);
                                lastProgressUpdate = DateTime.Now;
                            }
                        }

                        // A final update after the loop shows the last bytes even when the 100 ms
                        // window has not elapsed.
                        updateTotalProgress();
                        updateCurrentFileProgress(fileName, fileDownloaded, contentLength);
                    }
                }
                catch {
                    File.Delete(filePath);
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Picks the unit from the base-1024 logarithm. For 1536 bytes, log1024 is about 1.05, so
        /// the order is 1 and the size is 1.5, giving "1.5 KB". For 1048576 bytes the order is 2,
        /// giving "1 MB".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 B";

            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = (int)Math.Log(bytes, 1024);
            double size = bytes / Math.Pow(1024, order);

            return string.Format("{0:0.##} {1}", size, sizes[order]);
        }

        /// <summary>
        /// Sends a GET for each URL, reads only the headers, and queues the URL whether or not a
        /// size could be learned. Failed or unsized URLs are still queued, so the download step
        /// attempts them and reports the error itself. Cancelling here leaves the remaining URLs
        /// out of the queue.
        /// </summary>
        private async Task getTotalDownloadSizeAsync(string[] urls)
        {
            totalBytes = 0;

            // Marquee style shows activity while the total is still unknown; the style is switched
            // back once the probes finish.
            progressBar.Style = ProgressBarStyle.Marquee;

            foreach (var url in urls)
            {
                if (cancelRequested) break;

                try
                {
                    using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                        if (response.IsSuccessStatusCode) {
                            var contentLength = response.Content.Headers.ContentLength;
                            
                            if (contentLength.HasValue) {
                                totalBytes += contentLength.Value;

                                downloadQueue.Add(new DownloadItem {
                                    Url = url,
                                    Size = contentLength.Value
                                });
                            }
                            else {
                                downloadQueue.Add(new DownloadItem {
                                    Url = url
                                });
                            }
                        }
                        else {
                            downloadQueue.Add(new DownloadItem {
                                Url = url
                            });
                        }
                    }
                }
                catch
                {
                    downloadQueue.Add(new DownloadItem {
                        Url = url
                    });
                }
            }

            progressBar.Style = ProgressBarStyle.Continuous;
            lblTotalSize.Text = FormatBytes(totalBytes);
        }

        /// <summary>
        /// Reads config.json from the program folder. On a missing file or a parse error it shows a
        /// message box and subscribes to Load so the form closes as soon as it is shown, leaving
        /// config null.
        /// </summary>
        private void loadConfig()
        {
            try {
                var cfgFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

                if (File.Exists(cfgFile)) {
                    var json = File.ReadAllText(cfgFile);

                    config = JsonConvert.DeserializeObject<Esp32FirmwareInfo>(json);
                }
                else {
                    MessageBox.Show("程序目录下面似乎没有一个叫 config.json 的配置文件哦！", "程序发生错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Load += (sender, e) => Close();
                }
            }
            catch (Exception ex) {
                MessageBox.Show("程序遇到了点问题 - " + ex.Message, "程序发生错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Load += (sender, e) => Close();
            }
        }

        /// <summary>
        /// Replaces config with the downloaded JSON. On any failure it shows a message and closes
        /// the form, but the awaiting caller still continues after this returns.
        /// </summary>
        private async Task retrieveConfigAsync(string cfgUrl) {
            try {
                var json = await downloadConfigAsync(cfgUrl);
                config = JsonConvert.DeserializeObject<Esp32FirmwareInfo>(json);
            } catch (Exception ex) {
                MessageBox.Show("从云端下载烧录配置失败 - " + ex.Message, "程序发生错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Runs the WMI query taken from the QueryString app setting and takes the first "COM" plus
        /// digits in each device's Caption; for example, a caption ending in "(COM7)" yields
        /// "COM7". Devices without such a match are skipped.
        /// </summary>
        private void loadPort()
        {
            if (isProcessing)
                return;

            coms.Clear();
            var query = ConfigurationManager.AppSettings["QueryString"].ToString();

            using (var searcher = new ManagementObjectSearcher(query)) {
                foreach (ManagementObject item in searcher.Get()) {
                    var regex = "COM\\d+";
                    var devicename = item["Caption"].ToString();

                    if (!string.IsNullOrEmpty(Regex.Match(devicename, regex).Value))
                        coms.Add(Regex.Match(devicename, regex).Value);
                }
            }

            if (coms.Count.Equals(0))
                return;

            // The default string sort compares text, so "COM10" is placed before "COM2".
            coms.Sort();
        }

        /// <summary>
        /// Start and Stop are enabled opposite to each other, so only one of them can be pressed at
        /// a time.
        /// </summary>
        private void setProcessing(bool status)
        {
            isProcessing = status;

            toolStripButtonEsp32Start.Enabled = !status;
            toolStripButtonEsp32Stop.Enabled = status;
        }

        private void setupHttpClient()
        {
            httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Finds the local file for each configured entry from the last "/" segment of its
        /// DownloadPath, refuses to start if any file is missing or no port is found, and then
        /// starts one background thread for each port. The handler returns at once; the threads do
        /// the flashing.
        /// </summary>
        private void toolStripButtonEsp32Start_Click(object sender, EventArgs e)
        {
            var binPaths = config.Details.Select((d) => {
                var segments = d.DownloadPath.Split('/');

                return Path.Combine(downloadPath, segments[segments.Length - 1]);
            }).ToArray();
            if (!checkAllFilesExist(binPaths)) {
                alert(Properties.Resources.Alert);
                return;
            }

            loadPort();
            if (coms.Count.Equals(0)) {
                alert("请通过 USB 线连接设备");
                return;
            }

            // Pairs each flash address from the configuration with its local file; the pairs are
            // written to the command line in configuration order.
            var bins = config.Details.Select(d =>
            {
                var segments = d.DownloadPath.Split('/');
                var bin = Path.Combine(downloadPath, segments[segments.Length - 1]);
                return new KeyValuePair<int, string>(d.Address, bin);
            }).ToList();
            
            setProcessing(true);
            
            var workdir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esptool");
            var pythonPath = ConfigurationManager.AppSettings["PythonPath"].ToString();
            var chip = "esp32";
            var baudrate = config.Baudrate;
            var isEraseFlash = config.IsEraseFlash;
            var isBurn = config.IsBurn;
            var flashmode = config.FlashMode;
            var flashfrequency = config.FlashFrequency;
            var flashsize = config.FlashSize;

            var pendingComs = new Queue<string>(coms);
            // uint.Parse throws if the MaxRetryCount setting is not a non-negative integer. That
            // happens before any thread starts, but after setProcessing(true) has already run.
            var maxRetryCount = uint.Parse(ConfigurationManager.AppSettings["MaxRetryCount"].ToString());
            
            var keywordError = ConfigurationManager.AppSettings["KeywordError"].ToString();
            var keywordSuccess = ConfigurationManager.AppSettings["KeywordSuccess"].ToString();
            var logbasepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

            // With a limit of 1, the conns list works as a single-slot gate, so only one port is
            // flashed at a time. Each waiting thread checks it under the lock every 100 ms.
            var maxBurningLimit = 1;
            var conns = new List<string>();
            // Counts the threads still unfinished. The thread whose decrement reaches zero
            // re-enables Start and shows the completion alert.
            var running = pendingComs.Count;
            
            while (pendingComs.Count != 0) {
                var com = pendingComs.Dequeue();
                
                var t = new Thread(delegate() {
                    while (true) {
                        lock (conns) {
                            if (conns.Count < maxBurningLimit) {
                                conns.Add(com);
                                break;
                            }
                        }
                        Thread.Sleep(100);
                    }

                    this.BeginInvoke(new dlg_addLog(addLog), "本次烧录" + com);
                    
                    var debuglog = string.Empty;
                    // The result of burnEsptool is not checked here; success and failure reach the
                    // user only through the log lines it writes.
                    burnEsptool(workdir, pythonPath, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZALRORA_MINI_COMMON.bin"), chip, com, baudrate, isEraseFlash, isBurn, flashmode, flashfrequency, flashsize, bins, keywordError, keywordSuccess, logbasepath, ref debuglog, maxRetryCount);

                    // Frees the slot so a waiting thread can claim it.
                    lock (conns)
                        conns.RemoveAll((i) => { return i.Equals(com); });

                    if (Interlocked.Decrement(ref running).Equals(0)) {
                        this.BeginInvoke(new dlg_setProcessing(setProcessing), false);
                        this.BeginInvoke(new dlg_alert(alert), "烧录完成");
                    }
                });

                // Background threads do not keep the process alive after the form closes.
                threads.Enqueue(t);

                t.IsBackground = true;
                t.Start();
            }
        }

        /// <summary>
        /// Strips embedded double quotes and trailing backslashes before wrapping the value in
        /// quotes. A trailing backslash would escape the closing quote in Windows command-line
        /// parsing. For example, C:\dir\ becomes "C:\dir", and null becomes "".
        /// </summary>
        private static string quoteArgument(string value)
        {
            if (value == null)
                return "\"\"";

            return "\"" + value.Replace("\"", string.Empty).TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// Runs up to two phases in order: erase, then write. Each phase is enabled by its flag and
        /// retries until runCommand succeeds. If a phase uses up its attempts, the method returns
        /// false and skips the write phase. An empty bins list returns false before any command is
        /// run.
        /// </summary>
        private bool burnEsptool(string workdir, string python, string esptool, string chip, string com, string baud, bool isEraseFlash, bool isBurn, string flashmode, string flashfreq, string flashsize, List<KeyValuePair<int, string>> bins, string keywordError, string keywordSuccess, string logbasepath, ref string debuglog, uint maxRetryCount = 10)
        {
            if (bins.Count == 0)
                return false;

            if (isEraseFlash) {
                var mode = "擦除";
                var arguments = new List<string>();
                arguments.Add("\"" + esptool + "\"");
                arguments.Add("--chip " + chip);
                arguments.Add("--port " + com);
                arguments.Add("--baud " + quoteArgument(baud));
                arguments.Add("erase_flash");

                var debugmessage = string.Empty;
                var debuglogmessage = string.Empty;
                var loop = true;
                uint count = 1;
                // Attempts are numbered from 1. With a maxRetryCount of 3, attempts 1, 2 and 3
                // run, and count 4 returns false. A maxRetryCount of 0 returns false without
                // running the command at all.
                while (loop) {
                    if (count > maxRetryCount)
                        return false;

                    string seconds;
                    var beginTime = DateTime.Now;

                    var message = "[第" + count.ToString() + "次尝试] " + com + " - " + mode;
                    Logger.Add(message);
                    this.BeginInvoke(new dlg_addLog(addLog), message);

                    if (runCommand(workdir, python, arguments, keywordError, keywordSuccess, ref debugmessage, ref debuglogmessage)) {
                        loop = false;

                        seconds = Math.Round((DateTime.Now - beginTime).TotalSeconds).ToString();

                        message = "[第" + count.ToString() + "次尝试] " + com + " - " + mode + " - 成功 (" + seconds + " 秒)";
                        Logger.Add(message);
                        this.BeginInvoke(new dlg_addLog(addLog), message);
                    }
                    else {
                        seconds = Math.Round((DateTime.Now - beginTime).TotalSeconds).ToString();

                        message = "[第" + count.ToString() + "次尝试] " + com + " - " + mode + " - 失败 (" + seconds + " 秒)\n" + debuglogmessage;
                        Logger.Add(message);
                        this.BeginInvoke(new dlg_addLog(addLog), message);
                    }

                    // debugmessage holds the full command line plus the process output and is
                    // logged after every attempt, whether it succeeded or failed.
                    Logger.Add(debugmessage);

                    count++;
                }
            }

            if (isBurn) {
                var mode = "烧录";
                var arguments = new List<string>();
                arguments.Add("\"" + esptool + "\"");
                arguments.Add("--chip " + chip);
                arguments.Add("--port " + com);
                arguments.Add("--baud " + quoteArgument(baud));
                arguments.Add("write_flash");

                arguments.Add("--flash_mode " + quoteArgument(flashmode));
                arguments.Add("--flash_freq " + quoteArgument(flashfreq));
                arguments.Add("--flash_size " + quoteArgument(flashsize));

                // Each file is added as an address followed by a quoted path. The int is printed
                // in decimal, so an address of 65536 appears as 65536 "path".
                foreach (var item in bins)
                    arguments.Add(string.Format("{0} \"{1}\"", item.Key, item.Value));

                var debugmessage = string.Empty;
                var debuglogmessage = string.Empty;
                var loop = true;
                uint count = 1;
                while (loop) {
                    if (count > maxRetryCount)
                        return false;

                    string seconds;
                    var beginTime = DateTime.Now;

                    var message = "[第" + count.ToString() + "次尝试] " + com + " - " + mode;
                    Logger.Add(message);
                    this.BeginInvoke(new dlg_addLog(addLog), message);

                    if (runCommand(workdir, python, arguments, keywordError, keywordSuccess, ref debugmessage, ref debuglogmessage)) {
                        loop = false;

                        seconds = Math.Round((DateTime.Now - beginTime).TotalSeconds).ToString();

                        message = "[第" + count.ToString() + "次尝试] " + com + " - " + mode + " - 成功 (" + seconds + " 秒)";
                        Logger.Add(message);
                        this.BeginInvoke(new dlg_addLog(addLog), message);
                    }
                    else {
                        seconds = Math.Round((DateTime.Now - beginTime).TotalSeconds).ToString();

                        message = "[第" + count.ToString() + "次尝试] " + com + " - " + mode + " - 失败 (" + seconds + " 秒)\n" + debuglogmessage;
                        Logger.Add(message);
                        this.BeginInvoke(new dlg_addLog(addLog), message);
                    }

                    Logger.Add(debugmessage);

                    count++;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Joins the arguments with spaces into one command line, runs the program without a
        /// window, and collects stdout and stderr into one buffer. The call succeeds only if the
        /// output contains the success keyword and does not contain the error keyword. An
        /// exception, such as a failure to start the program, sets debuglog to its message and the
        /// method returns false.
        /// </summary>
        public bool runCommand(string dir, string fileName, List<string> arguments, string keyword_error, 
        string keyword_success, ref string output, ref string debuglog)
        {
            try
            {
                var commandLine = string.Join(" ", arguments);
                output = fileName + " " + commandLine + "\n";

                var processStartInfo = new ProcessStartInfo(fileName, commandLine);
                processStartInfo.WorkingDirectory = dir;
                processStartInfo.CreateNoWindow = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.RedirectStandardOutput = true;

                var sb = new StringBuilder();
                using (var process = Process.Start(processStartInfo)) {
                    DataReceivedEventHandler append = (sender, args) => {
                        // Output and error events arrive on thread-pool threads, so the lock keeps
                        // their lines from interleaving inside the builder.
                        lock (sb) sb.AppendLine(args.Data);
                    };
                    process.OutputDataReceived += append;
                    process.ErrorDataReceived += append;

                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // The parameterless WaitForExit also waits for the asynchronous readers to
                    // reach end of stream, so sb holds all of the output after it returns.
                    process.WaitForExit();
                }

                // The keywords are searched in the command line as well as the output, because
                // output already starts with the command line.
                output += sb.ToString();

                if (!output.Contains(keyword_error) && output.Contains(keyword_success))
                    return true;
            }
            catch (Exception ex) { debuglog = ex.Message; }

            return false;
        }

        /// <summary>
        /// Aborts every thread that the start handler queued and empties the queue, then logs the
        /// request and re-enables Start.
        /// </summary>
        private void toolStripButtonEsp32Stop_Click(object sender, EventArgs e)
        {
            while (threads.Count > 0)
                threads.Dequeue().Abort();

            var message = "请求停止烧录";
            Logger.Add(message);
            this.BeginInvoke(new dlg_addLog(addLog), message);

            this.BeginInvoke(new dlg_setProcessing(setProcessing), false);
        }

        /// <summary>
        /// Calls made from a non-UI thread are re-sent through the synchronous Invoke, so the
        /// caller waits until the label has changed.
        /// </summary>
        private void updateCurrentFile(string fileName)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => updateCurrentFile(fileName)));
                return;
            }

            lblCurrentFile.Text = fileName;
        }

        /// <summary>
        /// For example, 3000 of 12000 bytes gives 25%. An unknown or zero total leaves the file at
        /// 0% for the whole download.
        /// </summary>
        private void updateCurrentFileProgress(string fileName, long downloaded, long? total)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => updateCurrentFileProgress(fileName, downloaded, total)));
                return;
            }

            var percent = 0;
            if (total.HasValue && total.Value > 0)
                percent = (int)Math.Min(100, (double)downloaded / total.Value * 100);

            lblCurrentFile.Text = string.Format("{0}: {1}%", fileName, percent);
        }

        /// <summary>
        /// Uses bytes when any size was known, otherwise finished files; for example, 1 of 4 files
        /// gives 25%. The byte ratio is capped at 100 because bytes from unsized files add to
        /// downloadedBytes but not to totalBytes.
        /// </summary>
        private void updateTotalProgress()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(updateTotalProgress));
                return;
            }

            var percent = 0;
            if (totalBytes > 0)
                percent = (int)Math.Min(100, (double)downloadedBytes / totalBytes * 100);
            else if (totalFiles > 0)
                percent = (int)((double)completedFiles / totalFiles * 100);

            progressBar.Value = percent;
            lblProgress.Text = string.Format("{0}%", percent);

            var downloadCnt = totalBytes > 0 ? FormatBytes(downloadedBytes) + " / " + FormatBytes(totalBytes) : string.Format("{0} / {1}", completedFiles, totalFiles);
            lblStatus.Text = string.Format("{0}: {1}%", downloadCnt, percent);
        }

        private string getVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }
        
        /// <summary>
        /// Refreshes the configuration before checking isDownloading, then resets the counters,
        /// sizes the files, downloads them, and restores the buttons. The flashing toolbar is
        /// enabled only when every file completed without a cancellation.
        /// </summary>
        private async void btnDownload_Click(object sender, EventArgs e)
        {
            await retrieveConfigAsync(config.SyncPath);

            if (isDownloading)
                return;

            // The URL list comes from the configuration just fetched, so the files can differ from
            // those listed in the local config.json.
            var urls = config.Details.Select((d) => d.DownloadPath).ToArray();

            isDownloading = true;
            cancelRequested = false;
            btnDownload.Enabled = false;
            btnCancel.Enabled = true;
            progressBar.Value = 0;
            downloadedBytes = 0;
            completedFiles = 0;

            downloadQueue.Clear();
            
            lblStatus.Text = "正在获取下载量...";
            totalFiles = urls.Length;
            lblTotalFiles.Text = string.Format("总数: {0}", totalFiles);
            lblCompletedFiles.Text = "已完成: 0";
            lblTotalSize.Text = "计算中...";

            await getTotalDownloadSizeAsync(urls);

            await downloadAllFilesAsync();

            isDownloading = false;
            btnDownload.Enabled = true;
            btnCancel.Enabled = false;

            if (cancelRequested)
                lblStatus.Text = "下载已取消";
            else if (completedFiles == totalFiles)
            {
                lblStatus.Text = "下载完成！";
                progressBar.Value = 100;

                toolStripToolbar.Enabled = true;
            }
        }

        /// <summary>
        /// Only raises the flag. The download stops at its next chunk or its next file.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            cancelRequested = true;
            btnCancel.Enabled = false;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: the download panel on top, and the toolbar plus the log box below.
        /// The toolbar and the cancel button start disabled.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(FormMain));
            groupBox1 = new GroupBox();
            label1 = new Label();
            panel1 = new Panel();
            btnCancel = new Button();
            lblProgress = new Label();
            btnDownload = new Button();
            lblCurrentFile = new Label();
            lblTotalSize = new Label();
            label3 = new Label();
            lblCompletedFiles = new Label();
            lblTotalFiles = new Label();
            lblStatus = new Label();
            progressBar = new ProgressBar();
            groupBox2 = new GroupBox();
            richTextBoxEsp32Log = new RichTextBox();
            toolStripToolbar = new ToolStrip();
            toolStripButtonEsp32Start = new ToolStripButton();
            toolStripButtonEsp32Stop = new ToolStripButton();
            toolStripButtonEsp32Check = new ToolStripButton();
            toolStripButtonEsp32Uncheck = new ToolStripButton();
            toolStripButtonEsp32LoadPort = new ToolStripButton();
            toolStripButtonEsp32Edit = new ToolStripButton();
            imageListEsp32Status = new ImageList(components);
            imageListEsp32Toolbar = new ImageList(components);
            toolStripButtonEsp32Refresh = new ToolStripButton();
            panel2 = new Panel();
            groupBox1.SuspendLayout();
            panel1.SuspendLayout();
            groupBox2.SuspendLayout();
            toolStripToolbar.SuspendLayout();
            panel2.SuspendLayout();
            SuspendLayout();

            groupBox1.Controls.Add(label1);
            groupBox1.Controls.Add(panel1);
            groupBox1.Dock = DockStyle.Top;
            groupBox1.Location = new Point(0, 0);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(464, 138);
            groupBox1.TabIndex = 2;
            groupBox1.TabStop = false;
            groupBox1.Text = "";

            label1.AutoSize = true;
            label1.Font = new Font(SystemFonts.DefaultFont.FontFamily, 24F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(134)));
            label1.Location = new Point(52, 16);
            label1.Name = "label1";
            label1.Size = new Size(378, 33);
            label1.TabIndex = 3;
            label1.Text = "";
            label1.TextAlign = ContentAlignment.TopCenter;

            panel1.Controls.Add(btnCancel);
            panel1.Controls.Add(lblProgress);
            panel1.Controls.Add(btnDownload);
            panel1.Controls.Add(lblCurrentFile);
            panel1.Controls.Add(lblTotalSize);
            panel1.Controls.Add(label3);
            panel1.Controls.Add(lblCompletedFiles);
            panel1.Controls.Add(lblTotalFiles);
            panel1.Controls.Add(lblStatus);
            panel1.Controls.Add(progressBar);
            panel1.Dock = DockStyle.Bottom;
            panel1.Location = new Point(3, 55);
            panel1.Name = "panel1";
            panel1.Size = new Size(458, 80);
            panel1.TabIndex = 6;

            btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCancel.Enabled = false;
            btnCancel.Location = new Point(359, 10);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 21);
            btnCancel.TabIndex = 23;
            btnCancel.Text = "";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new EventHandler(btnCancel_Click);

            lblProgress.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblProgress.AutoSize = true;
            lblProgress.Location = new Point(212, 41);
            lblProgress.Name = "lblProgress";
            lblProgress.Size = new Size(17, 12);
            lblProgress.TabIndex = 22;
            lblProgress.Text = "";

            btnDownload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnDownload.Location = new Point(278, 10);
            btnDownload.Name = "btnDownload";
            btnDownload.Size = new Size(75, 21);
            btnDownload.TabIndex = 21;
            btnDownload.Text = "";
            btnDownload.UseVisualStyleBackColor = true;
            btnDownload.Click += new EventHandler(btnDownload_Click);

            lblCurrentFile.AutoSize = true;
            lblCurrentFile.Location = new Point(3, 20);
            lblCurrentFile.Name = "lblCurrentFile";
            lblCurrentFile.Size = new Size(53, 12);
            lblCurrentFile.TabIndex = 20;
            lblCurrentFile.Text = "";

            lblTotalSize.AutoSize = true;
            lblTotalSize.Location = new Point(186, 4);
            lblTotalSize.Name = "lblTotalSize";
            lblTotalSize.Size = new Size(23, 12);
            lblTotalSize.TabIndex = 19;
            lblTotalSize.Text = "0 B";

            label3.AutoSize = true;
            label3.Location = new Point(125, 4);
            label3.Name = "label3";
            label3.Size = new Size(47, 12);
            label3.TabIndex = 18;
            label3.Text = "";

            lblCompletedFiles.AutoSize = true;
            lblCompletedFiles.Location = new Point(64, 4);
            lblCompletedFiles.Name = "lblCompletedFiles";
            lblCompletedFiles.Size = new Size(53, 12);
            lblCompletedFiles.TabIndex = 17;
            lblCompletedFiles.Text = "已完成: 0";

            lblTotalFiles.AutoSize = true;
            lblTotalFiles.Location = new Point(3, 4);
            lblTotalFiles.Name = "lblTotalFiles";
            lblTotalFiles.Size = new Size(53, 12);
            lblTotalFiles.TabIndex = 16;
            lblTotalFiles.Text = "";

            lblStatus.AutoSize = true;
            lblStatus.Location = new Point(3, 61);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(53, 12);
            lblStatus.TabIndex = 15;
            lblStatus.Text = "";

            progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            progressBar.Location = new Point(3, 37);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(452, 21);
            progressBar.TabIndex = 14;

            groupBox2.Controls.Add(richTextBoxEsp32Log);
            groupBox2.Dock = DockStyle.Fill;
            groupBox2.Location = new Point(0, 39);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(464, 104);
            groupBox2.TabIndex = 3;
            groupBox2.TabStop = false;
            groupBox2.Text = "";

            richTextBoxEsp32Log.Dock = DockStyle.Fill;
            richTextBoxEsp32Log.Location = new Point(3, 17);
            richTextBoxEsp32Log.Name = "richTextBoxEsp32Log";
            richTextBoxEsp32Log.ReadOnly = true;
            richTextBoxEsp32Log.ScrollBars = RichTextBoxScrollBars.Vertical;
            richTextBoxEsp32Log.Size = new Size(458, 84);
            richTextBoxEsp32Log.TabIndex = 0;
            richTextBoxEsp32Log.Text = "";

            toolStripToolbar.Enabled = false;
            toolStripToolbar.ImageScalingSize = new Size(32, 32);
            toolStripToolbar.Items.AddRange(new ToolStripItem[] {
                toolStripButtonEsp32Start,
                toolStripButtonEsp32Stop,
                toolStripButtonEsp32Check,
                toolStripButtonEsp32Uncheck,
                toolStripButtonEsp32LoadPort,
                toolStripButtonEsp32Edit});
            toolStripToolbar.LayoutStyle = ToolStripLayoutStyle.Flow;
            toolStripToolbar.Location = new Point(0, 0);
            toolStripToolbar.Name = "toolStripToolbar";
            toolStripToolbar.Size = new Size(464, 39);
            toolStripToolbar.TabIndex = 7;

            toolStripButtonEsp32Start.Image = (Image)resources.GetObject("toolStripButtonEsp32Start.Image");
            toolStripButtonEsp32Start.ImageTransparentColor = Color.Magenta;
            toolStripButtonEsp32Start.Name = "toolStripButtonEsp32Start";
            toolStripButtonEsp32Start.Size = new Size(68, 36);
            toolStripButtonEsp32Start.Text = "";
            toolStripButtonEsp32Start.Click += new EventHandler(toolStripButtonEsp32Start_Click);

            toolStripButtonEsp32Stop.Image = (Image)resources.GetObject("toolStripButtonEsp32Stop.Image");
            toolStripButtonEsp32Stop.ImageTransparentColor = Color.Magenta;
            toolStripButtonEsp32Stop.Name = "toolStripButtonEsp32Stop";
            toolStripButtonEsp32Stop.Size = new Size(68, 36);
            toolStripButtonEsp32Stop.Text = "";
            toolStripButtonEsp32Stop.Click += new EventHandler(toolStripButtonEsp32Stop_Click);

            toolStripButtonEsp32Check.Name = "toolStripButtonEsp32Check";
            toolStripButtonEsp32Check.Size = new Size(23, 4);

            toolStripButtonEsp32Uncheck.Name = "toolStripButtonEsp32Uncheck";
            toolStripButtonEsp32Uncheck.Size = new Size(23, 4);

            toolStripButtonEsp32LoadPort.Name = "toolStripButtonEsp32LoadPort";
            toolStripButtonEsp32LoadPort.Size = new Size(23, 4);

            toolStripButtonEsp32Edit.Name = "toolStripButtonEsp32Edit";
            toolStripButtonEsp32Edit.Size = new Size(23, 4);

            imageListEsp32Status.ImageStream = (ImageListStreamer)resources.GetObject("imageListEsp32Status.ImageStream");
            imageListEsp32Status.TransparentColor = Color.Transparent;
            imageListEsp32Status.Images.SetKeyName(0, "");
            imageListEsp32Status.Images.SetKeyName(1, "");
            imageListEsp32Status.Images.SetKeyName(2, "");
            imageListEsp32Status.Images.SetKeyName(3, "");

            imageListEsp32Toolbar.ImageStream = (ImageListStreamer)resources.GetObject("imageListEsp32Toolbar.ImageStream");
            imageListEsp32Toolbar.TransparentColor = Color.Transparent;
            imageListEsp32Toolbar.Images.SetKeyName(0, "");
            imageListEsp32Toolbar.Images.SetKeyName(1, "");
            imageListEsp32Toolbar.Images.SetKeyName(2, "");

            toolStripButtonEsp32Refresh.DisplayStyle = ToolStripItemDisplayStyle.Image;
            toolStripButtonEsp32Refresh.Image = (Image)resources.GetObject("toolStripButtonEsp32Refresh.Image");
            toolStripButtonEsp32Refresh.ImageTransparentColor = Color.Magenta;
            toolStripButtonEsp32Refresh.Name = "toolStripButtonEsp32Refresh";
            toolStripButtonEsp32Refresh.Size = new Size(23, 22);
            toolStripButtonEsp32Refresh.Text = "";

            panel2.Controls.Add(groupBox2);
            panel2.Controls.Add(toolStripToolbar);
            panel2.Dock = DockStyle.Fill;
            panel2.Location = new Point(0, 138);
            panel2.Name = "panel2";
            panel2.Size = new Size(464, 143);
            panel2.TabIndex = 8;

            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(464, 281);
            Controls.Add(panel2);
            Controls.Add(groupBox1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            KeyPreview = true;
            MinimumSize = new Size(480, 320);
            Name = "FormMain";
            StartPosition = FormStartPosition.CenterScreen;
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            groupBox2.ResumeLayout(false);
            toolStripToolbar.ResumeLayout(false);
            toolStripToolbar.PerformLayout();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Delegate types used with BeginInvoke to run UI methods from worker threads.
        /// </summary>
        private delegate void dlg_addLog(string input);

        private delegate void dlg_alert(string msg);

        private delegate void dlg_changePortStatus(string com, int iconidx, string status);

        private delegate void dlg_setProcessing(bool status);
    }
}
