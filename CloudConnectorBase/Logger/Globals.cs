/*
 * Holds process-wide settings: log and local storage folders under the common application data
 * folder, plus a log flag and a date format that InitConfig fills from the settings file.
 */
using System;

namespace CloudConnectorBase.Logger
{
    public static class Globals
    {
        public static string DateFormat = "";
        public static bool Log = false;
        public static string LogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DaltaFen\\log";
        public static string LocalStoragePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DaltaFen\\";
    }
}
