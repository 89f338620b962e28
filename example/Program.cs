/*
 * Runs the diag test named by the first argument, or all six with RunAll, through the shared
 * wrapper, printing each progress step. It then blocks until the completion callback fires and
 * prints each test's result and failing devices. Both callbacks are registered before the run
 * starts, and results are read only after completion.
 */
using System;
using System.IO;
using System.Threading;
using TorritixExcaliburShare;
using WinPEDiags;

namespace WinPEDiagsExample
{
    /// <summary>
    /// Does a caller's part: runs one diag test, or RunAll, and prints its progress and results.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string testName = args.Length > 0 ? args[0] : "";
            WinPEDiagsWrapper wrapper = WinPEDiagsWrapper.Instance;
            // Starts unsignaled; only the completion callback sets it, so the wait below lasts
            // until the run ends.
            ManualResetEvent finished = new ManualResetEvent(false);
            wrapper.RegisterProgressChangedCB((sender, e) => Console.WriteLine("{0,3}% {1}", e.ProgressPercentage, e.UserState));
            wrapper.RegisterWorkerCompletedCB((sender, e) =>
            {
                Console.WriteLine(e.Cancelled ? "Cancelled" : "Finished");
                finished.Set();
            });
            wrapper.WinPEDiags(testName);
            finished.WaitOne();

            // RunAll is not a tool name of its own, so it is expanded into the six tests whose
            // reports it leaves.
            string[] testNames = testName == "RunAll" ? new[] { "Battery", "Cables", "Disk", "Fan", "Memory", "DDUsbDiag" } : new[] { testName };
            foreach (string name in testNames)
            {
                DiagResult result;
                try
                {
                    // A missing or unreadable report raises IOException, which is printed for that
                    // test before the loop moves on to the next name.
                    wrapper.GetScanResult(name, out result);
                }
                catch (IOException ex)
                {
                    Console.WriteLine("No result for '{0}': {1}", name, ex.Message);
                    continue;
                }
                Console.WriteLine("{0}: {1}", result.ToolName, result.Status);
                foreach (ErrorResultObj error in result.Errors)
                {
                    // The mnemonic is null for a code absent from the error map, and WriteLine
                    // prints an empty field for it.
                    Console.WriteLine("  {0}: {1} {2} {3}", error.DeviceName, error.ErrorCode, WinPEDiagsWrapper.GetErrorMnemonic(error.ErrorCode), error.ErrorUrl);
                }
            }
        }
    }
}
