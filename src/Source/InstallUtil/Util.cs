using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace InstallUtil
{
    /// <summary>
    /// Helpers for the service's installer.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// The account is held by its well-known SID because its name depends on the system
        /// language.
        /// </summary>
        private static readonly SecurityIdentifier serviceRunAsAccount = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

        /// <summary>
        /// The name of the account the service runs as (NETWORK SERVICE) on this machine.
        /// </summary>
        public static string GetServiceRunAsAccountName()
        {
            return serviceRunAsAccount.Translate(typeof(NTAccount)).Value;
        }

        /// <summary>
        /// Lets the service's account modify the folder of the assembly, where the service writes its logs.
        /// </summary>
        public static void SetSecurityForService(string assemblyPath)
        {
            // Through the inherit flags, the rule reaches files and subfolders created later.
            // Existing rules on the folder are kept.
            var directory = new DirectoryInfo(Path.GetDirectoryName(assemblyPath));
            var security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(serviceRunAsAccount, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
    }
}
