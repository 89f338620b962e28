namespace TorritixExcaliburShareWinRE
{
    public static class PartitionInfoMng
    {
        /// <summary>
        /// The root of the drive that holds the installed diag tools: the base folder.
        /// </summary>
        public static string GetMountedDriveRoot()
        {
            return SOSCore.SOSUtils.GetBaseFolder();
        }
    }
}
