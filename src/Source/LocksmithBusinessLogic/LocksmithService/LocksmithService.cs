using log4net;

namespace LocksmithBusinessLogic.LocksmithService
{
    /// <summary>
    /// The Locksmith WCF service hosted by LocksmithWindowsService.
    /// </summary>
    public class LocksmithService : ILocksmithService
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LocksmithService));

        /// <summary>
        /// The message comes back unchanged, so a caller can check the round trip.
        /// </summary>
        public string Ping(string message)
        {
            log.Info($"Ping: {message}");
            return message;
        }
    }
}
