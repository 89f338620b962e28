/*
 * Runs hardware diagnostic executables one at a time on a BackgroundWorker and turns their XML
 * reports into DiagResult objects. A caller registers progress and completion handlers, then
 * starts a module by name with WinPEDiags. The worker launches that module's executable from a
 * temp-folder copy, reads its standard output line by line to raise progress percentages, and lets
 * it write an XML report under the work folder's logs\diags folder. Afterwards GetScanResult
 * resolves the same report path, and ParseDiagFile reads the module name, the overall error level
 * and each failing results packet, decoding the packet's encoded link text. Cancellation kills the
 * running executable by process name and deletes helper files the modules leave behind; the worker
 * and callers share state through instance fields such as DiagCompletion, ActiveTestName and the
 * last started executable path.
 */
using TorritixExcaliburShare;
using TorritixExcaliburShareWinRE;
using LogWrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using utilities;



namespace WinPEDiags
{
    /// <summary>
    /// Holds one BackgroundWorker created in the constructor, so only one diagnostic run can be
    /// active per instance. A start request while busy is ignored rather than queued. Handler
    /// registration goes through syncLock, and the unregister methods only act while the worker is
    /// idle.
    /// </summary>
    public class WinPEDiagsWrapper : Singleton<WinPEDiagsWrapper>
    {
        /// <summary>
        /// Static, so every instance shares this lock. It guards handler add and remove and the
        /// cancel sequence, but the worker thread itself never takes it.
        /// </summary>
        private static object syncLock = new object();
        /// <summary>
        /// Created once in the constructor with progress reporting and cancellation enabled. Both
        /// flags are needed, since ReportProgress and CancelAsync throw InvalidOperationException
        /// when their flag is off.
        /// </summary>
        private BackgroundWorker diagWorker;
        /// <summary>
        /// Full path of the last executable handed to a Process. It is set before each start and
        /// not cleared afterwards, so KillTheRunningProcess derives its process name from the most
        /// recently started module.
        /// </summary>
        private string _runningProcessName = null;
        /// <summary>
        /// Set to false when a run starts and after a cancelled run, and to true after any module's
        /// output stream ends and its process exits. Callers read it to tell a finished run from a
        /// failed or cancelled one.
        /// </summary>
        public bool DiagCompletion;
        /// <summary>
        /// Suffix of the embedded resource name; GetErrorMnemonic puts the assembly's simple name
        /// and a dot in front of it.
        /// </summary>
        private const string diagErrorCodeXml = "errormap.xml";
        /// <summary>
        /// Name of the module whose process is running, or empty between runs. The worker thread
        /// writes it and other threads read it without locking.
        /// </summary>
        public string ActiveTestName = "";
        /// <summary>
        /// Relative folder holding the shipped diagnostic files. Combined with the base folder it
        /// is the copy source, and combined with the mounted drive root it is where helper files
        /// are deleted.
        /// </summary>
        private const string diagRelPath = @"apps\bin\diags\x64";
        /// <summary>
        /// The trailing backslash lets Path.Combine append the module name directly: work folder W
        /// plus Battery gives W\logs\diags\Battery, and .xml is added after that.
        /// </summary>
        private const string diagOutRelPath = @"logs\diags\";

        /// <summary>
        /// Appended after Path.Combine in resolveDiagFilePath, so both extensions must include
        /// their leading dot.
        /// </summary>
        const string diagExe = ".exe";
        const string diagXml = ".xml";
        /// <summary>
        /// Root of the system folder's path, such as C:\, or empty when GetPathRoot returns null.
        /// </summary>
        private static string baseDriveLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? string.Empty;
        /// <summary>
        /// Static initializers run in textual order, so baseFolder must stay above diagSrcFilePath,
        /// which reads it when it is built.
        /// </summary>
        private static string baseFolder = SOSCore.SOSUtils.GetBaseFolder();
        private static string diagSrcFilePath = System.IO.Path.Combine(baseFolder, diagRelPath);
        private static string tempPath = Path.GetTempPath();
        /// <summary>
        /// Path.GetTempPath returns a rooted path, so Path.Combine discards the drive root placed
        /// before it and the folder ends up directly under the temp directory. Executables are
        /// launched from here, not from diagSrcFilePath, after copyDiagSrcToRamDisk has copied them
        /// in.
        /// </summary>
        private static string diagExeFilePath = System.IO.Path.Combine(baseDriveLetter, tempPath, "diagExeFolder");// Diags.exe is downloaded as part of butler component, files like mvcli.ini etc needs to be copied to RamDisk for diags.
        /// <summary>
        /// Carried as the UserState of each ProgressChanged event: Inprogress for intermediate
        /// percentages, Completed when the end-of-report marker is read, and Error together with
        /// 100 when a module throws.
        /// </summary>
        public enum DiagProgressStatus
        {
            Inprogress,
            Completed,
            Error
        }
        /// <summary>
        /// Wires DoWork to WinPEDiagsWrapperWorkerTask; progress and completion handlers are
        /// attached later through the Register methods.
        /// </summary>
        public WinPEDiagsWrapper()
        {
            diagWorker = new BackgroundWorker();
            diagWorker.DoWork +=
                new DoWorkEventHandler(WinPEDiagsWrapperWorkerTask);
            diagWorker.WorkerReportsProgress = true;
            diagWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Builds a path as root + basePath + diagTestName + fileExt, using the work folder as root
        /// for result files and the base folder otherwise. It returns null for a blank name, a null
        /// root or any exception, and callers pass that null on to Process or XDocument. When
        /// basePath is already rooted, as diagExeFilePath is, Path.Combine ignores the chosen root,
        /// so executable paths resolve into the temp folder whichever root is picked, as long as
        /// that root is not null.
        /// </summary>
        private static string resolveDiagFilePath(string basePath, string diagTestName, string fileExt, bool IsResultPath = true)
        {
            Logger.Info("Enter diag file path creation");
            string diagFilePath = null;

            try
            {
                // A blank or whitespace name skips resolution and returns null without logging an
                // error.
                if (!string.IsNullOrWhiteSpace(diagTestName))
                {
                    string mountedDriveRoot = SOSCore.SOSUtils.GetWorkFolder();
                    // Only executable lookups pass false. Report paths keep the work folder, so
                    // the worker and GetScanResult resolve the same XML file.
                    if (!IsResultPath)
                    {
                        mountedDriveRoot = SOSCore.SOSUtils.GetBaseFolder();
                    }
                    
                    // A null root is logged and yields null here, before Path.Combine can throw on
                    // it.
                    if (mountedDriveRoot == null)
                    {
                        Logger.Error("Mounted Drive Root does not exist");
                        diagFilePath = null;
                    }
                    else
                    {
                        // The extension is concatenated after Combine, not passed to it, so no
                        // separator is inserted before it: W, logs\diags\ and Memory with .xml
                        // give W\logs\diags\Memory.xml.
                        diagFilePath = Path.Combine(mountedDriveRoot, basePath, diagTestName) + fileExt;
                        Logger.Info("Diag Test Path :" + diagFilePath);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to resolve diag test path! Exception:" + e);
                diagFilePath = null;
            }
            return diagFilePath;
        }
        /// <summary>
        /// Register the event handler for the diags progress change
        /// </summary>
        /// <param name="handler"></param>
        public void RegisterProgressChangedCB(ProgressChangedEventHandler handler)
        {
            // Null handlers are ignored. Adding a handler is allowed while a run is in progress,
            // unlike removal.
            if (handler != null)
            {
                lock (syncLock)
                {
                    diagWorker.ProgressChanged += handler;
                }
            }
        }
        /// <summary>
        /// Unregister the event handler for the diags progress change
        /// </summary>
        /// <param name="handler"></param>
        public void UnregisterProgressChangedCB(ProgressChangedEventHandler handler)
        {
            // Removal is skipped while the worker is busy. A handler unregistered mid-run
            // therefore stays attached and keeps receiving events, and the call gives no sign that
            // it did nothing.
            if(diagWorker.IsBusy == false)
            {
                if (handler != null)
                {
                    lock (syncLock)
                    {
                        diagWorker.ProgressChanged -= handler;
                    }
                }
            }
        }
        /// <summary>
        /// Register the event handler for the diags complete event.
        /// </summary>
        /// <param name="handler"></param>
        public void RegisterWorkerCompletedCB(RunWorkerCompletedEventHandler handler)
        {
            // Each registration copies the source diagnostic files into diagExeFilePath before
            // attaching the handler. This is the only place in the class that fills that folder,
            // so registering a completion handler before calling WinPEDiags is what puts the
            // executables in place. Copy failures are only logged, and the handler is still
            // attached.
            if (handler != null)
            {
                lock (syncLock)
                { 
                    //Whenver the diags completes (with success or failure) we 
                    //need to makesure diags source are copied to RamDisk for next run.
                    copyDiagSrcToRamDisk();
                    diagWorker.RunWorkerCompleted += handler;
                }
            }
        }
        /// <summary>
        /// Unregister the event handler for the diags Complete event
        /// </summary>
        /// <param name="handler"></param>
        public void UnregisterWorkerCompletedCB(RunWorkerCompletedEventHandler handler)
        {
            // Follows the same idle-only rule as UnregisterProgressChangedCB: a call during a run
            // leaves the handler attached.
            if(diagWorker.IsBusy == false)
            {
                if (handler != null)
                {
                    lock (syncLock)
                    {
                        diagWorker.RunWorkerCompleted -= handler;
                    }
                }
            }
        }
        /// <summary>
        /// Returns if the diags worker task is currently running or not.
        /// </summary>
        public bool IsBusy
        {
            // True from RunWorkerAsync until the worker task has returned; a cancel request alone
            // does not clear it.
            get
            {
                return diagWorker.IsBusy;
            }
        }

        /// <summary>
        /// Triggerring winPE Diags task for for the given the Test Name
        /// </summary>
        /// <param name="DiagTestName"></param>
        public void WinPEDiags(string DiagTestName)
        {
            // A call while a run is active is dropped silently. This guard also keeps
            // RunWorkerAsync from throwing InvalidOperationException on a busy worker.
            if (diagWorker.IsBusy == false)
            {
                // Cleared before the run, so a true value left from an earlier success is not read
                // as the result of this one.
                DiagCompletion = false;
                // The test name becomes DoWorkEventArgs.Argument. BackgroundWorker raises
                // ProgressChanged and RunWorkerCompleted through the synchronization context it
                // captures here, so the calling thread decides where handlers run.
                diagWorker.RunWorkerAsync(DiagTestName);
            }
        }

        /// <summary>
        /// Cancel an active diags thread and kill the diag process.
        /// </summary>
        public void winPEDiagsCancel()
        {
            // The outer IsBusy test avoids taking the lock when idle. It is repeated inside the
            // lock because the worker can finish between the two checks.
            if (diagWorker.IsBusy == true)
            {
                lock(syncLock)
                {
                    if (diagWorker != null && diagWorker.IsBusy == true)
                    {
                        // CancelAsync only sets CancellationPending. The worker checks that flag
                        // just before launching each process and once at the end, so it does not
                        // by itself stop a module that is already reading output.
                        diagWorker.CancelAsync();
                        // Killing the process closes its standard output. The worker's EndOfStream
                        // loop then ends and WaitForExit returns, and the worker reaches its final
                        // cancellation check.
                        KillTheRunningProcess();        // To make sure we are not using CPU after cancelling.
                        diagWorker.Dispose();
                        // Cleared here and again at the end of the worker, because the killed
                        // module's code path still sets it to true once its loop exits; the
                        // worker's final CancellationPending check clears it after that.
                        DiagCompletion = false;
                        DeleteExtraDiagsFile();        //Cable Diags creates mvcli.ini which needs to be removed not to cause cancel issue in WinPERunner.exe.
                    }
                }
            }
        }

        /// <summary>
        /// DoWork handler, running on a thread-pool thread. It makes sure the output folder exists,
        /// then runs the named module, or for RunAll each of six modules in turn, then deletes
        /// helper files and copies CancellationPending into e.Cancel. Every module follows the same
        /// order: resolve the executable and report paths, check the signature when IsReleaseBuild
        /// is true, stop if cancellation is pending, start, map output lines to progress, and wait
        /// for exit. Exceptions are caught inside, so RunWorkerCompletedEventArgs.Error is not set
        /// by them.
        /// </summary>
        public void WinPEDiagsWrapperWorkerTask(object sender,
            DoWorkEventArgs e)
        {
            // The cast runs before the try, so a non-string argument throws here and that
            // exception reaches RunWorkerCompletedEventArgs.Error.
            string diagTestName = (String)e.Argument;
            try
            {
                if (string.IsNullOrWhiteSpace(diagTestName) == false)
                {
                    // If GetWorkFolder returns null, Path.Combine throws and the outer catch logs
                    // it. No module runs and no progress event is raised.
                    string diagsDestinationPath = Path.Combine(SOSCore.SOSUtils.GetWorkFolder(), diagOutRelPath);
                    if (!Directory.Exists(diagsDestinationPath))
                    {
                        Directory.CreateDirectory(diagsDestinationPath);
                    }
                    // Names are matched exactly and case-sensitively. Any other name matches no
                    // case, so nothing runs, no progress event is raised, and control goes
                    // straight to the helper-file cleanup.
                    switch (diagTestName)
                    {
                        // Battery maps fixed keywords in its output to fixed percentages and
                        // passes -ix in addition to the report arguments used by the other
                        // modules.
                        case "Battery":
                            try
                            {
                                Logger.Info("Enter Battery Test Module");
                                using Process diagProcess = new Process();
                                // Redirection lets the loop below read the child's output, and it
                                // requires UseShellExecute to be false.
                                diagProcess.StartInfo.RedirectStandardOutput = true;
                                diagProcess.StartInfo.UseShellExecute = false;
                                diagProcess.StartInfo.CreateNoWindow = true;
                                // A null path from resolveDiagFilePath is not checked here. It
                                // surfaces as an exception no later than Start, and the catch
                                // reports Error.
                                diagProcess.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, diagTestName, diagExe, false);
                                // When IsReleaseBuild is true, the executable must pass the
                                // signature check before anything starts. A failure throws, so the
                                // catch reports 100 with Error and this module is skipped.
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcess.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcess.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                // Recorded before the cancellation check and Start;
                                // KillTheRunningProcess reads it from the cancelling thread.
                                _runningProcessName = diagProcess.StartInfo.FileName;
                                diagProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                // The -o: path comes from the work folder and is the same path
                                // GetScanResult later parses. A null path concatenates as nothing
                                // and leaves a bare -o: argument.
                                diagProcess.StartInfo.Arguments = "-ix -xml -o:" + resolveDiagFilePath(diagOutRelPath, diagTestName, diagXml, true);
                                diagProcess.StartInfo.Verb = "runas";
                                diagProcess.EnableRaisingEvents = true;
                                // Checked only here, before Start. A break inside the try leaves
                                // the switch, so Start is skipped but DeleteExtraDiagsFile and the
                                // final e.Cancel assignment still run.
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("Battery Test Module cancelled");
                                    break;
                                }
                                diagProcess.Start();
                                ActiveTestName = diagTestName;
                                // Output is read to end of stream before WaitForExit; waiting
                                // first could block once the child fills the redirected pipe
                                // buffer and stops writing.
                                while (!diagProcess.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcess.StandardOutput.ReadLine();
                                    // FirstOrDefault returns the first keyword, in array order,
                                    // that the line contains, so array order breaks ties: a line
                                    // holding both Temperature and Current reports 30. A line with
                                    // none yields null, which matches no case, and no event is
                                    // raised.
                                    switch (new string[]
                                    {
                                       "Commodity",
                                       "Temperature",
                                       "Current",
                                       "FullCapacity",
                                       "DesignCapacity",
                                       "DeviceChemistry",
                                       "/TorritixDiag"
                                    }.FirstOrDefault(s => line.Contains(s)))
                                    {
                                        case "Commodity":
                                            diagWorker.ReportProgress(15, DiagProgressStatus.Inprogress);
                                            break;
                                        case "Temperature":
                                            diagWorker.ReportProgress(30, DiagProgressStatus.Inprogress);
                                            break;
                                        case "Current":
                                            diagWorker.ReportProgress(45, DiagProgressStatus.Inprogress);
                                            break;
                                        case "FullCapacity":
                                            diagWorker.ReportProgress(60, DiagProgressStatus.Inprogress);
                                            break;
                                        case "DesignCapacity":
                                            diagWorker.ReportProgress(75, DiagProgressStatus.Inprogress);
                                            break;
                                        case "DeviceChemistry":
                                            diagWorker.ReportProgress(90, DiagProgressStatus.Inprogress);
                                            break;
                                        case "/TorritixDiag":
                                            diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                            break;
                                    }
                                }
                                // Returns once the child exits; its output has already been
                                // drained by the loop above.
                                diagProcess.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Battery Test Module Completed");
                                // Set on success only. It is cleared at the start of each run,
                                // and again at the end of a cancelled run.
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                // The catch covers every step from path resolution to WaitForExit,
                                // so a signature failure, a failed launch or a read error all end
                                // as one 100 with Error event. ActiveTestName is not reset here,
                                // so after a failure past Start it still holds the module name.
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Battery Test failed with exception: " + ex.Message);
                            }
                            break;

                        // Cables uses its own keyword table: progress jumps to 15, 30 and 70, then
                        // to 100 on the end marker. It does not pass -ix and does not enable
                        // process events.
                        case "Cables":
                            try
                            {
                                Logger.Info("Enter Cables Test Module");
                                using Process diagProcess = new Process();
                                diagProcess.StartInfo.RedirectStandardOutput = true;
                                diagProcess.StartInfo.CreateNoWindow = true;
                                diagProcess.StartInfo.UseShellExecute = false;
                                diagProcess.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, diagTestName, diagExe, false);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcess.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcess.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcess.StartInfo.FileName;
                                diagProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcess.StartInfo.Arguments = "-xml -o:" + resolveDiagFilePath(diagOutRelPath, diagTestName, diagXml, true);
                                diagProcess.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("Cables Test Module cancelled");
                                    break;
                                }
                                diagProcess.Start();
                                ActiveTestName = diagTestName;
                                while (!diagProcess.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcess.StandardOutput.ReadLine();
                                    // Follows the same first-match rule as Battery: Msg is tested
                                    // before PlatformSSID, so a line containing both reports 30.
                                    switch (new string[]
                                    {
                                       "CommandLine",
                                       "Msg",
                                       "PlatformSSID",
                                       "/TorritixDiag"
                                    }.FirstOrDefault(s => line.Contains(s)))
                                    {
                                        case "CommandLine":
                                            diagWorker.ReportProgress(15, DiagProgressStatus.Inprogress);
                                            break;
                                        case "Msg":
                                            diagWorker.ReportProgress(30, DiagProgressStatus.Inprogress);
                                            break;
                                        case "PlatformSSID":
                                            diagWorker.ReportProgress(70, DiagProgressStatus.Inprogress);
                                            break;
                                        case "/TorritixDiag":
                                            diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                            break;
                                    }
                                }
                                diagProcess.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Cables Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Cable Test failed with exception: " + ex.Message);
                            }
                            break;

                        // Disk and Memory forward whatever percentages the executable prints
                        // instead of fixed steps; Disk passes -f:3 and Memory passes -f:26.
                        case "Disk":
                            try
                            {
                                Logger.Info("Enter Disk Test Module");
                                using Process diagProcess = new Process();
                                diagProcess.StartInfo.RedirectStandardOutput = true;
                                diagProcess.StartInfo.CreateNoWindow = true;
                                diagProcess.StartInfo.UseShellExecute = false;
                                diagProcess.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, diagTestName, diagExe, false);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcess.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcess.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcess.StartInfo.FileName;
                                diagProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcess.StartInfo.Arguments = "-xml -f:3 -o:" + resolveDiagFilePath(diagOutRelPath, diagTestName, diagXml, true);
                                diagProcess.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("Disk Test Module cancelled");
                                    break;
                                }
                                diagProcess.Start();
                                ActiveTestName = diagTestName;
                                while (!diagProcess.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcess.StandardOutput.ReadLine();
                                    // A new Regex is built for every line. The pattern takes the
                                    // digits right after each <percent> tag, so
                                    // <percent>42</percent> reports 42, and several tags on one
                                    // line raise one event each.
                                    Regex pRegExpression = new Regex(@"<percent>(?<Identifier>[0-9]*)");
                                    foreach (Match m in pRegExpression.Matches(line))
                                    {
                                        // The digit group can be empty, since the pattern uses *.
                                        // Convert.ToInt32 then throws FormatException, or
                                        // OverflowException for a number too long for an int, and
                                        // the module ends in the catch with Error. Parsed values
                                        // are passed on without clamping.
                                        diagWorker.ReportProgress(Convert.ToInt32(m.Groups["Identifier"].Value), DiagProgressStatus.Inprogress);
                                    }
                                    // "/TorritixDiag" marks the end of the report output and
                                    // always reports 100 with Completed. This comes before the
                                    // process exit is awaited.
                                    if (line.Contains("/TorritixDiag"))
                                    {
                                        diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                    }
                                }
                                diagProcess.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Disk Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Disk Test failed with exception: " + ex.Message);
                            }
                            break;

                        // Fan measures progress by counting lines that contain Detected fan RPM,
                        // not by percentages from the tool.
                        case "Fan":
                            try
                            {
                                Logger.Info("Enter Fan Test Module");
                                using Process diagProcess = new Process();
                                diagProcess.StartInfo.RedirectStandardOutput = true;
                                diagProcess.StartInfo.CreateNoWindow = true;
                                diagProcess.StartInfo.UseShellExecute = false;
                                diagProcess.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, diagTestName, diagExe, false);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcess.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcess.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcess.StartInfo.FileName;
                                diagProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcess.StartInfo.Arguments = "-xml -o:" + resolveDiagFilePath(diagOutRelPath, diagTestName, diagXml, true);
                                diagProcess.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("Fan Test Module cancelled");
                                    break;
                                }
                                diagProcess.Start();
                                ActiveTestName = diagTestName;
                                // Starts at 10 and rises by 15 per detected reading, giving 25,
                                // 40, 55, 70, 85 and 100. A seventh reading would give 115, which
                                // the clamp below holds at 100.
                                int diagProgressValue = 10;
                                while (!diagProcess.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcess.StandardOutput.ReadLine();                                  

                                    if (line.Contains("Detected fan RPM"))
                                    {
                                        diagProgressValue = diagProgressValue + 15;
                                        if(diagProgressValue > 100)
                                        {
                                            //just safeguard that value reaches 100 and not more than that.
                                            diagProgressValue = 100;
                                        }
                                        diagWorker.ReportProgress(diagProgressValue, DiagProgressStatus.Inprogress);
                                    }
                                    // Both checks run on every line, so a line holding both the
                                    // reading text and the end marker reports the incremented
                                    // value first and then 100 with Completed.
                                    if (line.Contains("/TorritixDiag"))
                                    {
                                        diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                    }
                                }
                                diagProcess.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Fan Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Fan Test failed with exception: " + ex.Message);
                            }
                            break;

                        // Uses the same percent-tag parsing as Disk, with its own -f:26 argument
                        // and its own report file.
                        case "Memory":
                            try
                            {
                                Logger.Info("Enter Memory Test Module");
                                using Process diagProcess = new Process();
                                diagProcess.StartInfo.RedirectStandardOutput = true;
                                diagProcess.StartInfo.CreateNoWindow = true;
                                diagProcess.StartInfo.UseShellExecute = false;
                                diagProcess.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, diagTestName, diagExe, false);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcess.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcess.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcess.StartInfo.FileName;
                                diagProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcess.StartInfo.Arguments = " -xml -f:26 -o:" + resolveDiagFilePath(diagOutRelPath, diagTestName, diagXml, true);
                                diagProcess.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("Memory Test Module cancelled");
                                    break;
                                }
                                diagProcess.Start();
                                ActiveTestName = diagTestName;
                                while (!diagProcess.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcess.StandardOutput.ReadLine();
                                    Regex pRegExpression = new Regex(@"<percent>(?<Identifier>[0-9]*)");
                                    foreach (Match m in pRegExpression.Matches(line))
                                    {
                                        diagWorker.ReportProgress(Convert.ToInt32(m.Groups["Identifier"].Value), DiagProgressStatus.Inprogress);
                                    }
                                    if (line.Contains("/TorritixDiag"))
                                    {
                                        diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                    }
                                }
                                diagProcess.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Memory Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Memory Test failed with exception: " + ex.Message);
                            }
                            break;

                        // DDUsbDiag is the case label and also the executable and report file
                        // name; only the log text calls it USB.
                        case "DDUsbDiag":
                            try
                            {
                                Logger.Info("Enter USB Test Module");
                                using Process diagProcess = new Process();
                                diagProcess.StartInfo.RedirectStandardOutput = true;
                                diagProcess.StartInfo.CreateNoWindow = true;
                                diagProcess.StartInfo.UseShellExecute = false;
                                diagProcess.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, diagTestName, diagExe, false);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcess.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcess.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcess.StartInfo.FileName;
                                diagProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcess.StartInfo.Arguments = "-xml -o:" + resolveDiagFilePath(diagOutRelPath, diagTestName, diagXml, true);
                                diagProcess.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("USB Test Module cancelled");
                                    break;
                                }
                                diagProcess.Start();
                                ActiveTestName = diagTestName;
                                // Starts at 1 and adds 4 for each line containing the closing
                                // results-packet tag: 5, 9 and so on up to 97 after 24 packets.
                                // The 25th packet would give 101, which is clamped to 100.
                                int diagProgressValue = 1;
                                while (!diagProcess.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcess.StandardOutput.ReadLine();

                                    if (line.Contains("/ResultsPacket"))
                                    {
                                        diagProgressValue = diagProgressValue + 4;
                                        if (diagProgressValue > 100)
                                        {
                                            //just safeguard that value reaches 100 and not more than that.
                                            diagProgressValue = 100;
                                        }
                                        diagWorker.ReportProgress(diagProgressValue, DiagProgressStatus.Inprogress);
                                    }
                                    if (line.Contains("/TorritixDiag"))
                                    {
                                        diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                    }
                                }
                                diagProcess.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("USB Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("USB Test failed with exception: " + ex.Message);
                            }
                            break;
                        // Runs Battery, Cables, Disk, Fan, Memory and DDUsbDiag in that order on
                        // the same worker, each in its own try, so a failure in one reports 100
                        // with Error and the next module still runs. Each module reports on its
                        // own scale, so subscribers see the percentage fall back as the next
                        // module begins.
                        case "RunAll":
                            try
                            {
                                Logger.Info("Enter Battery Test Module");
                                string asyncBatteryDiagTestName = "Battery";
                                using Process diagProcessBattery = new Process();
                                diagProcessBattery.StartInfo.RedirectStandardOutput = true;
                                diagProcessBattery.StartInfo.UseShellExecute = false;
                                diagProcessBattery.StartInfo.CreateNoWindow = true;
                                diagProcessBattery.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, asyncBatteryDiagTestName, diagExe, false);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcessBattery.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcessBattery.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcessBattery.StartInfo.FileName;
                                diagProcessBattery.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcessBattery.StartInfo.Arguments = "-ix -xml -o:" + resolveDiagFilePath(diagOutRelPath, asyncBatteryDiagTestName, diagXml, true);
                                diagProcessBattery.StartInfo.Verb = "runas";
                                diagProcessBattery.EnableRaisingEvents = true;
                                // This break leaves the whole switch, not just this try, so a
                                // pending cancellation before any module skips that module and
                                // every one after it.
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("All Battery Test Module cancelled");
                                    break;
                                }
                                diagProcessBattery.Start();
                                ActiveTestName = asyncBatteryDiagTestName;
                                while (!diagProcessBattery.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcessBattery.StandardOutput.ReadLine();
                                    switch (new string[]
                                    {
                                   "Commodity",
                                   "Temperature",
                                   "Current",
                                   "FullCapacity",
                                   "DesignCapacity",
                                   "DeviceChemistry",
                                   "/TorritixDiag"
                                    }.FirstOrDefault(s => line.Contains(s)))
                                    {
                                        case "Commodity":
                                            diagWorker.ReportProgress(15, DiagProgressStatus.Inprogress);
                                            break;
                                        case "Temperature":
                                            diagWorker.ReportProgress(30, DiagProgressStatus.Inprogress);
                                            break;
                                        case "Current":
                                            diagWorker.ReportProgress(45, DiagProgressStatus.Inprogress);
                                            break;
                                        case "FullCapacity":
                                            diagWorker.ReportProgress(60, DiagProgressStatus.Inprogress);
                                            break;
                                        case "DesignCapacity":
                                            diagWorker.ReportProgress(75, DiagProgressStatus.Inprogress);
                                            break;
                                        case "DeviceChemistry":
                                            diagWorker.ReportProgress(90, DiagProgressStatus.Inprogress);
                                            break;
                                        case "/TorritixDiag":
                                            diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                            break;
                                    }
                                }
                                diagProcessBattery.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Battery Test Module Completed");
                                // Set after each completed module, so at the end of RunAll it is
                                // true when at least one module finished and the run was not
                                // cancelled.
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Battery Test failed with exception: " + ex.Message);
                            }

                            try
                            {
                                Logger.Info("Enter Cables Test Module");
                                string asyncCablesDiagTestName = "Cables";
                                using Process diagProcessCables = new Process();
                                diagProcessCables.StartInfo.RedirectStandardOutput = true;
                                diagProcessCables.StartInfo.CreateNoWindow = true;
                                diagProcessCables.StartInfo.UseShellExecute = false;
                                // IsResultPath is left at its default of true here, so the root is
                                // the work folder, not the base folder. Because diagExeFilePath is
                                // rooted, the resulting path is the same unless the work folder is
                                // null.
                                diagProcessCables.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, asyncCablesDiagTestName, diagExe);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcessCables.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcessCables.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcessCables.StartInfo.FileName;
                                diagProcessCables.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcessCables.StartInfo.Arguments = "-xml -o:" + resolveDiagFilePath(diagOutRelPath, asyncCablesDiagTestName, diagXml, true);
                                diagProcessCables.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("All Cable Test Module cancelled");
                                    break;
                                }
                                diagProcessCables.Start();
                                ActiveTestName = asyncCablesDiagTestName;
                                while (!diagProcessCables.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcessCables.StandardOutput.ReadLine();
                                    switch (new string[]
                                    {
                                   "CommandLine",
                                   "Msg",
                                   "PlatformSSID",
                                   "/TorritixDiag"
                                    }.FirstOrDefault(s => line.Contains(s)))
                                    {
                                        case "CommandLine":
                                            diagWorker.ReportProgress(15, DiagProgressStatus.Inprogress);
                                            break;
                                        case "Msg":
                                            diagWorker.ReportProgress(30, DiagProgressStatus.Inprogress);
                                            break;
                                        case "PlatformSSID":
                                            diagWorker.ReportProgress(70, DiagProgressStatus.Inprogress);
                                            break;
                                        case "/TorritixDiag":
                                            diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                            break;
                                    }
                                }
                                diagProcessCables.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Cables Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Cable Test failed with exception: " + ex.Message);
                            }
                            try
                            {
                                Logger.Info("Enter Disk Test Module");
                                string asyncDiskDiagTestName = "Disk";
                                using Process diagProcessDisk = new Process();
                                diagProcessDisk.StartInfo.RedirectStandardOutput = true;
                                diagProcessDisk.StartInfo.CreateNoWindow = true;
                                diagProcessDisk.StartInfo.UseShellExecute = false;
                                diagProcessDisk.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, asyncDiskDiagTestName, diagExe);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcessDisk.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcessDisk.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcessDisk.StartInfo.FileName;
                                diagProcessDisk.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcessDisk.StartInfo.Arguments = "-xml -f:3 -o:" + resolveDiagFilePath(diagOutRelPath, asyncDiskDiagTestName, diagXml, true);
                                diagProcessDisk.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("All Disk Test Module cancelled");
                                    break;
                                }
                                diagProcessDisk.Start();
                                ActiveTestName = asyncDiskDiagTestName;
                                while (!diagProcessDisk.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcessDisk.StandardOutput.ReadLine();
                                    Regex pRegExpression = new Regex(@"<percent>(?<Identifier>[0-9]*)");
                                    foreach (Match m in pRegExpression.Matches(line))
                                    {
                                        diagWorker.ReportProgress(Convert.ToInt32(m.Groups["Identifier"].Value), DiagProgressStatus.Inprogress);
                                    }
                                    if (line.Contains("/TorritixDiag"))
                                    {
                                        diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                    }
                                }
                                diagProcessDisk.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Disk Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Disk Test failed with exception: " + ex.Message);
                            }

                            try
                            {
                                Logger.Info("Enter Fan Test Module");
                                string asyncFanDiagTestName = "Fan";
                                using Process diagProcessFan = new Process();
                                diagProcessFan.StartInfo.RedirectStandardOutput = true;
                                diagProcessFan.StartInfo.CreateNoWindow = true;
                                diagProcessFan.StartInfo.UseShellExecute = false;
                                diagProcessFan.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, asyncFanDiagTestName, diagExe);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcessFan.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcessFan.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcessFan.StartInfo.FileName;
                                diagProcessFan.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcessFan.StartInfo.Arguments = "-xml -o:" + resolveDiagFilePath(diagOutRelPath, asyncFanDiagTestName, diagXml, true);
                                diagProcessFan.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("All Fan Test Module cancelled");
                                    break;
                                }
                                diagProcessFan.Start();
                                ActiveTestName = asyncFanDiagTestName;
                                // The counter is a fresh local, so Fan starts again from 10 inside
                                // RunAll, whatever earlier modules reported.
                                int diagProgressValue = 10;
                                while (!diagProcessFan.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcessFan.StandardOutput.ReadLine();

                                    if (line.Contains("Detected fan RPM"))
                                    {
                                        diagProgressValue = diagProgressValue + 15;
                                        if (diagProgressValue > 100)
                                        {
                                            //just safeguard that value reaches 100 and not more than that.
                                            diagProgressValue = 100;
                                        }
                                        diagWorker.ReportProgress(diagProgressValue, DiagProgressStatus.Inprogress);
                                    }
                                    if (line.Contains("/TorritixDiag"))
                                    {
                                        diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                    }
                                }
                                diagProcessFan.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Fan Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Fan Test failed with exception: " + ex.Message);
                            }

                            try
                            {
                                Logger.Info("Enter Memory Test Module");
                                string asyncMemoryDiagTestName = "Memory";
                                using Process diagProcessMemory = new Process();
                                diagProcessMemory.StartInfo.RedirectStandardOutput = true;
                                diagProcessMemory.StartInfo.CreateNoWindow = true;
                                diagProcessMemory.StartInfo.UseShellExecute = false;
                                diagProcessMemory.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, asyncMemoryDiagTestName, diagExe);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcessMemory.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcessMemory.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcessMemory.StartInfo.FileName;
                                diagProcessMemory.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcessMemory.StartInfo.Arguments = " -xml -f:26 -o:" + resolveDiagFilePath(diagOutRelPath, asyncMemoryDiagTestName, diagXml, true);
                                diagProcessMemory.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("All Memory Test Module cancelled");
                                    break;
                                }
                                diagProcessMemory.Start();
                                ActiveTestName = asyncMemoryDiagTestName;
                                while (!diagProcessMemory.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcessMemory.StandardOutput.ReadLine();
                                    Regex pRegExpression = new Regex(@"<percent>(?<Identifier>[0-9]*)");
                                    foreach (Match m in pRegExpression.Matches(line))
                                    {
                                        diagWorker.ReportProgress(Convert.ToInt32(m.Groups["Identifier"].Value), DiagProgressStatus.Inprogress);
                                    }
                                    if (line.Contains("/TorritixDiag"))
                                    {
                                        diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                    }
                                }
                                diagProcessMemory.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("Memory Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("Memory Test failed with exception: " + ex.Message);
                            }

                            try
                            {
                                Logger.Info("Enter USB Test Module");
                                string asyncUsbDiagTestName = "DDUsbDiag";
                                using Process diagProcessUsb = new Process();
                                diagProcessUsb.StartInfo.RedirectStandardOutput = true;
                                diagProcessUsb.StartInfo.CreateNoWindow = true;
                                diagProcessUsb.StartInfo.UseShellExecute = false;
                                diagProcessUsb.StartInfo.FileName = resolveDiagFilePath(diagExeFilePath, asyncUsbDiagTestName, diagExe);
                                if (utilities.Utils.IsReleaseBuild() == true && !utilities.Utils.IsSignedByTorritix(diagProcessUsb.StartInfo.FileName))
                                {
                                    throw new Exception(diagProcessUsb.StartInfo.FileName + " isn't signed with torritix signature");
                                }
                                _runningProcessName = diagProcessUsb.StartInfo.FileName;
                                diagProcessUsb.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                diagProcessUsb.StartInfo.Arguments = "-xml -o:" + resolveDiagFilePath(diagOutRelPath, asyncUsbDiagTestName, diagXml, true);
                                diagProcessUsb.StartInfo.Verb = "runas";
                                if (diagWorker.CancellationPending == true)
                                {
                                    Logger.Info("All USB Test Module cancelled");
                                    break;
                                }
                                diagProcessUsb.Start();
                                ActiveTestName = asyncUsbDiagTestName;
                                int diagProgressValue = 1;
                                while (!diagProcessUsb.StandardOutput.EndOfStream)
                                {
                                    string line = diagProcessUsb.StandardOutput.ReadLine();

                                    if (line.Contains("/ResultsPacket"))
                                    {
                                        diagProgressValue = diagProgressValue + 4;
                                        if (diagProgressValue > 100)
                                        {
                                            //just safeguard that value reaches 100 and not more than that.
                                            diagProgressValue = 100;
                                        }
                                        diagWorker.ReportProgress(diagProgressValue, DiagProgressStatus.Inprogress);
                                    }
                                    if (line.Contains("/TorritixDiag"))
                                    {
                                        diagWorker.ReportProgress(100, DiagProgressStatus.Completed);
                                    }
                                }
                                diagProcessUsb.WaitForExit();
                                ActiveTestName = "";
                                Logger.Info("USB Test Module Completed");
                                DiagCompletion = true;
                            }
                            catch (Exception ex)
                            {
                                diagWorker.ReportProgress(100, DiagProgressStatus.Error);
                                Logger.Error("USB Test failed with exception: " + ex.Message);
                            }
                            // Ends RunAll after the sixth module; the worker then goes on to the
                            // cleanup below.
                            break;
                    }

                    // Runs after every path that leaves the switch, including unknown names and a
                    // cancellation break, so helper files from any module are removed before the
                    // next run.
                    DeleteExtraDiagsFile(); //deleting extra file which has issues with the Rs3 build for now.
                }
                else
                {
                    // A null or whitespace name only logs. No progress event is raised and
                    // DiagCompletion stays false.
                    Logger.Error("Invalid Diagnostic Module Name");
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the module tries, such as creating the output folder.
                Logger.Error("WinPEDiagsWrapper.WinPEDiagsWrapper Error: " + ex.Message);
            }

            // Recorded after cleanup. A cancel requested at any point, even after the last module
            // finished, makes the completed event report Cancelled and clears DiagCompletion.
            e.Cancel = this.diagWorker.CancellationPending;
            if (e.Cancel == true)
            {
                DiagCompletion = false;
            }
        }
        /// <summary>
        /// Removes four helper files from the diagnostic folder under the mounted drive root, not
        /// from the temp copy folder. Each goes through DeleteQuietly, so one failure does not stop
        /// the rest; the outer catch covers errors while building the paths, such as a null drive
        /// root.
        /// </summary>
        private static  void DeleteExtraDiagsFile()
        {
            try
            {
                string diagModulesFolderPath = Path.Combine(PartitionInfoMng.GetMountedDriveRoot(), diagRelPath);
                string mvcli_iniPath = Path.Combine(diagModulesFolderPath, @"mvcli.ini");
                string arcconfigPath = Path.Combine(diagModulesFolderPath, @"arcconfig.xml");
                string arcerrorPath = Path.Combine(diagModulesFolderPath, @"arcerror.txt");
                string logPath = Path.Combine(diagModulesFolderPath, @"log.txt");
                DeleteQuietly(mvcli_iniPath);
                DeleteQuietly(arcconfigPath);
                DeleteQuietly(arcerrorPath);
                DeleteQuietly(logPath);
            }
            catch(Exception ex)
            {
                Logger.Error("Deleting extra Diag files failed with exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the file if it exists. A missing file is a silent no-op, and any delete error is
        /// logged, not thrown.
        /// </summary>
        public static void DeleteQuietly(string aFile)
        {
            try
            {
                if (File.Exists(aFile))
                {
                    File.Delete(aFile);
                    Logger.Info("Deleting extra Diag file " + aFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Deleting extra Diag file " + aFile +" failed with exception: "+ ex.Message);
            }
        }


        #region Diag_Result_Analysis_Mod

        /// <summary>
        /// Generates Diag Analysis Result per Test Module based on parsing Diag Output Result
        /// </summary>
        /// <param name="diagModuleTestName"></param>
        /// <param name="DiagOutObj"></param>
        public void GetScanResult(String diagModuleTestName, out DiagResult DiagOutObj)
        {
            // Resolves the report path the same way the worker wrote it (work folder, logs\diags,
            // name, .xml) and parses it. A blank name resolves to null, which ParseDiagFile treats
            // as an invalid path, so the result is FAIL.
            ParseDiagFile(resolveDiagFilePath(diagOutRelPath, diagModuleTestName, diagXml, true), out DiagOutObj);
        }

        /// <summary>
        /// Reads and Parses Diag XML Output corresponding to Test Modules results
        /// </summary>
        /// <param name="DiagOutputFilePath"></param>
        /// <param name="DiagOutObj"></param>
        public static void ParseDiagFile(String DiagOutputFilePath, out DiagResult DiagOutObj)
        {
            // Reads three levels: the module name, the overall ModErrorLevel, and then each
            // ResultsPacket, collecting one ErrorResultObj per failing packet.
            Logger.Info("Parse Diags Test Output File");

            string diagtoolname = null;
            // Starts as PASS and only a failing packet changes it, so a nonzero error level with
            // no failing packets still ends as PASS with an empty list.
            DiagResultStatus diagOutputRes = DiagResultStatus.PASS;
            string errorCode = null;
            string deviceName = null;
            string errorUrl = null;
            List<TorritixExcaliburShare.ErrorResultObj> ListOfSubTestErrorInfo = new List<TorritixExcaliburShare.ErrorResultObj>();
            // DiagOutObj is assigned before any early return, because an out parameter must be set
            // on every path. A missing file path or invalid XML therefore reports FAIL with a null
            // tool name and no errors.
            DiagOutObj = new DiagResult(diagtoolname, DiagResultStatus.FAIL, ListOfSubTestErrorInfo);
            String modErrorLevel = String.Empty;

            // An empty or null path skips loading entirely and leaves the FAIL placeholder.
            if (!String.IsNullOrEmpty(DiagOutputFilePath))
            {
                XDocument doc = new XDocument();

                try
                {
                    // Only XmlException is handled here. A missing or unreadable file raises a
                    // different exception type, which this method does not catch and which reaches
                    // the caller.
                    doc = XDocument.Load(DiagOutputFilePath);
                }
                catch (XmlException ex)
                {
                    Logger.Error(string.Format("Diag Output Xml file as input () Exception: {0}", ex.Message));
                    return;
                }

                try
                {
                    Logger.Info("Check Module Name and Test Module Overall Error Level");

                    // First() throws when the element is missing. The catch below then logs the
                    // error and keeps the FAIL result created above, so a malformed report reads
                    // as a failure with no tool name.
                    diagtoolname = doc.Descendants("ModuleName").First().Value;

                    // Read as text and compared as a string. Only exactly "0" takes the shortcut
                    // below, while "00" or a value with spaces goes on to the packet scan.
                    modErrorLevel = doc.Descendants("ModErrorLevel").First().Value;

                    //Option to skip the parsing if the Test Module success - (err level == 0), - just return with success condition
                    if (modErrorLevel == "0")
                    {
                        // Returns PASS with an empty list without looking at any packet, even if
                        // packets in the file report failures.
                        diagOutputRes = DiagResultStatus.PASS;
                        DiagOutObj = new DiagResult(diagtoolname, diagOutputRes, ListOfSubTestErrorInfo);
                        return;
                    }

                    // ToList takes a snapshot of the packets before the loop. Packets with no
                    // DeviceStatus element, or with any status other than the three listed, are
                    // skipped.
                    foreach (XElement element in doc.Descendants("ResultsPacket").ToList())
                    {

                        Logger.Info("Parse Xml for Device Status");

                        // The explicit string cast yields null when the element is missing,
                        // instead of throwing.
                        string deviceStatus = (string)element.Element("DeviceStatus");

                        // Matching is exact and case-sensitive, including the spelling
                        // Initialzation Error, and Warning counts as a failure just like Fail. The
                        // | operators evaluate all three comparisons, which gives the same result
                        // as ||.
                        if(deviceStatus != null && ((deviceStatus == "Fail") | (deviceStatus == "Initialzation Error") | (deviceStatus == "Warning")))
                        {
                            diagOutputRes = DiagResultStatus.FAIL;
                            // DeviceName and ErrorCode may be null when absent. They are
                            // overwritten for each failing packet before being stored, so nothing
                            // carries over between packets.
                            deviceName = (string)element.Element("DeviceName");
                            errorCode = (string)element.Element("ErrorCode");
                            string errorMessage = (string)element.Element("Message");
                            Logger.Info(string.Format("Read Error Message: {0}", errorMessage));

                            Logger.Info("Parse Xml for UID");

                            if ((string)element.Element("UID") != null)
                            {
                                 // The link text is held in XML comments inside UID, not in its
                                 // text. The comments are joined in document order and passed to
                                 // DecodeUrl. A UID with no comments decodes from an empty string
                                 // and yields an empty URL, not null.
                                 errorUrl = DecodeUrl((element.Element("UID").Nodes().OfType<XComment>().Select(s => s.Value).Aggregate(new StringBuilder(), (s, i) => s.Append(i), s => s.ToString()))).ToString();
                            }
                            else
                            {
                                Logger.Error("No UID Found in Diag Output with Failure Status ");
                                errorUrl = null;
                            }

                            // One entry per failing packet: three failing packets give three
                            // entries and a FAIL status.
                            ErrorResultObj errorpacketInfo = new ErrorResultObj(deviceName, errorCode, errorUrl);
                            Logger.Info(string.Format("Failure Device Name:{0}, ErrorCode:{1} and ErrorURL :{2}", deviceName, errorCode, errorUrl));
                            ListOfSubTestErrorInfo.Add(errorpacketInfo);

                        }
                    }

                    // Built only after every packet is scanned, using the status accumulated in
                    // the loop.
                    DiagOutObj = new DiagResult(diagtoolname, diagOutputRes, ListOfSubTestErrorInfo);

                    Logger.Info(string.Format("Test Module {0} : {1}", diagtoolname, diagOutputRes, modErrorLevel));
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Diag Output XML Parsing Exception: {0}", ex.Message));
                }
            }else
            {
                Logger.Error("File Path Not Valid");
            }
        }

        /// <summary>
        /// Obtains Mnemonic for the received error message based on look up table - errormap.xml
        /// </summary>
        /// <param name="DiagErrorCode"></param>
        /// <returns></returns>
        public static string GetErrorMnemonic(string DiagErrorCode)
        {

            // Looks the code up in an XML resource embedded in this assembly and returns the text
            // of the matching diagerror element, or null when the code is blank, no element
            // matches, or the lookup fails.
            Logger.Info(string.Format("Obtain mnemonic for the error message"));

            string DiagErrorMnemonic = null;
            try
            {
                // A blank code returns null without loading the resource.
                if (!string.IsNullOrWhiteSpace(DiagErrorCode))
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    using Stream errorMapStream = assembly.GetManifestResourceStream(assembly.GetName().Name + "."  + diagErrorCodeXml );

                    // GetManifestResourceStream returns null when no resource has that name;
                    // XDocument.Load then throws, and the catch turns that into a null result. The
                    // resource is loaded again on every call.
                    foreach (XElement element in XDocument.Load(errorMapStream).Descendants("alldata"))
                    {
                        // The ?. operator skips diagerror elements that lack a code attribute.
                        // Within one alldata element the first match wins, but when several
                        // alldata elements match, the last one read overwrites the earlier result.
                        XElement result = element.Descendants("diagerror").FirstOrDefault(el => el.Attribute("code")?.Value == DiagErrorCode);
                        if (result != null)
                        {
                            DiagErrorMnemonic = result.Value;
                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("GetErrorMnemonic Exception:" + ex));
                DiagErrorMnemonic = null;
            }

            Logger.Info(string.Format("Error Code is {0} and Matching Mnemonic is {1}", DiagErrorCode, DiagErrorMnemonic));
            return DiagErrorMnemonic;
        }

        /// <summary>
        /// Gets the Error URLS();
        /// </summary>
        /// <param name="morphedURL"></param>
        /// <returns></returns>
        private static StringBuilder DecodeUrl(string morphedURL)
        {
            // Returned even when decoding stops part-way, so the caller gets whatever was appended
            // before the error; a null input gives an empty builder.
            StringBuilder unMorphedURL = new StringBuilder();
            if (morphedURL != null) 
            {
                try
                {
                    // Encoding.ASCII turns any non-ASCII character into a question-mark byte, so
                    // each input character becomes exactly one byte.
                    byte[] byteArray = Encoding.ASCII.GetBytes(morphedURL);

                    int count = byteArray.Length;
                    // Each pass reads one header byte. Bits 4 to 6 select the sub type and the low
                    // four bits give a count, and the top bit is masked out. For example, a header
                    // of 0x53 gives sub type 5 and count 3.
                    for (int i = 0; i <= count - 1; i++)
                    {
                        int subType = (byteArray[i] & 0x70) >> 4;
                        int uCharCount = byteArray[i] & 0x0f;

                        // Sub types 0, 1, 3 and 4 use up only the header byte and append nothing.
                        switch (subType)
                        {
                            case 0:
                                //control char
                                break;
                            case 1:
                                //control char 
                                break;
                            case 2:
                                // For sub type 2 the count is not a length but a key into
                                // DecodeFixed. No following bytes are used, and an unmapped key
                                // appends nothing, because appending a null string has no effect.
                                unMorphedURL = unMorphedURL.Append(DecodeFixed(uCharCount));
                                break;
                            case 5:
                                // Copies the next count bytes unchanged and advances i inside the
                                // loop, so they are not read again as headers. If the count runs
                                // past the end of the data, byteArray[i + 1] throws
                                // IndexOutOfRangeException and the catch ends decoding.
                                for (int j = 1; j <= uCharCount; j++)
                                {
                                    unMorphedURL = unMorphedURL.Append(Convert.ToChar(byteArray[i + 1]));
                                    i++;
                                }
                                break;
                            case 6:
                                if (uCharCount != 0)
                                {
                                    for (int j = 1; j <= uCharCount; j++)
                                    {
                                        // Subtracts 64 from each following byte, so 0x61 gives
                                        // 0x21. A byte below 64 gives a negative value, which
                                        // Convert.ToChar rejects with OverflowException, and the
                                        // catch ends decoding.
                                        unMorphedURL = unMorphedURL.Append(Convert.ToChar(byteArray[i + 1] - 64));
                                        i++;
                                    }

                                }
                                break;
                            case 7:
                                if (uCharCount != 0)
                                {
                                    for (int j = 1; j <= uCharCount; j++)
                                    {
                                        // XORs each following byte with 0x04, flipping one bit, so
                                        // 0x65 becomes 0x61; applying the same XOR twice restores
                                        // the byte.
                                        unMorphedURL = unMorphedURL.Append(Convert.ToChar(byteArray[i + 1] ^ 0x04));
                                        i++;
                                    }
                                }
                                break;
                            default:
                                break;
                        }

                    }
                }
                catch (Exception ex)
                {
                    Logger.Fatal("DecodeUrl failed" + ex.ToString());
                }
            }
            return unMorphedURL;
        }

        /// <summary>
        /// Maps a fixed sub type to its URL fragment
        /// </summary>
        /// <param name="FixedSubType"></param>
        /// <returns></returns>
        private static string DecodeFixed(int FixedSubType)
        {
            // Keys 1, 3, 4, 6, 7, 8 and 9 have fragments. Every other key in the 0 to 15 range a
            // header can carry, such as 0, 2, 5 or 10, returns null, which DecodeUrl's Append
            // ignores.
            string returnVal = null;

            switch (FixedSubType)
            {
                case 1: //"SA_TS_DIAG_LINK"
                    returnVal = "https://support.example/web?";
                    break;

                case 3: //"SERVICETAG"
                    returnVal = "serviceTag=";
                    break;

                case 4: //"ERRCODE&"
                    returnVal = "&errCode=";
                    break;

                case 6: //"ERRCODE"
                    returnVal = "errCode=";
                    break;

                case 7://"VALCODE"
                    returnVal = "&ValCode=";
                    break;

                case 8: //"FRU"
                    returnVal = "&fru=";
                    break;

                case 9: //"UID"
                    returnVal = "&uID=";
                    break;
            }
            return returnVal;
        }
        #endregion

        /// <summary>
        /// Copies the top-level files of diagSrcFilePath into diagExeFilePath, overwriting existing
        /// copies. Subfolders are not copied, because GetFiles is not recursive. Any exception
        /// stops the loop, leaves the files copied so far in place, and is only logged.
        /// </summary>
        private void copyDiagSrcToRamDisk()
        {
            try
            {
                if (!Directory.Exists(diagExeFilePath))
                {
                    Directory.CreateDirectory(diagExeFilePath);
                }

                string[] diagSrcFiles = Directory.GetFiles(diagSrcFilePath);
                foreach (string srcFile in diagSrcFiles)
                {
                    string fileName = Path.GetFileName(srcFile);
                    string destFile = Path.Combine(diagExeFilePath, fileName);
                    File.Copy(srcFile, destFile, true);
                }


            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("copyDiagSrcToRamDisk Exception:" + ex));
            }
        }

        /// <summary>
        /// Kills every process whose name matches the last started executable's file name without
        /// extension, not only the one started here. A null or empty name means nothing was
        /// started, and the method returns.
        /// </summary>
        private void KillTheRunningProcess()
        {
            try
            {
                if (string.IsNullOrEmpty(this._runningProcessName)) { return; }
                FileInfo fileInfo = new FileInfo(this._runningProcessName);
                // Replace removes every occurrence of the extension text, so Battery.exe becomes
                // Battery, the form GetProcessesByName expects.
                Process[] processesByName = Process.GetProcessesByName(fileInfo.Name.Replace(fileInfo.Extension, string.Empty));
                for (int i = 0; i < processesByName.Length; i++)
                {
                    // Each kill is wrapped separately, so one failure does not stop the rest.
                    this.KillAProcess(processesByName[i]);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Cannot kill DIAG process. Exception: {0}", ex.Message));
            }
        }
        /// <summary>
        /// Kill can throw, for example when access is denied; the error is logged and swallowed so
        /// the cancel sequence continues.
        /// </summary>
        private void KillAProcess(Process argProcess)
        {
            try
            {
                argProcess.Kill();
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Cannot kill DIAG process {0}. Exception: {1}", argProcess.ProcessName, ex.Message));
            }
        }
    }
}
