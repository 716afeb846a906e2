/*
 * Checks the logger, the licence call and the service's start-up by reading what each step adds to
 * today's log file. The start-up checks run the built service assembly under mono-service as a
 * separate process, take the log's length before it starts, and return only the text written after
 * that offset.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using CloudConnectorBase.Helpers;
using CloudConnectorBase.Logger;
using MSAD;
using Xunit;

namespace Tests
{
    public class BaseTests
    {
        /// <summary>
        /// Returns an empty string when nothing has been logged today, so its Length is always a
        /// usable starting offset.
        /// </summary>
        private static string TodaysLog()
        {
            var path = Globals.LogFilePath + "\\log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void DirectoryLoggerWritesTheDaysFileAndDeletesOldOnes()
        {
            Directory.CreateDirectory(Globals.LogFilePath);
            var old = Globals.LogFilePath + "\\log_old.txt";
            File.WriteAllText(old, "");
            // The test expects a file last accessed eight days ago to be removed when the logger
            // writes.
            File.SetLastAccessTime(old, DateTime.Now.AddDays(-8));
            // The Guid makes the header unique, so an entry from an earlier run can't satisfy the
            // Contains check.
            var header = "test entry " + Guid.NewGuid();
            DirectoryLogger.Log(header, "text");
            Assert.Contains(header, TodaysLog());
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void LicenceServerThatCannotBeReachedDoesNotValidate()
        {
            var response = LicenceHelper.Update("someone@test.local", "key", LicenceHelper.ActionType.Validate);
            // Only the status code is checked: any answer other than OK passes.
            Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
        }

        /// <summary>
        /// Starts the service as README does and returns what it added to the log once it exits, or
        /// once it has logged stopWhenLogged (up to 20 seconds) and been stopped.
        /// </summary>
        private static string StartService(string stopWhenLogged = null)
        {
            // Text before this offset belongs to earlier runs; Substring(before) later gives only
            // this start's entries.
            var before = TodaysLog().Length;
            var lockFile = Path.GetTempFileName();
            // GetTempFileName creates the file; deleting it leaves an unused path where
            // mono-service writes its process id.
            File.Delete(lockFile);
            var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} -n:CmaMsadServ --no-daemon \"{typeof(MsadService).Assembly.Location}\"") { UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                if (stopWhenLogged != null)
                {
                    var watch = Stopwatch.StartNew();
                    // Polls every 200 ms; after 20 seconds it stops waiting and sends the stop
                    // signal anyway.
                    while (!TodaysLog().Substring(before).Contains(stopWhenLogged) && watch.Elapsed < TimeSpan.FromSeconds(20))
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                    // SIGTERM goes to the process id read from the lock file, so that file must
                    // exist by now or ReadAllText throws.
                    Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                }
                // A service still running after 60 seconds fails the test here.
                Assert.True(process.WaitForExit(60000));
            }
            File.Delete(lockFile);
            return TodaysLog().Substring(before);
        }

        [Fact]
        public void ServiceStartExitsWithoutSettingsOrAValidLicenceAndLogsAFailedStart()
        {
            Directory.CreateDirectory(Globals.LocalStoragePath);
            var settings = Globals.LocalStoragePath + "msad_settings.json";
            File.Delete(settings);
            // Each start changes one thing in the settings and expects the message for the first
            // check that fails: no file, then no email, then a licence that isn't validated.
            Assert.Contains("exiting service, settings file not found", StartService());

            File.WriteAllText(settings, "{ \"key\": \"key\" }");
            try
            {
                Assert.Contains("email setting doesn't exist", StartService());
                File.WriteAllText(settings, "{ \"log\": false, \"email\": \"someone@test.local\", \"key\": \"key\" }");
                Assert.Contains("licence was not validated", StartService());
                // A settings file cut short fails before the host is built; the service logs it and
                // keeps trying, so it is stopped once the error is in the log.
                File.WriteAllText(settings, "{ \"email\": ");
                Assert.Contains("Error on service start:", StartService("Error on service start:"));
            }
            finally
            {
                // Removing the settings afterwards means later starts again find no file.
                File.Delete(settings);
            }
        }
    }
}
