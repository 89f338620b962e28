using System;
using System.IO;

namespace SOSCore
{
    public static class SOSUtils
    {
        /// <summary>
        /// The folder the diag tools are installed under: the running program's own folder.
        /// </summary>
        public static string GetBaseFolder()
        {
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// The folder the diag reports go under: the current directory.
        /// </summary>
        public static string GetWorkFolder()
        {
            return Directory.GetCurrentDirectory();
        }
    }
}
