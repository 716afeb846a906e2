/*
 * Wraps process exit and Windows service stop and start, logging through DirectoryLogger and
 * turning any exception into a false result instead of letting it escape.
 */
using System;
using System.ServiceProcess;
using CloudConnectorBase.Logger;

namespace CloudConnectorBase.Helpers
{
    public class ServiceHelper
    {
        /// <summary>
        /// Logs the header and text, then ends the process with exit code 1. An empty header
        /// becomes "exiting". The true return is reached only if Exit returns, which it does not
        /// when it succeeds.
        /// </summary>
        public static bool ExitEnvironment(string header = "", string text = "")
        {
            try
            {
                if (header == "")
                {
                    header = "exiting";
                }
                DirectoryLogger.Log(header, text);
                Environment.Exit(1);
                return true;
            }
            catch (Exception ex)
            {
                DirectoryLogger.Log(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the named service and waits up to 15 seconds for Stopped. A timeout from
        /// WaitForStatus lands in the catch and yields false, as does an unknown service name.
        /// </summary>
        public static bool CheckStopService(string name)
        {
            try
            {
                using (ServiceController sc = new ServiceController(name))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(15000);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    DirectoryLogger.Log("exiting");
                    return true;
                }
            }
            catch (Exception ex)
            {
                DirectoryLogger.Log(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Works like CheckStopService but for starting: waits up to 15 seconds for Running and
        /// returns false on any failure, but logs nothing on success.
        /// </summary>
        public static bool StartService(string name)
        {
            try
            {
                using (ServiceController sc = new ServiceController(name))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(15000);
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    return true;
                }
            }
            catch (Exception ex)
            {
                DirectoryLogger.Log(ex.Message);
                return false;
            }
        }
    }
}
