using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml;
using DataObjects;
using InstallUtil;

namespace LocksmithService
{
    /// <summary>
    /// Summary description for ProjectInstaller.
    /// </summary>
    /// <remarks>
    /// There are two issues with uninstalling:
    /// 1. The service controller CanStop property is true.
    /// 2. If the service has thrown exceptions after instantiating
    /// </remarks>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private const string eventLogSourceName = "Print Fleet Guardian";
        /// <summary>
        /// The service name must match ServiceName in LocksmithWindowsService, or StartService and
        /// StopService would control a different service.
        /// </summary>
        private const string serviceName = "Print Fleet Guardian";
        private const string serviceDesc = "Print Fleet Guardian";

        private const string DB_OWNER = "dbo";
        private const int DB_SCHEMA_VERSION = 1;
        private const string DB_DEFAULT_INSTANCE = "";

        /// <summary>
        /// Required designer variable. This can cause build warnings as they have value null
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private string userAccountName = "";
        private string dbHostName = "";
        private string dbInstanceName = "";
        private string sqlServerName = "";
        private string reinstallState = "";

        public ProjectInstaller()
        {
            // We can not collect this in the installer parameters as it causes other problems with the LoadLibrary(path) function as it expects no double quotes.
            userAccountName = Util.GetServiceRunAsAccountName();
        }

        /// <summary>
        /// Overrides Installer.Install to perform custom actions during installation
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                base.Install(stateSaver);
                reinstallState = Context.Parameters["ReinstallState"];
                // A non-empty ReinstallState marks a reinstall: Install then skips setting service
                // security, and Commit only restarts the service.
                if (reinstallState != null && reinstallState != "")
                {
                    return;
                }

                Util.SetSecurityForService(Context.Parameters["AssemblyPath"]);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"Exception thrown in ProjectInstaller.Install: {ex.Message}", EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Overrides Installer.Commit to perform custom actions during commit
        /// </summary>
        /// <param name="savedState"></param>
        /// <remarks>
        /// Commit is called after Install and only if Install completed successfully.
        /// If OnAfterInstall is used instead, then OnAfterInstall might not get called if there is a problem or error.
        /// </remarks>
        public override void Commit(IDictionary savedState)
        {
            try
            {
                base.Commit(savedState);
                reinstallState = Context.Parameters["ReinstallState"];
                // On reinstall the existing configuration is kept and only the service is started
                // again.
                if (reinstallState != null && reinstallState != "")
                {
                    // Restart the service.
                    StartService();
                    return;
                }

                sqlServerName = Context.Parameters["SqlServerName"];
                var info = $"SqlServerName[{sqlServerName}]";
                // The received name is always logged, even when empty, to help trace what setup
                // passed in.
                EventLog.WriteEntry(eventLogSourceName, info, EventLogEntryType.Warning);

                // could use this to check DB server/instance passed in from the installer.
                if (string.IsNullOrEmpty(sqlServerName))
                {
                    info = $"An invalid SQL Server instance name was passed in [{sqlServerName}]";
                    EventLog.WriteEntry(eventLogSourceName, info, EventLogEntryType.Error);
                    throw new ArgumentException(info);
                }

                // Figure out the instance given a string rather than requiring 
                // a composite like (DESKTOP-12345678\INSTANCE).  We only get DESKTOP-12345678 supplied from the installer.
                var slashIndex = sqlServerName.IndexOf('\\');
                // Only a backslash after the first character splits host and instance. Examples:
                // "HOST\SQLEXPRESS" gives host "HOST" and instance "SQLEXPRESS"; "A\B\C" gives
                // host "A" and instance "C"; "HOST" or "\X" keeps the whole string as host with
                // DB_DEFAULT_INSTANCE.
                if (slashIndex > 0)
                {
                    dbHostName = sqlServerName.Substring(0, slashIndex);
                    slashIndex = sqlServerName.LastIndexOf('\\');
                    dbInstanceName = sqlServerName.Substring(slashIndex + 1);
                }
                else
                {
                    dbHostName = sqlServerName;
                    dbInstanceName = DB_DEFAULT_INSTANCE;
                }

                //Now update the sever connect strings, both for master and LocksmithModel connection
                var fileName = $"{Context.Parameters["InstallDirectory"]}CynoTo.exe";

                // InstallDirectory is joined to the file name without a separator, so it must end
                // with one. The appSettings keys dbConnection and dbMasterConnection must already
                // exist in the file.
                var config = ConfigurationManager.OpenExeConfiguration(fileName);
                var appSection = (AppSettingsSection) config.GetSection("appSettings");

                var masterConnection = string.Empty;
                var moduleConnection = string.Empty;
                // When Settings is null both strings stay empty, and the empty module string is
                // still written to the NHibernate property below.
                if (appSection.Settings != null)
                {
                    DBInstaller.BuildConnectionString(dbHostName, "MIVITEC", dbInstanceName, out masterConnection, out moduleConnection);
                    appSection.Settings["dbConnection"].Value = moduleConnection;
                    appSection.Settings["dbMasterConnection"].Value = masterConnection;
                }
                else
                {
                    EventLog.WriteEntry(eventLogSourceName, $"The appSettings in the configuration file are empty", EventLogEntryType.Warning);
                }

                // Saved before the XML is loaded, so the second edit starts from the file that
                // already holds the new appSettings and neither write undoes the other.
                config.Save();

                //Now update the configuration file
                var doc = new XmlDocument();
                var configFileName = $"{fileName}.config";
                doc.Load(configFileName);

                // NHibernate configuration section inside the exe.config file.
                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                // The prefix must map to the section's own xmlns, or the XPath finds no node and
                // Commit throws.
                nsmgr.AddNamespace("hc", "urn:nhibernate-configuration-2.2");
                var node = doc.SelectSingleNode("/configuration/hc:hibernate-configuration/hc:session-factory/hc:property[@name=\"connection.connection_string\"]", nsmgr);
                if (node != null)
                {
                    // NHibernate gets the same connection string as dbConnection.
                    node.InnerText = moduleConnection;
                    doc.Save(configFileName);
                }
                else
                {
                    info = $"Unable to write the connection string in the exe.config file";
                    EventLog.WriteEntry(eventLogSourceName, info, EventLogEntryType.Error);
                    // Throwing here leaves the appSettings change already saved on disk.
                    throw new ArgumentException(info);
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"Exception thrown in ProjectInstaller.Commit: {ex.Message}", EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Overrides Installer.Rollback to undo any custom installation that the Install method may have done.
        /// </summary>
        /// <param name="savedState"></param>
        /// <remarks>You can use the Rollback to delete any event logs if the Commit fails</remarks>
        public override void Rollback(IDictionary savedState)
        {
            try
            {
                base.Rollback(savedState);
                DeleteWindowsGroup("MIVITEC");
                DeleteWindowsGroup("MIVITEC_GUEST");
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"Exception thrown in ProjectInstaller.Rollback: {ex.Message}", EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Overrides Installer.Uninstall to stop the service, remove the log files and the Windows groups.
        /// </summary>
        /// <param name="savedState"></param>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                base.Uninstall(savedState);

                // The service is stopped first so its log files are no longer in use when they are
                // deleted.
                StopService();
                RemoveLogFiles();
                DeleteWindowsGroup("MIVITEC");
                DeleteWindowsGroup("MIVITEC_GUEST");
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown so the uninstall reports failure.
                EventLog.WriteEntry(eventLogSourceName, $"Exception thrown in ProjectInstaller.Uninstall: {ex.Message}", EventLogEntryType.Error);
                throw;
            }
        }

        private void InitializeDatabase()
        {
            var serverMachineName = string.Empty;
            // serverMachineName is filled by DBInstaller and only used for the log entry.
            DBInstaller.InstallCleanDB(dbHostName, userAccountName, "MIVITEC", dbInstanceName, eventLogSourceName, DB_SCHEMA_VERSION, DB_OWNER, out serverMachineName);
            EventLog.WriteEntry(eventLogSourceName, $"Database initialized: {serverMachineName}", EventLogEntryType.Information);
        }

        private void RemoveDatabase(string dbConnectionString)
        {
            try
            {
                DBInstaller.DropDB("MIVITEC", dbConnectionString);
            }
            catch (Exception ex)
            {
                // Do not fail the uninstall if the DB could not be removed.
                EventLog.WriteEntry(eventLogSourceName, $"RemoveDatabase Exception: {ex.Message}", EventLogEntryType.Error);
            }
        }

        private void RemoveLogFiles()
        {
            //Note that "AssemblyPath" contains the full path and executable of CynoTo.exe, but not a trailing '\'
            // So, we need to get the directory (only) and then append the "log" folder to it.
            try
            {
                var dirPath = Path.GetDirectoryName(Context.Parameters["AssemblyPath"]);
                // Matches files whose names contain "log" inside the log subfolder. The folder
                // delete is not recursive, so it fails if anything else remains; every error is
                // ignored so uninstall goes on.
                var files = Directory.GetFiles(dirPath, $"log{Path.DirectorySeparatorChar}*log*");

                foreach (var file in files)
                {
                    File.Delete(file);
                }
                Directory.Delete($"{dirPath}{Path.DirectorySeparatorChar}log");
            }
            catch (Exception) //IGNORED
            {
                
            }
        }

        private void StartService()
        {
            var service = new ServiceController
            {
                MachineName = ".",
                ServiceName = serviceName
            };

            // Only a stopped service is started; the wait throws a timeout exception if it is not
            // running within one minute.
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 1, 0));
                EventLog.WriteEntry(eventLogSourceName, $"{serviceName} has been started.");
            }
        }

        private void StopService()
        {
            var service = new ServiceController
            {
                MachineName = ".",
                ServiceName = serviceName
            };

            // Any state other than Stopped leads to a stop request, with up to five minutes for it
            // to finish.
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 5, 0));
            }
        }

        public void CreateWindowsGroup(string name)
        {
        }

        public void DeleteWindowsGroup(string name)
        {
        }

        public void AddCurrentUserToGroup(String group)
        {
            try
            {
                WindowsIdentity windBuiltIn = WindowsIdentity.GetCurrent();
                WindowsPrincipal prinBuiltIn = new WindowsPrincipal(windBuiltIn);

                // Returns early when the current user already has the role, so the user is not
                // added twice.
                if (prinBuiltIn.IsInRole("\\" + group))
                    return;

                // get the current running use so that this user can be added to the MIVITEC user group being created
                string user = WindowsIdentity.GetCurrent().Name;

                //if the user name is something link TEST-VM-WIN7\Administrator, then get the box name first
                var path =
                    user.IndexOf('\\') > 0
                        ? $"WinNT://{user.Substring(0, user.IndexOf('\\'))}/{user.Substring(user.IndexOf('\\') + 1, user.Length - (user.IndexOf('\\') + 1))}"
                        : $"WinNT://{user}";

                using (var dirEntry = new DirectoryEntry($"WinNT://{Environment.MachineName}/{group},group"))
                {
                    dirEntry.Invoke("Add", path);
                    dirEntry.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"AddUserToGroup Exception: {ex.Message}", EventLogEntryType.Error);
                // Errors are logged and rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
