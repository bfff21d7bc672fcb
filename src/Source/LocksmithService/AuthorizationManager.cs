using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace LocksmithService
{
    /// <summary>
    /// This class will filter the calls from external sources. Only allow calls from
    /// localhost and users in the MIVITEC user group.
    /// </summary>
    class AuthorizationManager : ServiceAuthorizationManager
    {
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            // Loopback callers are let through before any identity check, so a local client needs
            // no group membership.
            var prop = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

            if (prop != null)
            {
                var address = prop.Address;
                var ip = IPAddress.Parse(address);
                if (IPAddress.IsLoopback(ip))
                    return true;
            }

            // Access Check.
            var principal = new WindowsPrincipal(operationContext.ServiceSecurityContext.WindowsIdentity);

            if (!principal.Identity.IsAuthenticated)
                return false;
                       
            // Remote callers must be authenticated and in either the local Administrators group or
            // the MIVITEC role.
            return principal.IsInRole(WindowsBuiltInRole.Administrator)
                || principal.IsInRole("MIVITEC");
        }
    }
}
