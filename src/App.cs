/*
 * Where the program lives: its folder holds crash.log, the settings, the statistics, the core and
 * its config. Lock keeps one copy of each start mode running where a named mutex only holds inside
 * one process (Mono).
 */
using System;
using System.IO;

namespace NorviZa
{
    static class App
    {
        public static string Base = AppDomain.CurrentDomain.BaseDirectory;

        static FileStream held;

        /// <summary>
        /// Takes a lock on a file named after the mutex in the temporary folder and holds it for the
        /// life of the process; false when another process holds it.
        /// </summary>
        public static bool Lock(string name)
        {
            FileStream fs = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try { fs.Lock(0, 1); }
            catch (IOException) { fs.Dispose(); return false; }
            held = fs;
            return true;
        }
    }
}
