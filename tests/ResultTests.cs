/*
 * Checks how the wrapper turns a diag report into a DiagResult: reading a test's report by name,
 * parsing a given file, and setting PASS or FAIL from ModErrorLevel and device statuses. It also
 * checks the lookup of error-code mnemonics and the signature check. WriteReport builds each
 * report. GetScanResult reads a report written to logs\diags under the current directory, and
 * ParseDiagFile reads one written to a temp file.
 */
using System.IO;
using System.Linq;
using TorritixExcaliburShare;
using utilities;
using Xunit;

// The wrapper is one instance with static state, and the work folder is the process's own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinPEDiags.Tests
{
    public class ResultTests
    {
        /// <summary>
        /// Writes a report with the given ModErrorLevel and packets; each packet is a device name
        /// and its status, and carries a UID whose two comments hold, in the diag report's link
        /// format, https://support.example/web?serviceTag=ABC1234&amp;errCode=7101-0001 (sub types
        /// 2, 5, 6 and 7).
        /// </summary>
        private static string WriteReport(string path, string modErrorLevel, params string[] devicesAndStatuses)
        {
            string packets = "";
            // Arguments are taken in pairs, name then status, so callers pass an even count.
            for (int i = 0; i < devicesAndStatuses.Length; i += 2)
            {
                packets += "<ResultsPacket><DeviceName>" + devicesAndStatuses[i] + "</DeviceName><DeviceStatus>" + devicesAndStatuses[i + 1]
                    + "</DeviceStatus><ErrorCode>7101-0001</ErrorCode><Message>m</Message><UID><!--!#WABC1234--><!--$dwqpqu)4445--></UID></ResultsPacket>";
            }
            // Makes the logs\diags folder when needed; for a temp file its folder already exists
            // and the call has no effect.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<TorritixDiag><ModuleName>Battery</ModuleName><ModErrorLevel>" + modErrorLevel + "</ModErrorLevel>" + packets + "</TorritixDiag>");
            return path;
        }

        [Fact]
        public void GetScanResultReadsFailingDeviceWithItsDecodedLink()
        {
            // GetScanResult is expected to find a test's report as logs\diags\<name>.xml under the
            // work folder, which is the current directory.
            WriteReport(Path.Combine(Directory.GetCurrentDirectory(), @"logs\diags\", "Battery.xml"), "1", "Primary Battery", "Fail");

            WinPEDiagsWrapper.Instance.GetScanResult("Battery", out DiagResult result);

            Assert.Equal("Battery", result.ToolName);
            Assert.Equal(DiagResultStatus.FAIL, result.Status);
            // Assert.Single checks there is exactly one failing device and returns it.
            ErrorResultObj error = Assert.Single(result.Errors);
            Assert.Equal("Primary Battery", error.DeviceName);
            Assert.Equal("7101-0001", error.ErrorCode);
            Assert.Equal("https://support.example/web?serviceTag=ABC1234&errCode=7101-0001", error.ErrorUrl);
        }

        [Fact]
        public void GetErrorMnemonicFindsTheCodeInTheErrorMap()
        {
            Assert.Equal("BATTERY_CAPACITY_LOW", WinPEDiagsWrapper.GetErrorMnemonic("7101-0001"));
        }

        [Fact]
        public void UnknownOrBlankCodeHasNoMnemonic()
        {
            // A code missing from the map and a blank code both give null rather than an
            // exception.
            Assert.Null(WinPEDiagsWrapper.GetErrorMnemonic("0000-0000"));
            Assert.Null(WinPEDiagsWrapper.GetErrorMnemonic(" "));
        }

        [Fact]
        public void ModErrorLevelZeroPassesWithNoErrors()
        {
            // ModErrorLevel 0 gives PASS even though the report holds a failing packet, and that
            // packet is not listed.
            WinPEDiagsWrapper.ParseDiagFile(WriteReport(Path.GetTempFileName(), "0", "Primary Battery", "Fail"), out DiagResult result);

            Assert.Equal(DiagResultStatus.PASS, result.Status);
            Assert.Empty(result.Errors);
        }

        [Fact]
        public void TruncatedOrIncompleteReportFails()
        {
            string truncated = Path.GetTempFileName();
            // The text stops mid-tag, so it can't be parsed as XML; the next file parses but lacks
            // ModErrorLevel. Both are expected to give FAIL rather than throw.
            File.WriteAllText(truncated, "<TorritixDiag><ModuleName>Battery</ModuleName><ModErr");
            string noErrorLevel = Path.GetTempFileName();
            File.WriteAllText(noErrorLevel, "<TorritixDiag><ModuleName>Battery</ModuleName></TorritixDiag>");

            WinPEDiagsWrapper.ParseDiagFile(truncated, out DiagResult unreadable);
            WinPEDiagsWrapper.ParseDiagFile(noErrorLevel, out DiagResult incomplete);

            Assert.Equal(DiagResultStatus.FAIL, unreadable.Status);
            Assert.Equal(DiagResultStatus.FAIL, incomplete.Status);
        }

        [Fact]
        public void OnlyFailWarningAndInitialzationErrorMakeFailingPackets()
        {
            // Of the four statuses, only Pass leaves its device out, and the failing devices keep
            // report order: A, C, D.
            WinPEDiagsWrapper.ParseDiagFile(WriteReport(Path.GetTempFileName(), "1", "A", "Fail", "B", "Pass", "C", "Warning", "D", "Initialzation Error"), out DiagResult failed);
            // ModErrorLevel 1 with only passing packets still gives PASS, so the status follows
            // the packets and not the level alone.
            WinPEDiagsWrapper.ParseDiagFile(WriteReport(Path.GetTempFileName(), "1", "B", "Pass"), out DiagResult passed);

            Assert.Equal(DiagResultStatus.FAIL, failed.Status);
            Assert.Equal(new[] { "A", "C", "D" }, failed.Errors.Select(e => e.DeviceName));
            Assert.Equal(DiagResultStatus.PASS, passed.Status);
            Assert.Empty(passed.Errors);
        }

        [Fact]
        public void IsSignedByTorritixRefusesAnUnsignedFile()
        {
            // The wrapper assembly built with the tests carries no Authenticode signature, so the
            // check is expected to give false.
            Assert.False(Utils.IsSignedByTorritix(typeof(WinPEDiagsWrapper).Assembly.Location));
        }
    }
}
