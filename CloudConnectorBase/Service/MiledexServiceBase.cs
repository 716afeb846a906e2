/*
 * Base for Windows services that host a Service Bus relay endpoint. OnStart launches StartHost,
 * whose background task loads the settings and licence, builds and opens the host, starts the
 * health job, then blocks on CompletedEvent until OnStop sets it. Any exception in that sequence
 * closes the host, waits 30 seconds and starts a fresh attempt. Subclasses supply ShortName and
 * Config, and InitConfig writes Config.EndPoint before the host reads it.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using CloudConnectorBase.Abstract;
using CloudConnectorBase.Helpers;
using CloudConnectorBase.HealthMonitor;
using CloudConnectorBase.Logger;
using CloudConnectorBase.Model;
using MiledexHelpers.StringHelpers;
using MiledexHelpers.DataConversionHelpers;
using Newtonsoft.Json.Linq;

namespace CloudConnectorBase.Service
{
    public abstract class MiledexServiceBase : ServiceBase
    {
        /// <summary>
        /// ShortName names the settings and app-key files. With its first letter upper-cased and
        /// the rest lower-cased, it also forms the service name passed to the licence timer. It
        /// must not be empty, because First() would throw.
        /// </summary>
        protected abstract string ShortName { get; set; }
        protected abstract ServiceBusHostConfig Config { get; set; }
        protected virtual IServiceBusHost SbHost { get; set; }

        protected bool KeepRunning = true;
        /// <summary>
        /// Starts unset, so the start task blocks after opening the host. Once OnStop sets it, it
        /// stays set, and any later WaitOne returns at once.
        /// </summary>
        protected ManualResetEvent CompletedEvent = new ManualResetEvent(false);

        protected virtual void StartHost()
        {
            var startTask = Task.Run(() =>
                {
                    try
                    {
                        // InitConfig must run before the host is built, because the host
                        // constructor reads Config.EndPoint to form the relay address.
                        InitConfig();
                        SbHost = new MiledexServiceBusHost(Config);
                        SbHost.OpenHost();

                        //Start health montoring jobs
                        var jobManager = new JobManager();
                        jobManager.StartHealthWatch(SbHost);

                        // Holds this pool thread for the life of the service. The host and the
                        // health job run on their own threads.
                        CompletedEvent.WaitOne();
                    }
                    catch (Exception ex)
                    {
                        // If the failure came before the host was built, SbHost is still null or
                        // left over from an earlier attempt.
                        SbHost?.CloseHost();
                        DirectoryLogger.Log("Error on service start:", ex.ToString());
                        // Retries by starting a new task after a pause, with no limit on attempts.
                        Thread.Sleep(TimeSpan.FromSeconds(30));
                        StartHost();
                    }
                }
            );
            // In an interactive run, StartHost waits up to 30 seconds for the first attempt before
            // returning. As a service, it returns without waiting.
            if (Environment.UserInteractive)
            {
                startTask.Wait(TimeSpan.FromSeconds(30));
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // StartHost only queues the task, so this catch sees only errors from queuing it.
                // Failures inside the task go to the task's own catch.
                StartHost();
            }
            catch (Exception ex)
            {
                DirectoryLogger.Log("Error on service configuration", ex.ToString());
            }
        }

        protected override void OnStop()
        {
            try
            {
                // SbHost is still null if the stop arrives before the start task has built the
                // host.
                SbHost?.CloseHost();
            }
            catch (Exception ex)
            {
                DirectoryLogger.Log("Error on service stop", ex.ToString());
            }
            finally
            {
                KeepRunning = false;
                CompletedEvent.Set();
            }
        }

        protected virtual void InitConfig()
        {
            // Same folder as Globals.LocalStoragePath, without the trailing backslash.
            var dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DaltaFen";
            if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
            // Example: ShortName "DEMO" gives "Demo".
            var serviceName = ShortName.First().ToString().ToUpper()+ShortName.ToLower().Substring(1);
            if (File.Exists(dataFolder + "\\" + ShortName + "_settings.json"))
            {
                var jsonObject = JObject.Parse(File.ReadAllText(dataFolder + "\\" + ShortName + "_settings.json"));

                // ExitEnvironment ends the process, so a missing or blank email or key stops the
                // service here and never reaches the licence call.
                if (jsonObject["email"] == null || String.IsNullOrWhiteSpace((string)jsonObject["email"]))
                {
                    ServiceHelper.ExitEnvironment("service closed", "email setting doesn't exist");
                }
                if (jsonObject["key"] == null || String.IsNullOrWhiteSpace((string)jsonObject["key"]))
                {
                    ServiceHelper.ExitEnvironment("service closed", "key setting doesn't exist");
                }

                var email = (string)jsonObject["email"];
                var key = (string)jsonObject["key"];
                // The licence is checked against the remote API once at startup. Any status other
                // than OK, including a request that failed outright, exits the process.
                var keyValidation = LicenceHelper.Update(email, key, LicenceHelper.ActionType.Validate);

                if (keyValidation.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    ServiceHelper.ExitEnvironment("service closed", "licence was not validated. Email: " + email);
                }

                // Starts the daily recheck with the same email and key, e.g. service name
                // "MiledexDemoServ".
                ValidateLicenceTimer.Main("Miledex" + serviceName + "Serv", email, key);


                if (jsonObject["log"] != null)
                {
                    // A value that cannot convert to a boolean throws here, which sends the start
                    // task into its retry path.
                    Globals.Log = (bool)jsonObject["log"];
                }

                if (jsonObject["dateformat"] != null)
                {
                    Globals.DateFormat = (string)jsonObject["dateformat"];
                }
            }
            else
            {
                // Without a settings file, the process ends before the app key is read.
                ServiceHelper.ExitEnvironment("exiting service, settings file not found");
            }
            // The app key file supplies the relay endpoint path. Because it is created or filled
            // with a generated key and written back, later starts reuse the same endpoint.
            if (File.Exists(dataFolder + "\\" + ShortName + "_appkey.json"))
            {
                DirectoryLogger.Log("AppKey file found");

                var jsonObject = JObject.Parse(File.ReadAllText(dataFolder + "\\" + ShortName + "_appkey.json"));

                if (jsonObject["appKey"] == null || String.IsNullOrWhiteSpace((string)jsonObject["appKey"]))
                {
                    // A missing or blank appKey is replaced along with the install date, and the
                    // file is rewritten with its other fields kept.
                    jsonObject["appKey"] = SimpleTextHasher.GenerateApiKey();
                    jsonObject["dateInstalled"] = WebDateTimeHelper.DateString(DateTime.UtcNow);
                    File.WriteAllText(dataFolder + "\\" + ShortName + "_appkey.json", jsonObject.ToString());
                    DirectoryLogger.Log("App Key wasn't found", "new key generated: " + (string)jsonObject["appKey"]);
                }

                // Config must already be set by the subclass, because the endpoint is assigned on
                // it directly.
                Config.EndPoint = (string)jsonObject["appKey"];
            }
            else
            {
                var jsonObject = new JObject();
                jsonObject["appKey"] = SimpleTextHasher.GenerateApiKey();
                jsonObject["dateInstalled"] = WebDateTimeHelper.DateString(DateTime.UtcNow);
                File.WriteAllText(dataFolder + "\\" + ShortName + "_appkey.json", jsonObject.ToString());
                DirectoryLogger.Log("AppKey file created");

                Config.EndPoint = (string)jsonObject["appKey"];
            }
        }
    }
}
