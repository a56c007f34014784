using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using System.Resources;


namespace VELSATO
{
    public static class RegistryFncs
    {
        public static List<RegistryKey> EnumerateKeys(RegistryKey regK)
        {
            List<RegistryKey> foundKeys = new List<RegistryKey>();
            foreach (String subKeyName in regK.GetSubKeyNames())
            {
                RegistryKey subKey = RegistryKey.OpenBaseKey(GetRegistryHive(regK), Microsoft.Win32.RegistryView.Default).
                    OpenSubKey(regK.ToString().Replace(GetRegistryHiveReplacement(GetRegistryHive(regK)) + "\\", "") + "\\" + subKeyName);

                Trace.WriteLine("subKeyNames: " + subKey.ToString());

                foundKeys.Add(subKey);
            }
            return foundKeys;
        }

        /// <summary>
        /// Search a given registry key for a subkey holding a specified name with a given value
        /// </summary>
        /// <param name="regK">registry key to search in</param>
        /// <param name="Name">name of the subkey value to search after</param>
        /// <param name="Value">searched value</param>
        /// <returns>the first matching subkey</returns>
        public static RegistryKey SearchSubKeyValue(RegistryKey regK, String Name, String Value)
        {
            RegistryKey foundKey = null;
            Trace.WriteLine("SearchSubKeyValue: " + regK.ToString());

            foreach (String subKeyName in regK.GetSubKeyNames())
            {
                RegistryKey subKey;
                try
                {
                    // start @ toplevel first and from there loop subkeys
                    RegistryHive rHive = GetRegistryHive(regK);
                    String rHivePathRepl = GetRegistryHiveReplacement(rHive);
                    subKey = RegistryKey.OpenBaseKey(rHive, Microsoft.Win32.RegistryView.Default).
                            OpenSubKey(regK.ToString().Replace(rHivePathRepl + "\\", "") + "\\" + subKeyName);
                }
                catch { continue; }
                if (subKey == null)
                    continue;   // removed since GetSubKeyNames

                Trace.WriteLine("subKey: " + subKey.ToString());

                for (int i = 0; i < subKey.GetValueNames().Length; i++)
                {
                    Trace.WriteLine("k.GetValueNames()[i]: " + subKey.GetValueNames()[i]);

                    if (subKey.GetValueNames()[i] == Name)
                    {
                        String text = subKey.GetValue(Name) as String;
                        if (text == Value)
                        {
                            foundKey = subKey;
                            break;
                        }
                    }
                }
                if (foundKey == null)
                {   // only loop subkeys if we have not already found
                    foundKey = SearchSubKeyValue(subKey, Name, Value);
                }
                if (foundKey != subKey)
                {   // only the returned key stays open
                    subKey.Close();
                }
                if (foundKey != null)
                {   // only loop while we have no result
                    break;
                }
            }
            return foundKey;
        }

        /// <summary>
        /// Search a given registry key for a subkey whose path contains a given name fragment
        /// </summary>
        /// <param name="regK">registry key to search in</param>
        /// <param name="NameFragment">fragment of the subkey path to search after</param>
        /// <returns>the first matching subkey</returns>
        public static RegistryKey SearchSubKey(RegistryKey regK, String NameFragment)
        {
            RegistryKey foundKey = null;
            Trace.WriteLine("SearchSubKeyValue: " + regK.ToString());

            foreach (String subKeyName in regK.GetSubKeyNames())
            {
                RegistryKey subKey;
                try
                {
                    // start @ toplevel first and from there loop subkeys
                    RegistryHive rHive = GetRegistryHive(regK);
                    String rHivePathRepl = GetRegistryHiveReplacement(rHive);
                    subKey = RegistryKey.OpenBaseKey(rHive, Microsoft.Win32.RegistryView.Default).
                            OpenSubKey(regK.ToString().Replace(rHivePathRepl + "\\", "") + "\\" + subKeyName);
                }
                catch { continue; }
                if (subKey == null)
                    continue;   // removed since GetSubKeyNames

                Trace.WriteLine("subKey: " + subKey.ToString());

                if (subKey != null && subKey.ToString().Contains(NameFragment))
                {
                    foundKey = subKey;
                    Trace.WriteLine(">>> >>> >>> SUBKEY FOUND: " + subKey.ToString());
                    break;
                }
                if (foundKey == null)
                {   // only loop subkeys if we have not already found
                    foundKey = SearchSubKey(subKey, NameFragment);
                }
                if (foundKey != subKey)
                {   // only the returned key stays open
                    subKey.Close();
                }
                if (foundKey != null)
                {   // only loop while we have no result
                    break;
                }
            }
            return foundKey;
        }

        public static String GetRegistryHiveReplacement(RegistryHive rHive)
        {
            String rep = "";
            switch (rHive)
            {
                case RegistryHive.ClassesRoot:
                    rep = "HKEY_CLASSES_ROOT";
                    break;
                case RegistryHive.CurrentConfig:
                    rep = "HKEY_CURRENT_CONFIG";
                    break;
                case RegistryHive.CurrentUser:
                    rep = "HKEY_CURRENT_USER";
                    break;
                case RegistryHive.DynData:
                    rep = "HKEY_DYN_DATA";
                    break;
                case RegistryHive.LocalMachine:
                    rep = "HKEY_LOCAL_MACHINE";
                    break;
                case RegistryHive.PerformanceData:
                    rep = "HKEY_PERFORMANCE_DATA";
                    break;
                case RegistryHive.Users:
                    rep = "HKEY_USERS";
                    break;
                default:
                    rep = "";
                    break;
            }
            return rep;
        }

        public static RegistryHive GetRegistryHive(RegistryKey regK)
        {
            RegistryHive rHive = RegistryHive.LocalMachine;
            if (regK.ToString().StartsWith(@"HKEY_LOCAL_MACHINE"))
            {
                rHive = RegistryHive.LocalMachine;
            }
            else if (regK.ToString().StartsWith(@"HKEY_CLASSES_ROOT"))
            {
                rHive = RegistryHive.ClassesRoot;
            }
            else if (regK.ToString().StartsWith(@"HKEY_CURRENT_CONFIG"))
            {
                rHive = RegistryHive.CurrentConfig;
            }
            else if (regK.ToString().StartsWith(@"HKEY_CURRENT_USER"))
            {
                rHive = RegistryHive.CurrentUser;
            }
            else if (regK.ToString().StartsWith(@"HKEY_DYN_DATA"))
            {
                rHive = RegistryHive.DynData;
            }
            else if (regK.ToString().StartsWith(@"HKEY_PERFORMANCE_DATA"))
            {
                rHive = RegistryHive.PerformanceData;
            }
            else if (regK.ToString().StartsWith(@"HKEY_USERS"))
            {
                rHive = RegistryHive.Users;
            }
            return rHive;
        }
    }
}
