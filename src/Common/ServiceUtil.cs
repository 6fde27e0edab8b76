/*
 * Thin wrappers over ServiceController that check, start and stop a Windows service by name. The
 * existence check goes through Utility.ServiceExists, which gives false instead of throwing.
 */
using System.ServiceProcess;

namespace DALRITRO.Common
{
    public static class ServiceUtil
    {
        public static bool ServiceIsExisted(string serviceName)
        {
            return Utility.ServiceExists(serviceName);
        }

        public static bool IsRun(string serviceName)
        {
            // Reading Status of a service that is not installed throws, so call ServiceIsExisted
            // first.
            using (ServiceController controller = new ServiceController(serviceName))
            {
                return controller.Status == ServiceControllerStatus.Running;
            }
        }

        public static void StarService(string serviceName)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                // Start throws when the service is already running, so check IsRun first.
                // WaitForStatus has no timeout and blocks until the service reports Running.
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running);
            }
        }

        public static void StopService(string serviceName)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                // Stop throws when the service is not running. The wait has no timeout and blocks
                // until the service reports Stopped.
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped);
            }
        }
    }
}
