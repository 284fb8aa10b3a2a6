/*
 * Holds the application's constants and a per-user machine identifier that is created on first
 * use. MachineID reads a value under a current-user registry key, and when it is absent it creates
 * the key and stores a new GUID. The result is cached in a static field, so later reads skip the
 * registry.
 */
using System;
using System.Net.Mail;
using Microsoft.Win32;

namespace EasiNote.Server
{
    public static class AppInfo
    {
        public const string ContactUsUrl = "http://bbs.velsatec.example";
        public const string CopyRight = "Copyright © 2011-2016 Guangzhou Midaro Electronics Co.,Ltd, All Rights Reserved.";
        public const string CopyrightCh = "视睿科技版权所有，未经许可禁止商用";
        public const string AppKey = "YOUR_APP_KEY";
        public const string ProductName = "EasiNote";
        public static readonly string Version;
        public const string CompanyWebsite = "www.velsatec.example";
        public static readonly string VelsatecClassProductName = "VelsatecClass";
        public const string VelsatecClassServerName = "swscserver";
        public const string VkeName = "EasiVke";
        public const string UpdaterName = "VelsatecUpdate_EN3";
        /// <summary>
        /// Passed as the mutex name in App.OnStartup, so every copy of the server contends for this
        /// one name.
        /// </summary>
        public const string EasiNoteServerName = "swenserver";
        public const string Company = "Guangzhou Midaro Electronics Co.";
        public const string Brand = "Velsatec";

        public static SmtpClient SmtpClient { get; private set; }

        private const string SoftwarePath = "Software\\Velsatec\\EasiNote";
        private static string _machineID;
        private const string MachineKeyName = "MachineID";

        public static string MachineID
        {
            get
            {
                if (_machineID != null)
                {
                    return _machineID;
                }
                try
                {
                    // The key is opened writable so that a missing value can be written back
                    // through the same handle.
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(SoftwarePath, true);
                    _machineID = (string)key?.GetValue(MachineKeyName, null);
                    if (_machineID == null)
                    {
                        if (key == null)
                        {
                            key = Registry.CurrentUser.CreateSubKey(SoftwarePath);
                        }
                        // The "N" format gives 32 hex digits without hyphens, upper-cased here
                        // before it is stored.
                        _machineID = Guid.NewGuid().ToString("N").ToUpperInvariant();
                        key?.SetValue(MachineKeyName, _machineID);
                    }
                    key?.Close();
                }
                catch (System.Security.SecurityException)
                {
                    // Only SecurityException is caught here; an ID already read is kept, otherwise
                    // the fixed fallback text is cached and returned on every later read.
                    if (_machineID == null)
                    {
                        _machineID = "UnKnownMachine";
                    }
                }
                return _machineID;
            }
        }
    }

}
