/*
 * Hosts a WCF service over net.tcp inside a Windows service process. Main sets the working
 * directory and hands control to the service runtime. OnStart builds and opens the host, attaches
 * unhandled-exception logging and starts the task supervisor, and OnStop shuts the tasks down
 * before closing the host. serviceHost2 is the shared state, and null means no host has been set
 * up. A failure in start or stop is written to the event log and followed by HardStop, which asks
 * the runtime to stop the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;

using LocksmithBusinessLogic.LocksmithService;

namespace LocksmithService
{
    /// <summary>
    ///		Summary description for LocksmithWindowsService.
    /// </summary>
    public class LocksmithWindowsService : ServiceBase
    {
        /// <summary>
        /// Serves both as the service name and as the event log source for every entry written
        /// here.
        /// </summary>
        private const string eventLogSourceName = "Print Fleet Guardian";
        /// <summary>
        /// Created in SetupTcpHost2; OnStart, OnStop and Dispose all branch on whether it is null.
        /// </summary>
        public ServiceHost serviceHost2 = null;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public static void Main()
        {
            try
            {
                // The service control manager does not start a service in its install folder, so
                // this makes relative paths resolve against the executable's directory.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                // ServiceBase.Run blocks until the service stops, so the handlers below also cover
                // failures during the service's lifetime that escape to this thread.
                Run(new LocksmithWindowsService());
            }
            catch (ApplicationException ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"OnMain() Error.\n{ex}", EventLogEntryType.Error);
            }
            catch (SystemException ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"OnMain() Error.\n{ex}", EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"OnMain() Error.\n{ex}", EventLogEntryType.Error);
            }
        }

        public LocksmithWindowsService()
        {
            InitializeComponent();
            ServiceName = eventLogSourceName;
            CanStop = true;
            // AutoLog makes ServiceBase write its own start and stop entries to the Application
            // event log.
            AutoLog = true;
        }

        /// <summary>
        ///    This function logs all unhandled exceptions
        /// </summary>
        /// <param name="sender">The App Domain</param>
        /// <param name="args">the Exception args</param>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            var ex = (Exception) args.ExceptionObject;
            EventLog.WriteEntry(eventLogSourceName, $"UnhandledExceptionHandler() error.\n{ex}", EventLogEntryType.Error);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Setup and task initialization run only when no host exists yet; if one is
                // already present, this call just closes it.
                if (serviceHost2 != null)
                {
                    serviceHost2.Close();
                }
                else
                {
                    SetupTcpHost2();
                    AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

                    // Runs after the host setup attempt, whether or not the host managed to open.
                    TaskManager.TaskSupervisor.Instance.Init();
                }
            }
            catch (ApplicationException ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"OnStart() Error.\n{ex}", EventLogEntryType.Error);
                // Stops the service so that a start failure does not leave it marked as running.
                HardStop();
            }
            catch (SystemException ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"OnStart() Error.\n{ex}", EventLogEntryType.Error);
                HardStop();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"OnStart() Error.\n{ex}", EventLogEntryType.Error);
                HardStop();
            }
        }

        protected override void OnStop()
        {
            try
            {
                if (serviceHost2 != null)
                {
                    // Tasks are shut down before the host closes; both steps are skipped when no
                    // host was ever created.
                    TaskManager.TaskSupervisor.Instance.ShutdownAll();
                    serviceHost2.Close();
                }
            }
            catch (ApplicationException ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"OnStop() Error.\n{ex}", EventLogEntryType.Error);
                HardStop();
            }
            catch (SystemException ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"OnStop() Error.\n{ex}", EventLogEntryType.Error);
                HardStop();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"OnStop() Error.\n{ex}", EventLogEntryType.Error);
                HardStop();
            }
        }

        private void HardStop()
        {
            try
            {
                // Stop goes through ServiceBase, which calls OnStop. A failure here is logged with
                // the inner exception's message when there is one, otherwise with the exception's
                // own message.
                Stop();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"HardStop() Error.\n{(ex.InnerException ?? ex).Message}", EventLogEntryType.Error);
            }
        }

        protected void SetupTcpHost2()
        {
            try
            {
                // The endpoint address is fixed to port 8003 on localhost.
                var baseAddress = new Uri("net.tcp://localhost:8003/LocksmithService/");

                // tcp
                var serviceBinding = CreateTcpBinding();
                // This replaces the StrongWildcard mode set in CreateTcpBinding, so the host name
                // in an incoming request must match the address exactly.
                serviceBinding.HostNameComparisonMode = HostNameComparisonMode.Exact;
                serviceHost2 = new ServiceHost(typeof(LocksmithBusinessLogic.LocksmithService.LocksmithService));
                serviceHost2.AddServiceEndpoint(typeof(ILocksmithService), serviceBinding, baseAddress);

                //Grant permissions
                ServiceAuthorizationBehavior authBehavior = serviceHost2.Description.Behaviors.Find<ServiceAuthorizationBehavior>();
                // Every call passes through AuthorizationManager.CheckAccessCore before dispatch.
                // UseWindowsGroups makes role checks use the caller's Windows groups.
                authBehavior.ServiceAuthorizationManager = new AuthorizationManager();
                authBehavior.PrincipalPermissionMode = PrincipalPermissionMode.UseWindowsGroups;

                // Check to see if the operation behavior was already added
                var serviceBehavior = serviceHost2.Description.Behaviors.Find<DataContractSerializerOperationBehavior>();
                // Either branch sets the limit to 1,000,000 items. The else branch relies on
                // ServiceHost having placed a ServiceBehaviorAttribute in the description, which
                // it adds when the service type declares none.
                if (serviceBehavior != null)
                {
                    // If it was, update its MaxItemsInObjectGraph property
                    serviceBehavior.MaxItemsInObjectGraph = 1000000;
                }
                else
                {
                    // Otherwise, set the value on the service behavior
                    var ba = serviceHost2.Description.Behaviors.Find<ServiceBehaviorAttribute>();
                    ba.MaxItemsInObjectGraph = 1000000;
                }
                // With TimeSpan.MaxValue, Open waits without a time limit. Any failure falls to
                // the catch below, which logs it without rethrowing, so OnStart still goes on to
                // initialize tasks.
                serviceHost2.Open(TimeSpan.MaxValue);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(eventLogSourceName, $"SetupTcpHost2() Error.\n{ex}", EventLogEntryType.Error);
            }
        }

        private static WSHttpBinding CreateHttpBinding()
        {
            // Uses message security and MTOM encoding, turns reliable sessions off, and caps sizes
            // at 1048576 (1024 × 1024 bytes, or 1 MiB).
            var binding = new WSHttpBinding
            {
                CloseTimeout = TimeSpan.FromMinutes(1),
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                Name = "LocksmithHttpEndpoint",
                MessageEncoding = WSMessageEncoding.Mtom,
                MaxReceivedMessageSize = 1048576,
                ReaderQuotas =
                {
                    MaxArrayLength = 1048576,
                    MaxBytesPerRead = 1048576,
                    MaxDepth = 32,
                    MaxNameTableCharCount = 1048576,
                    MaxStringContentLength = 1048576
                },
                ReliableSession =
                {
                    Enabled = false
                },
                Security =
                {
                    Mode = SecurityMode.Message
                },
                TransactionFlow = false
            };
            return binding;
        }

        public static NetTcpBinding CreateTcpBinding()
        {
            // Uses transport security. MaxReceivedMessageSize is counted in bytes and
            // MaxStringContentLength in characters, so 100000000 is about 95 MiB of message and
            // 100 million characters per string.
            var binding = new NetTcpBinding
            {
                CloseTimeout = TimeSpan.FromMinutes(1),
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                Name = "LocksmithTcpEndpoint",
                Security =
                {
                    Message = {ClientCredentialType = MessageCredentialType.Windows},
                    Mode = SecurityMode.Transport
                },
                MaxReceivedMessageSize = 100000000,
                ReaderQuotas =
                {
                    MaxStringContentLength = 100000000
                }
            };
            return binding;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The container is released only on explicit disposal, while the host is closed on
            // both the disposing and the finalizer path.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            serviceHost2?.Close();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
