/*
 * Runs the wrapper against tool executables laid into the tool folder, each with an .xml of report
 * lines. It checks the progress each tool reports, completion, cancellation, handler removal, a
 * missing tool and the clearing of extra files. Run clears old reports and registers recording
 * handlers. It installs ImmediateContext so that callbacks run in the order posted, starts the
 * test, waits for completion, then restores the context and removes the handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TorritixExcaliburShare;
using Xunit;

namespace WinPEDiags.Tests
{
    public class RunTests
    {
        /// <summary>
        /// The folder under the program's base folder where the runs are expected to find
        /// &lt;name&gt;.exe.
        /// </summary>
        private static readonly string ToolFolder = Path.Combine(AppContext.BaseDirectory, @"apps\bin\diags\x64");
        private static readonly string ReportFolder = Path.Combine(Directory.GetCurrentDirectory(), @"logs\diags\");
        private static readonly string[] AllSix = { "Battery", "Cables", "Disk", "Fan", "Memory", "DDUsbDiag" };
        /// <summary>
        /// The one shared instance, so every handler registered on it must be removed again, as Run
        /// does in its finally block.
        /// </summary>
        private readonly WinPEDiagsWrapper wrapper = WinPEDiagsWrapper.Instance;
        private readonly List<string> progress = new List<string>();

        /// <summary>
        /// Runs each callback at once on the thread that posts it, so that events arrive in order.
        /// </summary>
        private class ImmediateContext : SynchronizationContext
        {
            /// <summary>
            /// The default context's Post queues callbacks to the thread pool, where progress could
            /// be recorded out of order; running them inline keeps the order.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }

        /// <summary>
        /// Lays the stand-in in as the named tool, playing back a report of the given lines.
        /// </summary>
        private static void LayIn(string name, params string[] reportLines)
        {
            Directory.CreateDirectory(ToolFolder);
            // Overwriting lets repeated test runs replace a tool laid in earlier; the report file
            // shares the tool's name.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "diagtool"), Path.Combine(ToolFolder, name + ".exe"), true);
            File.WriteAllLines(Path.Combine(ToolFolder, name + ".xml"), reportLines);
        }

        /// <summary>
        /// Runs the named test to its end, recording each progress value with its status and
        /// calling onProgress on it, and gives the completion's arguments.
        /// </summary>
        private RunWorkerCompletedEventArgs Run(string name, ProgressChangedEventHandler onProgress = null)
        {
            // Clears reports from earlier runs so that file-existence asserts see only this run's
            // output.
            if (Directory.Exists(ReportFolder))
            {
                Directory.Delete(ReportFolder, true);
            }
            RunWorkerCompletedEventArgs completion = null;
            ManualResetEventSlim finished = new ManualResetEventSlim();
            // Records the value before forwarding it, so a handler that cancels does so after its
            // step is in the list.
            ProgressChangedEventHandler record = (sender, e) =>
            {
                progress.Add(e.ProgressPercentage + " " + e.UserState);
                onProgress?.Invoke(sender, e);
            };
            RunWorkerCompletedEventHandler complete = (sender, e) =>
            {
                completion = e;
                finished.Set();
            };
            wrapper.RegisterProgressChangedCB(record);
            wrapper.RegisterWorkerCompletedCB(complete);
            // Saved so the test runner's own context, possibly null, is put back whatever happens.
            SynchronizationContext caller = SynchronizationContext.Current;
            try
            {
                SynchronizationContext.SetSynchronizationContext(new ImmediateContext());
                wrapper.WinPEDiags(name);
                // A run that never completes fails here after 30 seconds instead of hanging, and
                // the finally block still cleans up.
                Assert.True(finished.Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(caller);
                wrapper.UnregisterProgressChangedCB(record);
                wrapper.UnregisterWorkerCompletedCB(complete);
            }
            return completion;
        }

        [Fact]
        public void OneTestRunReportsProgressInOrderAndItsReportIsRead()
        {
            // Six element lines follow ModErrorLevel, and each is expected to add 15: 15, 30, … up
            // to 6 × 15 = 90, before 100 Completed.
            LayIn("Battery", "<TorritixDiag>", "<ModuleName>Battery</ModuleName>", "<ModErrorLevel>0</ModErrorLevel>", "<Commodity/>", "<Temperature/>",
                "<Current/>", "<FullCapacity/>", "<DesignCapacity/>", "<DeviceChemistry/>", "</TorritixDiag>");

            RunWorkerCompletedEventArgs completion = Run("Battery");

            Assert.False(completion.Cancelled);
            Assert.True(wrapper.DiagCompletion);
            Assert.Equal(new[] { "15 Inprogress", "30 Inprogress", "45 Inprogress", "60 Inprogress", "75 Inprogress", "90 Inprogress", "100 Completed" }, progress);
            wrapper.GetScanResult("Battery", out DiagResult result);
            Assert.Equal("Battery", result.ToolName);
            Assert.Equal(DiagResultStatus.PASS, result.Status);
        }

        [Theory]
        [InlineData("Cables", "<CommandLine/>|<Msg/>|<PlatformSSID/>", "15 Inprogress|30 Inprogress|70 Inprogress")]
        [InlineData("Disk", "<percent>20</percent><percent>40</percent>|<percent>90</percent>", "20 Inprogress|40 Inprogress|90 Inprogress")]
        [InlineData("Memory", "<percent>35</percent>|<percent>70</percent>", "35 Inprogress|70 Inprogress")]
        [InlineData("Fan", "Detected fan RPM|Detected fan RPM|Detected fan RPM|Detected fan RPM|Detected fan RPM|Detected fan RPM|Detected fan RPM",
            "25 Inprogress|40 Inprogress|55 Inprogress|70 Inprogress|85 Inprogress|100 Inprogress|100 Inprogress")]
        [InlineData("DDUsbDiag", "</ResultsPacket>|</ResultsPacket>", "5 Inprogress|9 Inprogress")]
        public void EachToolReportsProgressByItsOwnRule(string name, string reportLines, string expected)
        {
            // Appends the closing tag as the final report line; splitting on '|' turns the text
            // into lines.
            LayIn(name, (reportLines + "|</TorritixDiag>").Split('|'));

            Run(name);

            Assert.Equal((expected + "|100 Completed").Split('|'), progress);
        }

        [Fact]
        public void RunAllRunsAllSix()
        {
            foreach (string name in AllSix)
            {
                // With only a closing tag, each tool reports nothing but its completion, so RunAll
                // gives six 100 Completed entries.
                LayIn(name, "</TorritixDiag>");
            }

            Run("RunAll");

            Assert.Equal(Enumerable.Repeat("100 Completed", 6), progress);
            Assert.All(AllSix, name => Assert.True(File.Exists(Path.Combine(ReportFolder, name + ".xml"))));
        }

        [Fact]
        public void CancelEndsTheToolAndRunAllStartsNoLaterTool()
        {
            // A thousand lines keep Battery running when the first progress arrives, leaving time
            // to cancel it.
            LayIn("Battery", Enumerable.Repeat("<Commodity/>", 1000).ToArray());
            LayIn("Cables", "</TorritixDiag>");
            Process[] tools = null;

            RunWorkerCompletedEventArgs completion = Run("RunAll", (sender, e) =>
            {
                // The null check makes only the first progress step look up the Battery processes
                // and cancel.
                if (tools == null)
                {
                    tools = Process.GetProcessesByName("Battery");
                    wrapper.winPEDiagsCancel();
                }
            });

            Assert.True(completion.Cancelled);
            Assert.NotEmpty(tools);
            Assert.All(tools, tool => Assert.True(tool.HasExited));
            // Cancelling stops Battery before its report is kept, and Cables, the next tool, never
            // starts.
            Assert.False(File.Exists(Path.Combine(ReportFolder, "Battery.xml")));
            Assert.False(File.Exists(Path.Combine(ReportFolder, "Cables.xml")));
        }

        [Fact]
        public void UnregisteredHandlersAreNoLongerCalled()
        {
            int calls = 0;
            ProgressChangedEventHandler progressHandler = (sender, e) => calls++;
            RunWorkerCompletedEventHandler completedHandler = (sender, e) => calls++;
            // Both handlers are removed before the run; only Run's recording handler stays
            // attached, and it still sees the completion.
            wrapper.RegisterProgressChangedCB(progressHandler);
            wrapper.RegisterWorkerCompletedCB(completedHandler);
            wrapper.UnregisterProgressChangedCB(progressHandler);
            wrapper.UnregisterWorkerCompletedCB(completedHandler);
            LayIn("Cables", "</TorritixDiag>");

            Run("Cables");

            Assert.Equal(new[] { "100 Completed" }, progress);
            Assert.Equal(0, calls);
        }

        [Fact]
        public void MissingToolReportsErrorAt100()
        {
            // Removes Fan.exe from both the tool folder and a diagExeFolder under the temp path,
            // so neither has it; File.Delete does nothing for a missing file.
            foreach (string folder in new[] { ToolFolder, Path.Combine(Path.GetTempPath(), "diagExeFolder") })
            {
                Directory.CreateDirectory(folder);
                File.Delete(Path.Combine(folder, "Fan.exe"));
            }

            Run("Fan");

            // A missing tool gives a single step: 100 with the Error state.
            Assert.Equal(new[] { "100 Error" }, progress);
        }

        [Fact]
        public void ExtraFilesInTheToolFolderAreGoneAfterARun()
        {
            LayIn("Cables", "</TorritixDiag>");
            string[] extras = new[] { "mvcli.ini", "arcconfig.xml", "arcerror.txt", "log.txt" }.Select(file => Path.Combine(ToolFolder, file)).ToArray();
            foreach (string extra in extras)
            {
                File.WriteAllText(extra, "");
            }

            Run("Cables");

            // Passes only when none of the four extra files still exists after the run.
            Assert.DoesNotContain(extras, File.Exists);
        }
    }
}
