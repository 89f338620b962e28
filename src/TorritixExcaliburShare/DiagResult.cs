using System.Collections.Generic;

namespace TorritixExcaliburShare
{
    public enum DiagResultStatus
    {
        PASS,
        FAIL
    }

    /// <summary>
    /// The result of one diag test: the tool, PASS or FAIL, and each failing device.
    /// </summary>
    public class DiagResult
    {
        public DiagResult(string toolName, DiagResultStatus status, List<ErrorResultObj> errors)
        {
            ToolName = toolName;
            Status = status;
            Errors = errors;
        }

        /// <summary>
        /// The report's ModuleName.
        /// </summary>
        public string ToolName { get; }

        /// <summary>
        /// PASS, or FAIL when a device failed.
        /// </summary>
        public DiagResultStatus Status { get; }

        /// <summary>
        /// One entry for each failing device.
        /// </summary>
        public List<ErrorResultObj> Errors { get; }
    }

    /// <summary>
    /// A failing device, its error code and its support link.
    /// </summary>
    public class ErrorResultObj
    {
        public ErrorResultObj(string deviceName, string errorCode, string errorUrl)
        {
            DeviceName = deviceName;
            ErrorCode = errorCode;
            ErrorUrl = errorUrl;
        }

        /// <summary>
        /// The report's DeviceName.
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// The report's ErrorCode.
        /// </summary>
        public string ErrorCode { get; }

        /// <summary>
        /// The support link decoded from the report's UID.
        /// </summary>
        public string ErrorUrl { get; }
    }
}
