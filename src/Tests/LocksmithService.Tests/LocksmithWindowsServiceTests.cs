/*
 * Starts LocksmithWindowsService through a subclass that exposes its protected OnStart and OnStop.
 * The test pings it over net.tcp on localhost port 8003, using the service's own binding. It
 * expects the call to fail once the service is stopped.
 */
using System;
using System.ServiceModel;
using LocksmithBusinessLogic.LocksmithService;
using Xunit;

namespace LocksmithService.Tests
{
    public class LocksmithWindowsServiceTests
    {
        private class StartableService : LocksmithWindowsService
        {
            public void Start() => OnStart(new string[0]);
            public void Halt() => OnStop();
        }

        private static string Ping(string message)
        {
            var factory = new ChannelFactory<ILocksmithService>(LocksmithWindowsService.CreateTcpBinding(),
                new EndpointAddress("net.tcp://localhost:8003/LocksmithService/"));
            try
            {
                return factory.CreateChannel().Ping(message);
            }
            finally
            {
                // Abort tears the factory down without a graceful close, which also works after a
                // failed call.
                factory.Abort();
            }
        }

        [Fact]
        public void StartedServiceAnswersPingOverTcpUntilStopped()
        {
            using (var service = new StartableService())
            {
                service.Start();
                // The CRLF message must come back unchanged, since Ping returns its argument.
                Assert.Equal("a\r\nb", Ping("a\r\nb"));

                service.Halt();
                Assert.ThrowsAny<Exception>(() => Ping("after stop"));
            }
        }
    }
}
