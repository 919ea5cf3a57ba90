using System;
using System.ServiceProcess;

namespace ADeLe
{
    public static class AppVPackageInfo
    {
        /// <summary>
        /// True when the App-V client's service is there and not disabled
        /// </summary>
        public static bool isAppVInstalled()
        {
            try
            {
                // StartType throws when no service has this name. A stopped service that isn't
                // disabled still counts.
                using (ServiceController service = new ServiceController("AppVClient"))
                    return service.StartType != ServiceStartMode.Disabled;
            }
            catch (InvalidOperationException)
            {
                return false;   //No such service
            }
        }
    }
}
