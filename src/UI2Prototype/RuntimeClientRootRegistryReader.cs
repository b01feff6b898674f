/*
 * Reads, without writing, where the launcher says the game and the launcher itself are installed:
 * the InstallLocation of their uninstall entries (the game is GcGame_0.2001086, the launcher
 * GameCenter) for the current user and the machine, in the 64-bit and 32-bit registry views.
 * A key that is missing or cannot be read adds nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Bribetro.LostArkManager.Startup
{
    internal sealed class RuntimeClientRootRegistryReader : IClientRootRegistryReader
    {
        private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string GameKey = UninstallRoot + "GcGame_0.2001086";
        private const string LauncherKey = UninstallRoot + "GameCenter";

        /// <summary>
        /// Values come back as written, in the order current user then machine, 64-bit view then
        /// 32-bit view; the same folder may appear more than once.
        /// </summary>
        public ClientRootRegistrySnapshot Read()
        {
            var snapshot = new ClientRootRegistrySnapshot();
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    AddInstallLocation(snapshot.LostArkInstallLocations, hive, view, GameKey);
                    AddInstallLocation(snapshot.LauncherInstallLocations, hive, view, LauncherKey);
                }
            }
            return snapshot;
        }

        private static void AddInstallLocation(List<string> locations, RegistryHive hive, RegistryView view, string subKey)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(subKey, false))
                {
                    string value = key == null ? null : key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(value)) locations.Add(value);
                }
            }
            catch (SecurityException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
