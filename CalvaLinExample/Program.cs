/*
 * Turns four or more arguments into the index's settings, wires a console logger, builds the index
 * and starts its watchers, then prints one result line per remaining path. Each catalog path is
 * split into its folder and file name, the index folder is made absolute, and CloudURI is added
 * only when the environment supplies it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalvaLin;
using CalvaLin.Context;

namespace CalvaLinExample
{
    /// <summary>
    /// Does the host's part (the file-manager shell extension is not here): settings, logger,
    /// index rebuild and watchers, then one look-up per path.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Writes to standard error, so standard output carries only the usage text and the result
        /// lines.
        /// </summary>
        private class ConsoleLogger : ILogger
        {
            public void WriteLog(string message, LogLevel targetLevelLog)
            {
                Console.Error.WriteLine(targetLevelLog + ": " + message);
            }
        }

        private static int Main(string[] args)
        {
            // Four is the least that leaves one path to look up after the two catalogs and the
            // index folder.
            if (args.Length < 4)
            {
                Console.WriteLine("Usage : CalvaLinExample.exe local_catalog.db cdp_catalog.db index_folder path...");
                return 1;
            }

            // Each path is made absolute before splitting, so a bare name such as local.db gets
            // the current directory as its folder.
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "LocalDBPath", Path.GetDirectoryName(Path.GetFullPath(args[0])) },
                { "LocalDBName", Path.GetFileName(args[0]) },
                { "LocalCDPDBPath", Path.GetDirectoryName(Path.GetFullPath(args[1])) },
                { "LocalCDPName", Path.GetFileName(args[1]) },
                { "ShellDBPath", Path.GetFullPath(args[2]) },
            };
            // When the variable is unset or empty, the settings have no CloudURI key at all.
            string cloudURI = Environment.GetEnvironmentVariable("CloudURI");
            if (!String.IsNullOrEmpty(cloudURI))
            {
                settings["CloudURI"] = cloudURI;
            }

            // The logger is set before the other calls so that anything they log goes through it.
            DataShellManagement index = DataShellManagement.GetInstance;
            index.SetLogger(new ConsoleLogger());
            index.InitConfiguration(settings);
            index.SetNotificationUpdate();
            index.UpdateDatabase(true);

            // Paths start at args[3]; a result reads like "a.txt exists=True upToDate=False", with
            // upToDate printed as null when it has no value.
            for (int i = 3; i < args.Length; i++)
            {
                bool? upToDate;
                bool exists = index.FileOrFolderExists(new FileInfo(Path.GetFullPath(args[i])), out upToDate);
                Console.WriteLine(args[i] + " exists=" + exists + " upToDate=" + (upToDate.HasValue ? upToDate.ToString() : "null"));
            }

            // The exit code is 0 whatever the look-ups found.
            return 0;
        }
    }
}
