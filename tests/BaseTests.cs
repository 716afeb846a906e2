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
            File.SetLastAccessTime(old, DateTime.Now.AddDays(-8));
            var header = "test entry " + Guid.NewGuid();
            DirectoryLogger.Log(header, "text");
            Assert.Contains(header, TodaysLog());
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void LicenceServerThatCannotBeReachedDoesNotValidate()
        {
            var response = LicenceHelper.Update("someone@test.local", "key", LicenceHelper.ActionType.Validate);
            Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
        }

        /// <summary>
        /// Starts the service as README does and returns what it added to the log once it exits.
        /// </summary>
        private static string StartService()
        {
            var before = TodaysLog().Length;
            var lockFile = Path.GetTempFileName();
            File.Delete(lockFile);
            var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} -n:CmaMsadServ --no-daemon \"{typeof(MsadService).Assembly.Location}\"") { UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000));
            }
            File.Delete(lockFile);
            return TodaysLog().Substring(before);
        }

        [Fact]
        public void ServiceStartExitsWithoutSettingsOrAValidLicence()
        {
            Directory.CreateDirectory(Globals.LocalStoragePath);
            var settings = Globals.LocalStoragePath + "msad_settings.json";
            File.Delete(settings);
            Assert.Contains("exiting service, settings file not found", StartService());

            File.WriteAllText(settings, "{ \"key\": \"key\" }");
            try
            {
                Assert.Contains("email setting doesn't exist", StartService());
                File.WriteAllText(settings, "{ \"log\": false, \"email\": \"someone@test.local\", \"key\": \"key\" }");
                Assert.Contains("licence was not validated", StartService());
            }
            finally
            {
                File.Delete(settings);
            }
        }
    }
}
