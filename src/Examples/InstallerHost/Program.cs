/*
 * Runs one ProjectInstaller custom action, chosen by the first argument, after copying each later
 * /Key=Value argument into the installer's context parameters. It returns 0 on success. It returns
 * 1 on a usage error, or when the action throws, in which case the exception is printed.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using LocksmithService;

namespace InstallerHost
{
    /// <summary>
    /// Does the setup's part in running one custom action of ProjectInstaller:
    /// InstallerHost.exe &lt;Install|Commit|Rollback|Uninstall&gt; /Key=Value ...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var installer = new ProjectInstaller { Context = new InstallContext() };
            // Starts at 1 because args[0] is the action name. A later duplicate key overwrites an
            // earlier one.
            for (var i = 1; i < args.Length; i++)
            {
                // All leading slashes are trimmed, and the limit of 2 keeps any further '=' in the
                // value: "/Dir=a=b" gives key "Dir" and value "a=b". An argument with no '=' gets
                // an empty value.
                var pair = args[i].TrimStart('/').Split(new[] {'='}, 2);
                installer.Context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }

            try
            {
                // With no arguments this falls through to the usage message.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "Install":
                        // Each run passes a new, empty state Hashtable, so no saved state from an
                        // earlier run reaches this action.
                        installer.Install(new Hashtable());
                        break;
                    case "Commit":
                        installer.Commit(new Hashtable());
                        break;
                    case "Rollback":
                        installer.Rollback(new Hashtable());
                        break;
                    case "Uninstall":
                        installer.Uninstall(new Hashtable());
                        break;
                    default:
                        Console.WriteLine("Usage: InstallerHost.exe <Install|Commit|Rollback|Uninstall> /Key=Value ...");
                        return 1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 1;
            }
        }
    }
}
