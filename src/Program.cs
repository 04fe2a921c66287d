/*
 * Detects the bitness of the installed Office from the registry, downloads the matching plugin
 * setup from the configured server, silently uninstalls any existing plugin entry and then runs
 * the downloaded setup. The static platform field links the steps, so GetPlatform must run before
 * DownloadInstaller. Any failure is shown in a message box, and the downloaded file is always
 * deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Installer
{
    class Program
    {
        private const String INSTALLER_PATH = "lexin.exe";
        private const String PLUGIN_DISPLAY_NAME = "Fenrito Plugin Desenvolvedor Office";
        private const String X64 = "x64";
        private const String X86 = "x86";

        /// <summary>
        /// Holds the registry value found by GetPlatform; only the exact strings "x86" and "x64"
        /// let the download go ahead.
        /// </summary>
        private static String platform;

        private static void DownloadInstaller()
        {
            String url;

            // Comparison is exact and case-sensitive, so a null, blank or differently cased value
            // ends up in the throw below.
            if (platform == X86)
            {
                url = ConfigurationManager.AppSettings["DownloadServer"] + "/office-plugin/stable/setup.exe";
            }
            else if (platform == X64)
            {
                url = ConfigurationManager.AppSettings["DownloadServer"] + "/office-plugin/stable64/setup.exe";
            }
            else
            {
                throw new Exception("Error detecting Office installation.");
            }

            using (var client = new WebClient())
            {
                // A relative path, so the file lands in the current working directory, where Main
                // later runs and deletes it.
                client.DownloadFile(url, INSTALLER_PATH);
            }
        }

        private static void GetPlatform()
        {
            // The Click-to-Run value is read first through the 32-bit registry view, then through
            // the 64-bit view, because a process sees only one view by default.
            platform = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(@"Software\Microsoft\Office\ClickToRun\Configuration")?.GetValue("Platform")?.ToString();
            if (string.IsNullOrWhiteSpace(platform))
            {
                platform = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"Software\Microsoft\Office\ClickToRun\Configuration")?.GetValue("Platform")?.ToString();
            }

            // Fallback for non-Click-to-Run installs: it tries Outlook keys 10.0 through 16.0 in
            // both views and stops at the first non-blank Bitness.
            for (int version = 10; version < 17 && string.IsNullOrWhiteSpace(platform); version += 1)
            {
                platform = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"Software\Microsoft\Office\" + version + @".0\Outlook")?.GetValue("Bitness")?.ToString();
                if (string.IsNullOrWhiteSpace(platform))
                {
                    platform = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                        .OpenSubKey(@"Software\Microsoft\Office\" + version + @".0\Outlook")?.GetValue("Bitness")?.ToString();
                }
            }
        }

        /// <summary>
        /// Joins space-split pieces until the unquoted text names an existing file. For
        /// "\"C:\Program Files\a.exe\" /u x", it stops after the second piece, giving C:\Program
        /// Files\a.exe with arguments " /u x". The removal length counts the quotes.
        /// </summary>
        private static Tuple<String, String> GetUninstallCommandAndArgs(String uninstall_string)
        {
            String[] segments = uninstall_string.Split(' ');
            String filename = "";
            foreach (String segment in segments)
            {
                filename += segment;
                if (File.Exists(filename.Trim('"')))
                {
                    break;
                }
                filename += " ";
            }
            return new Tuple<string, string>(filename.Trim('"'), uninstall_string.Remove(0, filename.Length));
        }

        static void Main(string[] args)
        {
            try
            {
                GetPlatform();
                DownloadInstaller();
                RemoveLexin();
                // Waiting here keeps the finally block from deleting the setup while it still
                // runs.
                Process.Start(INSTALLER_PATH).WaitForExit();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
            finally
            {
                // File.Delete does not throw when the file is missing, so this also works when the
                // download failed.
                File.Delete(INSTALLER_PATH);
            }
        }

        private static void RemoveLexin()
        {
            String vstoExePath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VSTO Runtime Setup\v4")?.GetValue("InstallerPath")?.ToString();
            // A missing VSTO runtime registration aborts before anything is uninstalled or
            // installed.
            if (String.IsNullOrWhiteSpace(vstoExePath))
            {
                throw new Exception("Could not find vsto installer.");
            }

            RegistryKey key = Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");


            String uninstall_string = "";
            foreach (String keyName in key?.GetSubKeyNames() ?? new String[0])
            {
                RegistryKey subkey = key.OpenSubKey(keyName);

                // When several entries match, the last one read wins.
                if (subkey.GetValue("DisplayName")?.ToString() == PLUGIN_DISPLAY_NAME)
                {
                    uninstall_string = subkey.GetValue("UninstallString")?.ToString();
                }
                subkey.Close();
            }
            key?.Close();

            if (string.IsNullOrWhiteSpace(uninstall_string))
            {
                // No installed plugin means there is nothing to remove, and installation goes on.
                return;
            }

            Tuple<String, String> command_args = GetUninstallCommandAndArgs(uninstall_string);
            // The added /s asks for a silent run, and waiting ensures the old plugin is gone
            // before the new setup starts.
            Process.Start(command_args.Item1, command_args.Item2 + " /s").WaitForExit();
        }
    }
}
