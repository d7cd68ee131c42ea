/*
 * Turns two application settings, lists separated by commas, semicolons or spaces, into lowercase
 * arrays and sets of process file names. SessionManager uses the before-update names to recognise
 * running processes by lowercased file name. It uses the after-update names to choose which
 * programs to start again. Each property reads the setting again on every access.
 */
using System;
using System.Collections.Generic;
using Settings = SyncUpdateService.Properties.Settings;

namespace SyncUpdateService
{
    internal class SyncUserProcessInfo
    {
        /// <summary>
        /// For example, a setting of A.exe;B.exe gives ["a.exe","b.exe"].
        /// </summary>
        public static string[] NamesBeforeUpdate
        {
            get
            {
                // Caller is expected to convert to whatever is convenient
                return Settings.Default.SyncUserProcessNamesBeforeUpdate.ToLower().Split(new char[] { ' ', ',', ';' });
            }
        }
        public static string[] NamesAfterUpdate
        {
            get
            {
                // Caller is expected to convert to whatever is convenient
                return Settings.Default.SyncUserProcessNamesAfterUpdate.ToLower().Split(new char[] { ' ', ',', ';' });
            }
        }

        /// <summary>
        /// Builds a new set on every call; repeated names collapse to one entry.
        /// </summary>
        public static HashSet<string> NamesBeforeUpdateHashSet
        {
            get
            {
                HashSet<string> names = new HashSet<string>();

                foreach (string name in NamesBeforeUpdate)
                {
                    names.Add(name);
                }
                return names;
            }
        }

        public static HashSet<string> NamesAfterUpdateHashSet
        {
            get
            {
                HashSet<string> names = new HashSet<string>();

                foreach (string name in NamesAfterUpdate)
                {
                    names.Add(name);
                }
                return names;
            }
        }
    }
}
