using System.Threading;

namespace Common
{
    /// <summary>
    /// State that all downloads share.
    /// </summary>
    public static class PublicVar
    {
        public static bool IsExit;

        /// <summary>
        /// Bytes received by all downloads in the current second, for PublicConfig.NewMaxSpeed.
        /// </summary>
        public static long DownLength;

        private static readonly Timer ResetDownLength = new Timer(state => DownLength = 0, null, 1000, 1000);
    }
}
