/*
 * Rechecks the licence once a day for the life of the process and exits the process if the
 * licensing API returns anything other than OK. The state lives in static fields, so a later call
 * to Main replaces the email and key that every check uses.
 */
using System;
using System.Net;
using System.Timers;
using CloudConnectorBase.Helpers;

namespace CloudConnectorBase.Service
{
    public class ValidateLicenceTimer
    {
        private static System.Timers.Timer timer;
        private static string service;
        private static string email;
        private static string key;
        /// <summary>
        /// validate the licence once per day
        /// </summary>
        /// <param name="s">service name. For example: MiledexDemoserv</param>
        /// <param name="e">email</param>
        /// <param name="k">key</param>
        public static void Main(string s, string e, string k)
        {
            service = s;
            email = e;
            key = k;
            // One day is 86,400,000 milliseconds, within the Timer's allowed range. The first
            // check runs one day after Main, not at once.
            timer = new System.Timers.Timer(TimeSpan.FromDays(1).TotalMilliseconds);
            timer.Elapsed += ValidateLicence;
            timer.AutoReset = true;
            timer.Enabled = true;
            GC.KeepAlive(timer);
        }

        private static void ValidateLicence(Object source, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread from the timer, where System.Timers.Timer swallows any
            // exception the handler throws.
            var keyValidation = LicenceHelper.Update(email, key, LicenceHelper.ActionType.Validate);
            if (keyValidation.StatusCode != System.Net.HttpStatusCode.OK)
            {
                ServiceHelper.ExitEnvironment("service closed", "licence was not validated. Email: " + email);
            }
        }
    }
}
