/*
 * Keeps a local SQLite index of file and folder entries, filled from two external SQLite catalogs,
 * and answers whether a given file or folder is listed and up to date. When the index has no
 * match, it falls back to an OLCoreMapperLite lookup. The shared instance must be set up by
 * InitConfiguration, which opens the index connection and builds the schema for a new file;
 * SetNotificationUpdate then puts FileSystemWatchers on the catalog folders. A watcher event for a
 * configured catalog name restarts a background thread that waits ten seconds and runs
 * UpdateDatabase. UpdateDatabase copies the main table to a temporary one, points lookups at the
 * copy, then clears the main table and refills it through ATTACH queries. Defining TRACE keeps the
 * Trace.WriteLine calls compiled in.
 */
#define TRACE

using CalvaLin.Context;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CalvaLin
{
    /// <summary>
    /// Singleton: the constructor is private and the only instance is the static Instance field, so
    /// every caller shares one connection, one watcher list and one rebuild thread.
    /// </summary>
    public class DataShellManagement
    {
        /// <summary>
        /// Main index table, which lookups read between rebuilds. It is also the fallback whenever
        /// fso_updateprogress cannot be read or has no row.
        /// </summary>
        private const string CurrentTable = "filesystemobject";
        /// <summary>
        /// Holds a copy of the main table during a rebuild, and is recorded in fso_updateprogress
        /// as the table to read until the refill ends.
        /// </summary>
        private const string TmpTable = "filesystemobject_tmp";
        /// <summary>
        /// File name of the index. CleanDb and GetFullPath join it to a folder, and the watcher
        /// handlers skip events whose relative name is exactly this string.
        /// </summary>
        private const string ShellDataBase = "DBRShell2.db";
        /// <summary>
        /// Guards the configuration flags, CanUpdate and the whole rebuild. C# locks are re-entrant
        /// for the owning thread, so LaunchUpdate holding it while UpdateDatabase takes it again
        /// does not block.
        /// </summary>
        private static readonly object SyncUpdate = new object();
        /// <summary>
        /// Guards threadDiffUpdate in StartDiffUpdate and StopDiffUpdate, so two watcher events
        /// arriving together cannot both create a thread.
        /// </summary>
        private static readonly object SyncThread = new object();
        /// <summary>
        /// Built when the type is first used. Because the constructor only creates the mapper, no
        /// database is touched until InitConfiguration runs.
        /// </summary>
        private static readonly DataShellManagement Instance = new DataShellManagement();
        /// <summary>
        /// Fallback source for both FileOrFolderExists overloads. It is opened in InitConfiguration
        /// with the same settings dictionary.
        /// </summary>
        private readonly OLCoreMapperLite onlineCoreMapper;
        /// <summary>
        /// The dictionary given to InitConfiguration, kept by reference and extended with the
        /// derived keys LocalFullDBPath, LocalCDPFullDBPath and ShellDBPath. It stays null until
        /// then, and UpdateDatabase throws while it is null.
        /// </summary>
        private Dictionary<string, string> configuration;

        /// <summary>
        /// Long-lived connection used by lookups and by CanUpdate. A rebuild opens its own second
        /// connection to the same file and closes it when done.
        /// </summary>
        private System.Data.SQLite.SQLiteConnection globalSqlC;
        /// <summary>
        /// True while LaunchUpdate is inside UpdateDatabase. All four watcher handlers ignore
        /// events while it is set.
        /// </summary>
        private bool updateDatabaseIsAlreadyLaunch = false;
        private ILogger workLogger;
        private List<FileSystemWatcher> watcherList;
        /// <summary>
        /// Switched to TmpTable during a rebuild and back afterwards. Lookups take their table name
        /// from fso_updateprogress instead.
        /// </summary>
        private string requestTable = CurrentTable;
        /// <summary>
        /// Catalog file names, lowercased and without extension. CheckForUpdate compares event file
        /// names against this list.
        /// </summary>
        private List<string> patternFileCheck;
        /// <summary>
        /// The pending or running rebuild thread, or null. A null value lets StartDiffUpdate create
        /// a new one.
        /// </summary>
        private Thread threadDiffUpdate;
        private DateTime lastUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between unforced rebuilds: 5 seconds, which CanUpdate compares as 0.0833
        /// minutes.
        /// </summary>
        private TimeSpan intervalToUpdate = new TimeSpan(0, 0, 5);
        /// <summary>
        /// Set false at the start of InitConfiguration and true at its end. SetNotificationUpdate
        /// does nothing until it is true.
        /// </summary>
        public bool InitComplete = false;
        /// <summary>
        /// Set by ConfigurationNeedToBeUpdate when a setting changed. The next InitConfiguration
        /// then reuses the open connection, clears the watchers and resets this flag.
        /// </summary>
        public bool UpdateConfigurationInProgess = false;
        /// <summary>
        /// Marks a ConfigurationNeedToBeUpdate call in progress, so an overlapping call returns
        /// false at once.
        /// </summary>
        public bool ConfigurationCheck = false;

        #region ConstructorsDestructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DataShellManagement"/> class. 
        /// </summary>
        private DataShellManagement()
        {
            // Only the mapper is created here; the connection, lists and configuration are set
            // later by InitConfiguration.
            this.onlineCoreMapper = new OLCoreMapperLite();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets singleton instance.
        /// </summary>
        public static DataShellManagement GetInstance
        {
            get
            {
                return Instance;
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Static and independent of configuration: it always targets the default index location,
        /// not a configured ShellDBPath. Every error, such as a locked file, is swallowed, and
        /// nothing is reported back.
        /// </summary>
        public static void CleanDb()
        {
            try
            {
                // Same folder and file name that InitConfiguration uses when ShellDBPath is
                // absent.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "garrolia", ShellDataBase);
                if (File.Exists(path))
                {
                    // The file is renamed before it is deleted. If the delete fails, the index
                    // path is already free and only the ".old" file is left behind; the next
                    // clean removes it first.
                    File.Delete(path + ".old");
                    File.Move(path, path + ".old");
                    File.Delete(path + ".old");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Goes through StartDiffUpdate, so the request is dropped if a rebuild thread is already
        /// pending. Otherwise it runs after the ten-second wait, skips the CanUpdate interval check
        /// and ends with a VACUUM.
        /// </summary>
        public void ForceLaunchUpdate()
        {
            this.StartDiffUpdate(true);
        }

        /// <summary>
        /// Checks the existence of specified item (file or folder) in ApplicationDB.
        /// </summary>
        /// <param name="targetFileOrFolder">The target file or folder.</param>
        /// <returns>True: file or folder found; False otherwise.</returns>
        public bool FileOrFolderExists(FileInfo targetFileOrFolder)
        {
            // Stays 0 on null input or on any failure, so the result then depends only on the
            // mapper.
            int cpt = 0;
            if (targetFileOrFolder != null)
            {
                // {0} becomes the table named in fso_updateprogress, and each §§ becomes a
                // comparison operator. A row matches on drive, on the SHA-1 of the rest of the
                // path, and either on the full name or on the name without extension plus a
                // separate extension. For "report.pdf", @name is "report.pdf", @name2 is "report"
                // and @ext is "pdf", so a row stored with Name "report" and Extension "pdf" also
                // counts.
                string req = @"select count(name) from {0} where lower(drive)=@drive and ((lower(name) §§ @name) OR ((lower(name) §§ @name2) AND (lower(extension) = @ext))) and fullpath=@fullpath";
                // The first three characters of the full path, e.g. "c:\", the same cut that the
                // merge stores in Drive.
                string codeCourantLecteur = targetFileOrFolder.FullName.Substring(0, 3).ToLowerInvariant();
                // The path after the drive, e.g. "docs\report.pdf" for "C:\Docs\Report.pdf". It is
                // hashed before it is compared.
                string codeCourantChemin = string.Empty;
                string name = string.Empty;
                string name2 = string.Empty;
                string ext = string.Empty;
                string tmpRequestTable = string.Empty;
                // While a rebuild runs, this returns filesystemobject_tmp. Lookups therefore read
                // the copy while the main table is cleared and refilled.
                GetRequestTable(this.globalSqlC, out tmpRequestTable);
                try
                {
                    name2 = name = targetFileOrFolder.Name.ToLowerInvariant();

                    // A FullName shorter than three characters throws here; the catch leaves cpt
                    // at 0.
                    codeCourantChemin = targetFileOrFolder.FullName.Substring(3).ToLowerInvariant();

                    // retrieve only candidate infos for file, not directory
                    if (!targetFileOrFolder.Attributes.HasFlag(FileAttributes.Directory) && !string.IsNullOrEmpty(targetFileOrFolder.Extension))
                    {
                        // FileInfo.Extension keeps its leading dot, so ".pdf" becomes "pdf".
                        ext = targetFileOrFolder.Extension.Replace(".", string.Empty);
                        name2 = Path.GetFileNameWithoutExtension(targetFileOrFolder.Name.ToLower());
                    }

                    // Both branches put "=" in place of §§, so names containing '_' or '%' are
                    // also compared by plain equality rather than as LIKE patterns.
                    if (name.Contains('_') || name.Contains('%'))
                    {
                        req = req.Replace("§§", "=");
                    }
                    else
                    {
                        req = req.Replace("§§", "=");
                    }

                    // The table name is formatted into the text because SQL identifiers cannot be
                    // bound as parameters. The value comes from fso_updateprogress, whose row is
                    // written only by SetUpdateProgress and the schema script.
                    req = string.Format(req, tmpRequestTable);

                    // Affectation effective des variables.
                    using (System.Data.SQLite.SQLiteCommand cmdSqlite = this.globalSqlC.CreateCommand())
                    {
                        // creation requete
                        System.Data.SQLite.SQLiteParameter paramDrvTmp = cmdSqlite.CreateParameter();
                        paramDrvTmp.ParameterName = "@drive";
                        paramDrvTmp.Value = codeCourantLecteur.ToLowerInvariant();
                        cmdSqlite.Parameters.Add(paramDrvTmp);

                        System.Data.SQLite.SQLiteParameter paramNameTmp = cmdSqlite.CreateParameter();
                        paramNameTmp.ParameterName = "@name";
                        paramNameTmp.Value = name.ToLowerInvariant();
                        cmdSqlite.Parameters.Add(paramNameTmp);
                        System.Data.SQLite.SQLiteParameter paramName2Tmp = cmdSqlite.CreateParameter();
                        paramName2Tmp.ParameterName = "@name2";
                        paramName2Tmp.Value = name2.ToLowerInvariant();
                        cmdSqlite.Parameters.Add(paramName2Tmp);
                        System.Data.SQLite.SQLiteParameter paramExtTmp = cmdSqlite.CreateParameter();
                        paramExtTmp.ParameterName = "@ext";
                        paramExtTmp.Value = ext.ToLowerInvariant();
                        cmdSqlite.Parameters.Add(paramExtTmp);

                        System.Data.SQLite.SQLiteParameter paramFullPath = cmdSqlite.CreateParameter();
                        paramFullPath.ParameterName = "@fullpath";
                        // Forty uppercase hex characters computed exactly as the merges do. A
                        // stored row only matches if its path was lowercased and cut at the same
                        // three characters.
                        paramFullPath.Value = this.ComputeHASH(codeCourantChemin, Encoding.UTF8);
                        cmdSqlite.Parameters.Add(paramFullPath);

                        cmdSqlite.CommandText = req;
                        // A count query always returns one value, which is parsed back into an
                        // int.
                        object obj = cmdSqlite.ExecuteScalar();
                        if (obj != null)
                        {
                            cpt = int.Parse(obj.ToString());
                        }

                        obj = null;
                    }
                }
                catch
                {
                }
            }

            // Short-circuit: the mapper is asked only when the local count is zero, including
            // after any local failure.
            return (cpt > 0) || this.onlineCoreMapper.FileOrFolderExists(targetFileOrFolder);
        }

        /// <summary>
        /// Checks the existence of specified item (file or folder) in CoreMapper. Also checks if file or folder is up to date.
        /// </summary>
        /// <param name="targetFileOrFolder">The target file or folder.</param>
        /// <param name="fileOrFolderIsUpToDate">if true then file or folder is up to date; else <c>null</c> if not up to date or not found.</param>
        /// <returns>True: file or folder found; False otherwise.</returns>
        public bool FileOrFolderExists(FileInfo targetFileOrFolder, out bool? fileOrFolderIsUpToDate)
        {
            bool isFileFound = false;
            // Stays null when nothing is found locally and the mapper does not set it, or when
            // reading the stored date or size throws.
            fileOrFolderIsUpToDate = null;

            try
            {
                // if target is not null
                if (targetFileOrFolder != null)
                {
                    // Same matching rules as the count overload, but it reads the stored
                    // modification time and size so the file can be checked for staleness.
                    string req = @"select ModificationDateTime, Size from {0} where lower(drive)=@drive and ((lower(name) §§ @name) OR ((lower(name) §§ @name2) AND (lower(extension) = @ext))) and fullpath=@fullpath";
                    string codeCourantLecteur = targetFileOrFolder.FullName.Substring(0, 3).ToLowerInvariant();
                    string codeCourantChemin = string.Empty;
                    string name = string.Empty;
                    string name2 = string.Empty;
                    string ext = string.Empty;

                    name2 = name = targetFileOrFolder.Name.ToLowerInvariant(); // fileOrFolderName

                    codeCourantChemin = targetFileOrFolder.FullName.Substring(3).ToLowerInvariant(); // fileOrFolderPath

                    // retrieve only candidate infos for file, not directory
                    if (!targetFileOrFolder.Attributes.HasFlag(FileAttributes.Directory) && !string.IsNullOrEmpty(targetFileOrFolder.Extension))
                    {
                        ext = targetFileOrFolder.Extension.Replace(".", string.Empty);
                        // name is already lowercased here, so name2 is the lowercased name with
                        // its last extension removed.
                        name2 = Path.GetFileNameWithoutExtension(name);
                    }

                    string tmpRequestTable = string.Empty;
                    // Here the table lookup sits inside the try, so a failure only leaves the
                    // result false and passes control to the mapper.
                    GetRequestTable(this.globalSqlC, out tmpRequestTable);
                    if (name.Contains('_') || name.Contains('%'))
                    {
                        req = req.Replace("§§", "=");
                    }
                    else
                    {
                        req = req.Replace("§§", "=");
                    }

                    req = string.Format(req, tmpRequestTable);

                    // Affectation effective des variables.
                    using (System.Data.SQLite.SQLiteCommand cmdSqlite = this.globalSqlC.CreateCommand())
                    {
                        // creation requete
                        System.Data.SQLite.SQLiteParameter paramDrvTmp = cmdSqlite.CreateParameter();
                        paramDrvTmp.ParameterName = "@drive";
                        paramDrvTmp.Value = codeCourantLecteur.ToLowerInvariant();
                        cmdSqlite.Parameters.Add(paramDrvTmp);

                        System.Data.SQLite.SQLiteParameter paramNameTmp = cmdSqlite.CreateParameter();
                        paramNameTmp.ParameterName = "@name";
                        paramNameTmp.Value = name.ToLowerInvariant();
                        cmdSqlite.Parameters.Add(paramNameTmp);

                        System.Data.SQLite.SQLiteParameter paramName2Tmp = cmdSqlite.CreateParameter();
                        paramName2Tmp.ParameterName = "@name2";
                        paramName2Tmp.Value = name2.ToLowerInvariant();
                        cmdSqlite.Parameters.Add(paramName2Tmp);

                        System.Data.SQLite.SQLiteParameter paramExtTmp = cmdSqlite.CreateParameter();
                        paramExtTmp.ParameterName = "@ext";
                        paramExtTmp.Value = ext.ToLowerInvariant();
                        cmdSqlite.Parameters.Add(paramExtTmp);

                        System.Data.SQLite.SQLiteParameter paramFullPath = cmdSqlite.CreateParameter();
                        paramFullPath.ParameterName = "@fullpath";
                        paramFullPath.Value = this.ComputeHASH(codeCourantChemin, Encoding.UTF8);
                        cmdSqlite.Parameters.Add(paramFullPath);

                        cmdSqlite.CommandText = req;

                        using (System.Data.SQLite.SQLiteDataReader rUpdate = cmdSqlite.ExecuteReader())
                        {
                            // Only the first matching row is used, even if several rows match.
                            if (rUpdate.Read())
                            {
                                isFileFound = true;

                                // Test sur la date . (attention plusieurs valeurs car convert en UTC+local time)
                                try
                                {
                                    DateTime rdateBDD = DateTime.MinValue;
                                    // If parsing fails or the value is null, rdateBDD stays
                                    // DateTime.MinValue and neither date comparison below can
                                    // succeed.
                                    if (rUpdate[0] != DBNull.Value && DateTime.TryParse(rUpdate[0].ToString(), out rdateBDD))
                                    {
                                        // remove milisecond
                                        rdateBDD = rdateBDD.AddTicks(-(rdateBDD.Ticks % TimeSpan.TicksPerSecond));
                                    }

                                    long sizeFile = 0;
                                    if (rUpdate[1] != DBNull.Value)
                                    {
                                        // A missing or unparsable size stays 0, so any non-empty
                                        // file then counts as out of date.
                                        long.TryParse(rUpdate[1].ToString(), out sizeFile);
                                    }

                                    // File write time in UTC, cut to whole seconds.
                                    DateTime fileDate = targetFileOrFolder.LastWriteTimeUtc.AddTicks(-(targetFileOrFolder.LastWriteTimeUtc.Ticks % TimeSpan.TicksPerSecond));

                                    DateTime fileDateLocal = targetFileOrFolder.LastWriteTime;
                                    // The local time is cut by the UTC sub-second remainder.
                                    // Time-zone offsets are whole minutes, so this equals the
                                    // local time's own remainder and yields local time to the
                                    // second.
                                    DateTime localDateFy = fileDateLocal.AddTicks(-(targetFileOrFolder.LastWriteTimeUtc.Ticks % TimeSpan.TicksPerSecond));

                                    // /!!!\ For the moment we don't check folders
                                    // we only check files
                                    if (targetFileOrFolder.Attributes.HasFlag(FileAttributes.Directory))
                                    {
                                        fileOrFolderIsUpToDate = true;
                                    }
                                    else
                                    {
                                        // The stored time may have been saved as UTC or as local
                                        // time, so either form is accepted. Example: stored
                                        // 10:15:30, file written at 10:15:30.400 local with 2048
                                        // bytes both stored and on disk, gives true. A one-second
                                        // or one-byte difference gives false.
                                        fileOrFolderIsUpToDate = (fileDate == rdateBDD || localDateFy == rdateBDD) && targetFileOrFolder.Length == sizeFile;
                                    }
                                }
                                catch
                                {
                                    // isFileFound stays true, so the mapper is not consulted and
                                    // the caller gets found with an unknown state.
                                    fileOrFolderIsUpToDate = null;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            if (!isFileFound)
            {
                // The mapper's out value replaces the null set above only when the local index had
                // no row.
                isFileFound = this.onlineCoreMapper.FileOrFolderExists(targetFileOrFolder, out fileOrFolderIsUpToDate);
            }

            return isFileFound;
        }

        /// <summary>
        /// A null logger throws at the next line. Messages written before this call are dropped by
        /// WriteLog.
        /// </summary>
        public void SetLogger(ILogger newLogger)
        {
            this.workLogger = newLogger;
            this.workLogger.WriteLog("Log is activated", LogLevel.Info);
        }

        public void InitConfiguration(Dictionary<string, string> targetSettings)
        {
            WriteLog("InitConfiguration", LogLevel.Debug);
            // Cleared for the duration, so SetNotificationUpdate refuses to run while
            // configuration is half applied.
            InitComplete = false;

            // Kept by reference: the derived keys written below also appear in the caller's
            // dictionary.
            this.configuration = targetSettings;
            string localDBPAth;
            string localDBName;

            // LocalFullDBPath is derived only when both parts are present. Otherwise any value
            // already in the dictionary stays, and MergingWithLocalDB skips the catalog if none
            // exists.
            if (this.configuration.TryGetValue("LocalDBPath", out localDBPAth) &&
                this.configuration.TryGetValue("LocalDBName", out localDBName))
            {
                string fullPath = Path.Combine(localDBPAth, localDBName);
                this.configuration["LocalFullDBPath"] = fullPath;
                WriteLog("LocalFullDBPath" + fullPath, LogLevel.Info);
            }

            string path = string.Empty;
            string name = string.Empty;
            string fPath = string.Empty;
            // Same derivation for the second catalog, which MergingWithLocalCdpdb reads through
            // LocalCDPFullDBPath.
            if (this.configuration.TryGetValue("LocalCDPDBPath", out path) && this.configuration.TryGetValue("LocalCDPName", out name))
            {
                fPath = Path.Combine(path, name);
                this.configuration["LocalCDPFullDBPath"] = fPath;
                WriteLog("LocalCDPFullDBPath" + fPath, LogLevel.Info);
            }

            string dbPath = string.Empty;
            if (!this.configuration.TryGetValue("ShellDBPath", out dbPath))
            {
                // The default index folder is "<CommonApplicationData>/garrolia", so the
                // Path.Combine in GetFullPath yields ".../garrolia/DBRShell2.db", the same file
                // CleanDb removes.
                string shellDBPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "garrolia");

                this.configuration["ShellDBPath"] = shellDBPath;
                WriteLog("ShellDBPath" + shellDBPath, LogLevel.Info);
            }

            // The mapper is opened on every call, first setup and re-initialization alike.
            this.onlineCoreMapper.OpenConnection(this.configuration);

            // First setup opens the index, which builds the schema if the file is missing, loads
            // the last update time and creates empty lists. A re-initialization keeps the existing
            // connection, so ShellDBPath is not reapplied; it only clears watchers and patterns.
            // That branch needs a prior first setup, because the lists would otherwise be null.
            if (!UpdateConfigurationInProgess)
            {
                this.CreateNewConnection(ref this.globalSqlC);

                this.lastUpdateTime = this.GetUpdateTime(this.globalSqlC);
                this.watcherList = new List<FileSystemWatcher>();
                this.patternFileCheck = new List<string>();
            }
            else
            {
                this.ClearWatcherList();
                this.patternFileCheck.Clear();
            }

            // Done only after the lists exist, so SetNotificationUpdate can rely on them.
            InitComplete = true;
            lock (SyncUpdate)
            {
                UpdateConfigurationInProgess = false;
            }
        }

        /// <summary>
        /// Returns true when the given settings differ from the stored ones in a way that needs
        /// InitConfiguration again, and then sets UpdateConfigurationInProgess.
        /// </summary>
        public bool ConfigurationNeedToBeUpdate(Dictionary<string, string> currentSettings)
        {
            // Only one check runs at a time; an overlapping call reports no change without
            // comparing anything.
            lock (SyncUpdate)
            {
                if (ConfigurationCheck)
                {
                    return false;
                }

                ConfigurationCheck = true;
            }

            bool bInformationChange = false;

            string localDbPath;
            string cdpDbPath;
            string path;
            string name;
            string fPath;
            string updateFPath;
            string cloudURI;
            string registerCode;
            string machineID;
            string shellInstallPath;
            string cloudURIConfig;
            string registerCodeConfig;
            string machineIdConfig;
            string shellInstallConfig;

            // A catalog path counts as changed only if the new file exists. Paths are compared
            // without regard to case, and a stored path that is missing counts as a change.
            if (currentSettings.TryGetValue("LocalDBPath", out path) &&
                 currentSettings.TryGetValue("LocalDBName", out name))
            {
                fPath = Path.Combine(path, name);

                if (File.Exists(fPath))
                {
                    if (this.configuration.TryGetValue("LocalFullDBPath", out localDbPath))
                    {
                        if (String.Compare(localDbPath, fPath, true) != 0)
                        {
                            bInformationChange = true;
                        }
                    }
                    else
                    {
                        bInformationChange = true;
                    }
                }
            }
            if (currentSettings.TryGetValue("LocalCDPDBPath", out path) &&
                            currentSettings.TryGetValue("LocalCDPName", out name))
            {
                updateFPath = Path.Combine(path, name);
                if (File.Exists(updateFPath))
                {
                    if (this.configuration.TryGetValue("LocalCDPFullDBPath", out cdpDbPath))
                    {
                        if (String.Compare(cdpDbPath, updateFPath, true) != 0)
                        {
                            bInformationChange = true;
                        }
                    }
                    else
                    {
                        bInformationChange = true;
                    }
                }
            }

            currentSettings.TryGetValue("CloudURI", out cloudURI);
            this.configuration.TryGetValue("CloudURI", out cloudURIConfig);

            // An empty or absent CloudURI is treated as this default before comparing. A stored
            // value that is missing therefore always differs.
            if (String.IsNullOrEmpty(cloudURI))
            {
                cloudURI = "api.vault.example";
            }

            if (String.Compare(cloudURIConfig, cloudURI, true) != 0 && !String.IsNullOrEmpty(cloudURI))
            {
                bInformationChange = true;
            }

            currentSettings.TryGetValue("RememberID", out registerCode);

            this.configuration.TryGetValue("RememberID", out registerCodeConfig);

            // A new RememberID counts only when it is non-empty; clearing it is not treated as a
            // change.
            if (String.Compare(registerCodeConfig, registerCode, true) != 0 && !String.IsNullOrEmpty(registerCode))
            {
                bInformationChange = true;
            }

            currentSettings.TryGetValue("MachineID", out machineID);
            this.configuration.TryGetValue("MachineID", out machineIdConfig);
            // Same rule for MachineID: only a non-empty new value that differs, ignoring case,
            // counts.
            if (String.Compare(machineIdConfig, machineID, true) != 0 && !String.IsNullOrEmpty(machineID))
            {
                bInformationChange = true;
            }

            currentSettings.TryGetValue("ShellInstallPath", out shellInstallPath);
            this.configuration.TryGetValue("ShellInstallPath", out shellInstallConfig);
            // Here the test is on the stored value: a change counts only when a ShellInstallPath
            // was already configured. Setting it for the first time is not treated as a change,
            // while clearing it is.
            if (String.Compare(shellInstallConfig, shellInstallPath, true) != 0 && !String.IsNullOrEmpty(shellInstallConfig))
            {
                bInformationChange = true;
            }

            if (bInformationChange)
            {
                WriteLog("need re-init", LogLevel.Info);
                lock (SyncUpdate)
                {
                    // Tells the caller's next InitConfiguration to take the re-initialization
                    // branch.
                    UpdateConfigurationInProgess = true;
                }
            }

            lock (SyncUpdate)
            {
                // Released last, after every comparison has finished.
                ConfigurationCheck = false;
            }
            return bInformationChange;
        }

        /// <summary>
        /// Stops every watcher and detaches all five handlers, then empties the list. The demand
        /// requires full trust from callers under code access security.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public bool ClearWatcherList()
        {
            bool result = true;
            try
            {
                foreach (FileSystemWatcher w in this.watcherList)
                {
                    // A null entry, added when CreateWatcher failed, throws inside this inner try
                    // and is skipped, so the other watchers are still detached.
                    try
                    {
                        w.EnableRaisingEvents = false;
                        w.Changed -= this.WatcherChanged;
                        w.Deleted -= this.WatcherDeleted;
                        w.Renamed -= this.WatcherRenamed;
                        w.Created -= this.WatcherCreated;
                        w.Error -= this.watcher_Error;
                    }
                    catch
                    {
                    }
                }

                this.watcherList.Clear();
            }
            catch
            {
                // Reached when the list itself is null, i.e. before any first setup.
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Reads both fields of row id 0 in fso_updateprogress. A missing row or any read error
        /// gives "not in progress" and the main table.
        /// </summary>
        public void GetUpdateProgress(System.Data.SQLite.SQLiteConnection sqlC, out bool updateInProgress, out string newRequestTable)
        {
            updateInProgress = false;
            newRequestTable = CurrentTable;
            using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
            {
                cmdSqlite.CommandText = @"select updateInProgress,requestTable from fso_updateprogress where id=0";
                try
                {
                    using (System.Data.SQLite.SQLiteDataReader rUpdate = cmdSqlite.ExecuteReader())
                    {
                        if (rUpdate.Read())
                        {
                            // The flag is written as the text '1' or '0', but the column is
                            // declared int, so SQLite stores it as an integer and GetInt32 reads
                            // it.
                            updateInProgress = (rUpdate.GetInt32(0) == 1);
                            newRequestTable = rUpdate.GetString(1);
                        }
                    }
                }
                catch
                {
                    updateInProgress = false;
                    newRequestTable = CurrentTable;
                }
            }
        }

        /// <summary>
        /// Same row as GetUpdateProgress, but only the table name. ExecuteScalar returns null when
        /// there is no row, which leaves the main table.
        /// </summary>
        public void GetRequestTable(System.Data.SQLite.SQLiteConnection sqlC, out string newRequestTable)
        {
            newRequestTable = CurrentTable;
            using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
            {
                cmdSqlite.CommandText = @"select requestTable from fso_updateprogress where id=0";
                try
                {
                    object obj = cmdSqlite.ExecuteScalar();
                    if (obj != null)
                    {
                        newRequestTable = obj.ToString();
                    }
                }
                catch
                {
                    newRequestTable = CurrentTable;
                }
            }
        }

        /// <summary>
        /// Sets the value of notification update.
        /// </summary>
        /// <returns>True: success; False otherwise</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public bool SetNotificationUpdate()
        {
            bool bInit = false;

            // Returns false and installs nothing until InitConfiguration has completed.
            if (this.InitComplete)
            {
                string catalogName;

                // Listen code for Shell DB
                FileSystemWatcher fsw;
                string pathToWatch;

                if (this.configuration.TryGetValue("LocalDBPath", out pathToWatch))
                {
                    // Each catalog folder gets three watchers: for the .db file, its shared-memory
                    // file and its write-ahead log. A write that only reaches the log still
                    // triggers a rebuild. The catalog name is recorded only if the .db watcher
                    // could be created.
                    if (this.CreateWatcher(pathToWatch, out fsw, "*.db"))
                    {
                        this.watcherList.Add(fsw);

                        if (this.configuration.TryGetValue("LocalDBName", out catalogName))
                        {
                            // Stored lowercased without extension, e.g. "Catalog.DB" is stored as
                            // "catalog". This is the form CheckForUpdate compares against.
                            this.patternFileCheck.Add(Path.GetFileNameWithoutExtension(catalogName.ToLower()));
                            WriteLog("patternFileCheck added " + catalogName.ToLower(), LogLevel.Info);
                        }

                        // Whatever CreateWatcher returns is added, including null on failure;
                        // ClearWatcherList tolerates such entries.
                        this.CreateWatcher(pathToWatch, out fsw, "*.db-shm");
                        this.watcherList.Add(fsw);
                        this.CreateWatcher(pathToWatch, out fsw, "*.db-wal");
                        this.watcherList.Add(fsw);
                    }
                }

                // The second catalog is watched only if the first produced at least one watcher.
                // When a watcher already covers its folder (paths compared with exact case), only
                // its name is added to the check list.
                if (this.configuration.TryGetValue("LocalCDPDBPath", out pathToWatch) && this.watcherList.Count > 0)
                {
                    // Exact string comparison of folder paths: the same folder written with
                    // different case gets a second set of watchers.
                    if (!this.watcherList.Any(x => x.Path == pathToWatch))
                    {
                        if (this.CreateWatcher(pathToWatch, out fsw, "*.db"))
                        {
                            this.watcherList.Add(fsw);

                            if (this.configuration.TryGetValue("LocalCDPName", out catalogName))
                            {
                                this.patternFileCheck.Add(Path.GetFileNameWithoutExtension(catalogName.ToLower()));
                                WriteLog("patternFileCheck added " + catalogName.ToLower(), LogLevel.Info);
                            }

                            this.CreateWatcher(pathToWatch, out fsw, "*.db-shm");
                            this.watcherList.Add(fsw);
                            this.CreateWatcher(pathToWatch, out fsw, "*.db-wal");
                            this.watcherList.Add(fsw);
                        }
                    }
                    else if (this.configuration.TryGetValue("LocalCDPName", out catalogName))
                    {
                        this.patternFileCheck.Add(Path.GetFileNameWithoutExtension(catalogName.ToLower()));
                        WriteLog("patternFileCheck added " + catalogName.ToLower(), LogLevel.Info);
                    }
                }

                // True once configuration is complete, even when no folder existed and no watcher
                // was created.
                bInit = true;
            }

            return bInit;
        }

        /// <summary>
        /// Logging is optional; without a logger the message is dropped.
        /// </summary>
        private void WriteLog(string message, LogLevel targetLevel)
        {
            if (this.workLogger != null)
            {
                this.workLogger.WriteLog(message, targetLevel);
            }
        }

        /// <summary>
        /// Returns true and a watcher that is already raising events, or false with fsw null when
        /// the path is empty, missing or setup throws. Each call installs handlers on this
        /// instance, and callers must add the result to watcherList so ClearWatcherList can later
        /// detach it.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private bool CreateWatcher(string pathToWatch, out System.IO.FileSystemWatcher fsw, string filePattern)
        {
            bool bDone = false;
            fsw = null;

            try
            {
                // Checked first because assigning a non-existent directory to
                // FileSystemWatcher.Path throws.
                if (!string.IsNullOrEmpty(pathToWatch) && Directory.Exists(pathToWatch))
                {
                    fsw = new System.IO.FileSystemWatcher();

                    // Set the path to watch
                    fsw.Path = pathToWatch;

                    // Relaunch update when some modification of file size, name or last write occurs
                    fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess;

                    // Match only file concern by Shell
                    fsw.Filter = filePattern;

                    // Set event
                    fsw.Changed += new FileSystemEventHandler(this.WatcherChanged);
                    fsw.Deleted += new FileSystemEventHandler(this.WatcherDeleted);
                    fsw.Renamed += new RenamedEventHandler(this.WatcherRenamed);
                    fsw.Created += new FileSystemEventHandler(this.WatcherCreated);

                    // For error
                    fsw.Error += new ErrorEventHandler(this.watcher_Error);

                    // set or not
                    fsw.EnableRaisingEvents = true;
                    bDone = true;
                }
            }
            catch
            {
                bDone = false;
            }

            return bDone;
        }

        /// <summary>
        /// Watcher errors, such as an internal buffer overflow, are dropped without logging; that
        /// watcher's missed events never trigger a rebuild.
        /// </summary>
        private void watcher_Error(object sender, ErrorEventArgs e)
        {
        }

        /// <summary>
        /// Leaves path empty when ShellDBPath is absent or empty, or when Path.Combine rejects the
        /// folder.
        /// </summary>
        private void GetFullPath(out string path)
        {
            path = string.Empty;
            string shellDB;
            if (this.configuration.TryGetValue("ShellDBPath", out shellDB) && !string.IsNullOrEmpty(shellDB))
            {
                try
                {
                    path = Path.Combine(shellDB, ShellDataBase);
                }
                catch (Exception ex)
                {
                    WriteLog("Unable to set path " + ex.Message, LogLevel.Fatal);
                }
            }
        }

        private void CreateNewConnection(ref System.Data.SQLite.SQLiteConnection newConnection)
        {
            string dbPath;
            GetFullPath(out dbPath);
            // Synchronous writes and the rollback journal are both off. Writes are faster, but
            // there is no journal to roll back a write that is interrupted.
            const string ConnectionSetup = @"synchronous=Off;journal mode=Off;data source=""#####"";";
            string mConnectioString = ConnectionSetup.Replace("#####", dbPath);
            // Checked before Open, because opening creates an empty file at that path. Afterwards
            // there would be no way to tell a new index from an existing one.
            bool needToBeCreate = !File.Exists(dbPath);

            newConnection = new System.Data.SQLite.SQLiteConnection(mConnectioString);
            newConnection.Open();

            if (needToBeCreate)
            {
                // Only a newly created file gets the schema; an existing file is used as it is.
                CreateEmptyOrEraseDataBase(newConnection);
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when the row is missing, the query fails or the value does not
        /// parse. The schema seeds a null time, which reads as DBNull, becomes an empty string and
        /// fails TryParse, so the first rebuild is always allowed.
        /// </summary>
        public DateTime GetUpdateTime(System.Data.SQLite.SQLiteConnection sqlC)
        {
            DateTime updateTime = DateTime.MinValue;
            using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
            {
                cmdSqlite.CommandText = @"select last_updateDatabase from fso_updatetime where id=0";
                try
                {
                    object obj = cmdSqlite.ExecuteScalar();
                    if (obj != null)
                    {
                        DateTime.TryParse(obj.ToString(), out updateTime);
                    }
                }
                catch
                {
                    updateTime = DateTime.MinValue;
                }
            }
            return updateTime;
        }

        /// <summary>
        /// update ShellDataBase time changed
        /// </summary>
        /// <param name="newDate">date to put</param>
        /// <param name="sqlC">connection to open</param>
        /// <returns>True if succed; fail otherwise</returns>
        private bool SetUpdateTime(DateTime newDate, System.Data.SQLite.SQLiteConnection sqlC)
        {
            bool isUpdateSucced = false;

            // The time is written as a literal with second precision; GetUpdateTime parses that
            // text back.
            string req = @"update fso_updatetime set last_updateDatabase='{0}' where id=0;";
            req = string.Format(req, newDate.ToString("yyyy-MM-dd HH:mm:ss"));

            using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
            {
                cmdSqlite.CommandText = req;
                try
                {
                    // True only when row id 0 exists and was updated.
                    isUpdateSucced = (cmdSqlite.ExecuteNonQuery() > 0);
                }
                catch
                {
                    isUpdateSucced = false;
                }
            }

            return isUpdateSucced;
        }

        /// <summary>
        /// Decides whether an unforced rebuild may run. It reads the time stored in the index, not
        /// the lastUpdateTime field.
        /// </summary>
        private bool CanUpdate()
        {
            bool can = false;

            try
            {
                lock (SyncUpdate)
                {
                    DateTime lastUpdate = this.GetUpdateTime(this.globalSqlC);
                    // Example: stored 10:00:00 and now 10:00:03 gives 0.05 minutes, below 0.0833,
                    // so no update. At 10:00:06 it gives 0.1, so the update runs. A MinValue
                    // stored time always allows it.
                    TimeSpan delai = DateTime.Now - lastUpdate;
                    can = delai.TotalMinutes >= this.intervalToUpdate.TotalMinutes;
                    if (can)
                    {
                        this.lastUpdateTime = DateTime.Now;
                    }
                }
            }
            catch
            {
                // A failure to read the stored time allows the update rather than blocking it.
                can = true;
            }

            WriteLog("can Update " + can, LogLevel.Debug);
            return can;
        }

        /// <summary>
        /// Updates the ApplicationDB: get info from LocalDB and CoreMapper (local CDps Databases).
        /// </summary>
        /// <param name="forceUpdateEngaged">if true, then update is compelled.</param>
        public void UpdateDatabase(bool forceUpdateEngaged)
        {
            if (this.configuration == null)
            {
                // Called before InitConfiguration, this throws. When it runs on the rebuild
                // thread, LaunchUpdate's catch swallows it.
                throw new ArgumentNullException("IniConfiguration is needed!");
            }

            // A forced update skips the five-second interval check.
            if (forceUpdateEngaged || this.CanUpdate())
            {
                // The whole rebuild holds SyncUpdate, so other rebuilds, CanUpdate and the flag
                // changes in the configuration methods wait for it.
                lock (SyncUpdate)
                {
                    this.lastUpdateTime = DateTime.Now;
                    System.Data.SQLite.SQLiteConnection tmpGlobalSqlC = null;
                    try
                    {
                        this.CreateNewConnection(ref tmpGlobalSqlC);

                        bool updateInProgress = false;
                        string tmpRequestTable = string.Empty;
                        // The in-progress flag lives in the index itself. It can only be found set
                        // if an earlier run stopped before its finally; the finally below then
                        // clears it without a rebuild this time.
                        this.GetUpdateProgress(tmpGlobalSqlC, out updateInProgress, out tmpRequestTable);
                        if (!updateInProgress)
                        {
                            WriteLog("Set Update In Progress", LogLevel.Debug);
                            // From here on, lookups on the shared connection read
                            // filesystemobject_tmp through GetRequestTable.
                            this.SetUpdateProgress(TmpTable, true, tmpGlobalSqlC);
                            WriteLog("update Set Time", LogLevel.Debug);
                            // Stamped at the start, so the next unforced rebuild is timed from
                            // when this one began.
                            this.SetUpdateTime(this.lastUpdateTime, tmpGlobalSqlC);
                            WriteLog("update Set Time", LogLevel.Debug);

                            // Copy Current Table to Temporary Table
                            this.DuplicateTable(tmpGlobalSqlC);

                            // request update on Temporary Table
                            this.requestTable = TmpTable;

                            // Erase Current Table but not Temporary
                            WriteLog("Clear current Table", LogLevel.Debug);
                            // Must follow the copy; doing it earlier would leave lookups with an
                            // empty table.
                            this.EraseTable(tmpGlobalSqlC, CurrentTable);

                            // Merge with Local DB and Request on Temporary Table
                            WriteLog("merging Local DB", LogLevel.Debug);
                            // Refills the main table from the first catalog.
                            this.MergingWithLocalDB(tmpGlobalSqlC);

                            // Merge with Local CDPDB and Request on Temporary Table
                            WriteLog("merging Local CDP", LogLevel.Debug);
                            // Runs after the first merge. Both use insert or replace keyed on Name
                            // and FullPath, so a row from this catalog overwrites one from the
                            // first catalog with the same key.
                            this.MergingWithLocalCdpdb(tmpGlobalSqlC);

                            // Restore Current Table
                            this.requestTable = CurrentTable;

                            // Erase Temporary Table
                            WriteLog("Clear Temporary Table", LogLevel.Debug);
                            // Emptied after the refill. Lookups switch back to the main table only
                            // in the finally, so until then they read an empty copy.
                            this.EraseTable(tmpGlobalSqlC, TmpTable);

                            // reorganize the DatabaseApplication
                            if (forceUpdateEngaged)
                            {
                                // VACUUM runs only on forced updates, e.g. from ForceLaunchUpdate.
                                this.ReorganizeDatabase(tmpGlobalSqlC);
                            }
                        }
                    }
                    finally
                    {
                        // Runs on success, on the skipped branch and on errors, so the flag and
                        // table name in the index are always reset to the main table.
                        this.SetUpdateProgress(CurrentTable, false, tmpGlobalSqlC);
                        if (tmpGlobalSqlC != null)
                        {
                            tmpGlobalSqlC.Close();
                            tmpGlobalSqlC.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Encodes the text, hashes it with SHA-1 and removes the dashes BitConverter inserts. For
        /// example, "AB-12-…" becomes "AB12…", always 40 uppercase hex characters. Lookups and both
        /// merges use it identically, so stored and queried paths compare equal.
        /// </summary>
        private string ComputeHASH(string text, Encoding enc)
        {
            string result = string.Empty;

            byte[] buffer = enc.GetBytes(text);
            using (SHA1CryptoServiceProvider cryptoTransformSHA1 = new SHA1CryptoServiceProvider())
            {
                result = BitConverter.ToString(cryptoTransformSHA1.ComputeHash(buffer)).Replace("-", string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Copies entries from the first catalog into the main table. It returns true only if at
        /// least one row was inserted and no insert failed, so an empty catalog gives false.
        /// </summary>
        private bool MergingWithLocalDB(System.Data.SQLite.SQLiteConnection sqlC)
        {
            bool bDone = false;

            string localFSOPath = string.Empty;
            // Uses the key derived in InitConfiguration; without it, or if the file is missing,
            // nothing is merged.
            if (this.configuration.TryGetValue("LocalFullDBPath", out localFSOPath) && !string.IsNullOrEmpty(localFSOPath))
            {
                // Verify FSO database
                if (File.Exists(localFSOPath))
                {
                    // Attach external database
                    string reqAttach = "ATTACH '{0}' as localDB;\r\n" +
                                                   @"select * from (
                                                        select lower(trim(FullPath)),lower(trim(Name)),Extension,ModificationDateTime,Size 
                                                        from localDB.FileSystemObjectSet as fsos,
                                                                  localDB.BackupedVersionSet as dbs
                                                        where dbs.Id= fsos.LastBackupedVersion_Id
                                                        union
                                                        select lower(FullPath),lower(Name),Extension,null,0
                                                        from localDB.FileSystemObjectSet as fsos
                                                        where 0= fsos.LastBackupedVersion_Id) ;
                                                    DETACH database localDB";

                    // Use command to recuperate needs info
                    reqAttach = string.Format(CultureInfo.InvariantCulture, reqAttach, localFSOPath.Replace("'", "''"));

                    using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
                    {
                        #region Merge FSO Files list

                        cmdSqlite.CommandText = reqAttach;
                        // The reader is opened outside the try below, so a failing ATTACH or
                        // SELECT propagates to UpdateDatabase.
                        using (System.Data.SQLite.SQLiteDataReader rUpdate = cmdSqlite.ExecuteReader())
                        {
                            try
                            {
                                while (rUpdate.Read())
                                {
                                    using (System.Data.SQLite.SQLiteCommand subInsert = sqlC.CreateCommand())
                                    {
                                        // creation requete
                                        System.Data.SQLite.SQLiteParameter paramDrvTmp = subInsert.CreateParameter();
                                        // Columns by position: 0 full path, 1 name, 2 extension, 3
                                        // time, 4 size. "c:\data\a.txt" gives drive "c:\" and the
                                        // hash of "data\a.txt". A path under three characters
                                        // throws, which stops the loop and skips all later rows.
                                        paramDrvTmp.Value = rUpdate[0].ToString().Substring(0, 3).ToLowerInvariant();
                                        subInsert.Parameters.Add(paramDrvTmp);
                                        System.Data.SQLite.SQLiteParameter paramFullPath = subInsert.CreateParameter();

                                        // Path.....
                                        paramFullPath.Value = this.ComputeHASH(rUpdate[0].ToString().Substring(3).ToLowerInvariant(), Encoding.UTF8);
                                        subInsert.Parameters.Add(paramFullPath);
                                        System.Data.SQLite.SQLiteParameter paramName = subInsert.CreateParameter();
                                        paramName.Value = rUpdate[1].ToString().ToLowerInvariant();
                                        subInsert.Parameters.Add(paramName);
                                        System.Data.SQLite.SQLiteParameter paramExtTmp = subInsert.CreateParameter();
                                        paramExtTmp.Value = rUpdate[2].ToString().ToLowerInvariant();
                                        subInsert.Parameters.Add(paramExtTmp);
                                        System.Data.SQLite.SQLiteParameter paramDtc = subInsert.CreateParameter();
                                        paramDtc.Value = rUpdate[3];
                                        subInsert.Parameters.Add(paramDtc);
                                        System.Data.SQLite.SQLiteParameter paramSize = subInsert.CreateParameter();
                                        paramSize.Value = rUpdate[4];
                                        subInsert.Parameters.Add(paramSize);

                                        // Create SQL insertion
                                        subInsert.CommandText = @"insert or replace into filesystemobject (Drive,FullPath,Name,Extension,ModificationDateTime,Size) values(?,?,?,?,?,?);";
                                        subInsert.ExecuteNonQuery();
                                    }

                                    // Set per inserted row, so a catalog with no rows leaves the
                                    // result false.
                                    bDone = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                this.WriteLog("Unable to insert or update " + ex.Message, LogLevel.Error);
                                bDone = false;
                            }
                        }

                        #endregion Merge FSO Files list
                    }
                }
            }

            return bDone;
        }

        /// <summary>
        /// Merges the with local cdpdb.
        /// </summary>
        /// <param name="sqlC">The SQLC.</param>
        /// <returns>Boolean</returns>
        private bool MergingWithLocalCdpdb(System.Data.SQLite.SQLiteConnection sqlC)
        {
            bool bDone = false;

            string localCDPPath = string.Empty;
            if (this.configuration.TryGetValue("LocalCDPFullDBPath", out localCDPPath) && !string.IsNullOrEmpty(localCDPPath))
            {
                // Verify CDP Database
                if (File.Exists(localCDPPath))
                {
                    // Attach external database
                    string reqAttach = "ATTACH '{0}' as localCDPDB;\r\n" +
                                                  @"select * from ( select lower(trim(replace(path,'/','\'))),name,extension,versionDate,size from (
                                                           select lower(trim(replace(path,'/','\'))) as path,lower(trim(replace(name,'/','\'))) as name,extension,dbs.versionDate,dbs.size 
                                                           from localCDPDB.FileSystemObjects as fsos,
                                                                localCDPDB.versions as dbs
                                                           where dbs.id= fsos.lastVersion_id
                                                           union
                                                           select lower(trim(replace(path,'/','\'))) as path,lower(trim(replace(name,'/','\'))) as name,extension,null as versionDate,0 as size 
                                                           from localCDPDB.FileSystemObjects as fsos
                                                           where fsos.lastVersion_id=0));
                                                    DETACH database localCDPDB";

                    // Merge FSO Files list
                    try
                    {
                        // Use command to recuperate needs info
                        reqAttach = string.Format(CultureInfo.InvariantCulture, reqAttach, localCDPPath.Replace("'", "''"));

                        // Unlike the first merge, the reader is inside the try, so an ATTACH
                        // failure is logged and returns false instead of propagating.
                        using (System.Data.SQLite.SQLiteCommand cmdSqlite = new System.Data.SQLite.SQLiteCommand(reqAttach, sqlC))
                        {
                            using (System.Data.SQLite.SQLiteDataReader rUpdate = cmdSqlite.ExecuteReader())
                            {
                                #region Merge FSO Files list

                                while (rUpdate.Read())
                                {
                                    using (System.Data.SQLite.SQLiteCommand subInsert = sqlC.CreateCommand())
                                    {
                                        // creation requete
                                        System.Data.SQLite.SQLiteParameter paramDrvTmp = subInsert.CreateParameter();
                                        paramDrvTmp.Value = rUpdate[0].ToString().Substring(0, 3).ToLowerInvariant();
                                        subInsert.Parameters.Add(paramDrvTmp);
                                        System.Data.SQLite.SQLiteParameter paramFullPath = subInsert.CreateParameter();
                                        paramFullPath.Value = this.ComputeHASH(rUpdate[0].ToString().Substring(3).ToLower(), Encoding.UTF8);
                                        subInsert.Parameters.Add(paramFullPath);
                                        System.Data.SQLite.SQLiteParameter paramName = subInsert.CreateParameter();
                                        paramName.Value = rUpdate[1].ToString().ToLowerInvariant();
                                        subInsert.Parameters.Add(paramName);
                                        System.Data.SQLite.SQLiteParameter paramExtTmp = subInsert.CreateParameter();
                                        paramExtTmp.Value = rUpdate[2].ToString().ToLowerInvariant();
                                        subInsert.Parameters.Add(paramExtTmp);
                                        System.Data.SQLite.SQLiteParameter paramDtc = subInsert.CreateParameter();
                                        paramDtc.Value = rUpdate[3];
                                        subInsert.Parameters.Add(paramDtc);
                                        System.Data.SQLite.SQLiteParameter paramSize = subInsert.CreateParameter();
                                        paramSize.Value = rUpdate[4];
                                        subInsert.Parameters.Add(paramSize);

                                        // Create SQL insertion requete
                                        subInsert.CommandText = @"insert or replace into filesystemobject (Drive,FullPath,Name,Extension,ModificationDateTime,Size) values(?,?,?,?,?,?);";

                                        subInsert.ExecuteNonQuery();
                                    }
                                }

                                #endregion Merge FSO Files list
                            }
                        }

                        // Set after the loop, so an empty catalog still returns true, unlike
                        // MergingWithLocalDB.
                        bDone = true;
                    }
                    catch (Exception ex)
                    {
                        this.WriteLog("Unable to insert or update " + ex.Message, LogLevel.Error);
                        bDone = false;
                    }
                }
            }

            return bDone;
        }

        /// <summary>
        /// Lowercases the name but not the extension: "Report" with "PDF" gives "report.PDF". An
        /// empty extension returns the name alone.
        /// </summary>
        private string GetNameWithExt(string name, string extension)
        {
            string computedVal = name.ToLower();
            if (!string.IsNullOrEmpty(extension))
            {
                computedVal += "." + extension;
            }

            return computedVal;
        }

        /// <summary>
        /// Runs one script on the given connection and returns false if any statement fails.
        /// </summary>
        private bool CreateEmptyOrEraseDataBase(System.Data.SQLite.SQLiteConnection sqlC)
        {
            bool bCreated = false;
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
                {
                    // The main and temporary tables share the same columns, so DuplicateTable can
                    // copy with select *. Their primary key on Name and FullPath allows one row
                    // per name and path hash, compared without case. The seed rows give a null
                    // update time, so the first rebuild may run, and a progress row that is not in
                    // progress and points at the main table.
                    cmdSqlite.CommandText = @"DROP TABLE IF EXISTS filesystemobject;
                                              CREATE TABLE IF NOT EXISTS filesystemobject(
                                                            Drive text NOT NULL collate nocase,
                                                            Name text NOT NULL collate nocase,
                                                            FullPath text NOT NULL collate nocase,
                                                            Extension text,
                                                            ModificationDateTime datetime,
                                                            Size integer,
                                                            PRIMARY KEY (Name,FullPath ASC));
                                              DROP TABLE IF EXISTS filesystemobject_tmp;
                                              CREATE TABLE IF NOT EXISTS filesystemobject_tmp(
                                                            Drive text NOT NULL collate nocase,
                                                            Name text NOT NULL collate nocase,
                                                            FullPath text NOT NULL collate nocase,
                                                            Extension varchar(10),
                                                            ModificationDateTime datetime,
                                                            Size integer,
                                                            PRIMARY KEY (Name,FullPath ASC));
                                              DROP TABLE IF EXISTS fso_updatetime;
                                              CREATE TABLE IF NOT EXISTS fso_updatetime(id integer,last_updateDatabase datetime);
                                              insert into fso_updatetime(id,last_updateDatabase) values (0,null);
                                              CREATE TABLE IF NOT EXISTS fso_updateprogress(id integer,updateInProgress int, requestTable text NOT NULL collate nocase);
                                              insert into fso_updateprogress(id,updateInProgress,RequestTable ) values (0,0,'filesystemobject');";
                    try
                    {
                        cmdSqlite.ExecuteNonQuery();
                        bCreated = true;
                    }
                    catch
                    {
                        bCreated = false;
                    }
                }
            }
            catch
            {
                bCreated = false;
            }

            return bCreated;
        }

        /// <summary>
        /// Reorganizes the database.
        /// </summary>
        /// <param name="sqlC">The SQL connection.</param>
        /// <returns>True: success. False otherwise.</returns>
        private bool ReorganizeDatabase(System.Data.SQLite.SQLiteConnection sqlC)
        {
            // VACUUM rebuilds the file and frees the space left by the many deleted rows of a
            // rebuild. It needs no other open transaction on the connection.
            bool isReorganized = false;

            try
            {
                // Reorganize the final database.
                using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
                {
                    try
                    {
                        cmdSqlite.CommandText = @"vacuum;";
                        cmdSqlite.ExecuteNonQuery();
                        isReorganized = true;
                    }
                    catch
                    {
                        isReorganized = false;
                    }
                }
            }
            catch
            {
                isReorganized = false;
            }

            return isReorganized;
        }

        /// <summary>
        /// Replaces the temporary table's contents with the main table's. This relies on both
        /// tables having the same column order.
        /// </summary>
        private bool DuplicateTable(System.Data.SQLite.SQLiteConnection sqlC)
        {
            bool bDone = false;

            try
            {
                // Erase temporary table
                this.EraseTable(sqlC, TmpTable);

                using (System.Data.SQLite.SQLiteTransaction tran = sqlC.BeginTransaction())
                {
                    using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
                    {
                        try
                        {
                            cmdSqlite.Transaction = tran;
                            cmdSqlite.CommandText = @"insert or replace into filesystemobject_tmp select * from (filesystemobject);";
                            cmdSqlite.ExecuteNonQuery();
                            // If the insert fails, no commit happens; disposing the transaction
                            // rolls it back, and the temporary table stays empty.
                            tran.Commit();

                            bDone = true;
                        }
                        catch
                        {
                            bDone = false;
                        }
                    }
                }
            }
            catch
            {
                bDone = false;
            }

            return bDone;
        }

        /// <summary>
        /// Erases content of specified table.
        /// </summary>
        /// <param name="sqlC">The SQLiteC Connection.</param>
        /// <param name="targetTable">name of table to clear.</param>
        /// <returns>True: success. False otherwise</returns>
        private bool EraseTable(System.Data.SQLite.SQLiteConnection sqlC, string targetTable)
        {
            bool isCleared = false;

            // A null or empty name returns false without touching the database.
            if (string.IsNullOrEmpty(targetTable))
            {
                return false;
            }

            string req = @"DELETE FROM {0};";
            // The name is formatted into the SQL, so only the two table constants are ever passed
            // in.
            req = string.Format(CultureInfo.InvariantCulture, req, targetTable);

            try
            {
                using (System.Data.SQLite.SQLiteTransaction tran = sqlC.BeginTransaction())
                {
                    using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
                    {
                        try
                        {
                            cmdSqlite.Transaction = tran;
                            cmdSqlite.CommandText = req;
                            cmdSqlite.ExecuteNonQuery();
                            tran.Commit();

                            isCleared = true;
                        }
                        catch
                        {
                            isCleared = false;
                        }
                    }
                }
            }
            catch
            {
                isCleared = false;
            }

            return isCleared;
        }

        /// <summary>
        /// Sets the updateProgress current informations (request field, updateProgress boolean).
        /// </summary>
        /// <param name="tableName">name of table containing file and folders informations.</param>
        /// <param name="updateInProgress">if set to <c>true</c> [update in progress].</param>
        /// <param name="sqlC">The SQLiteC Conection.</param>
        /// <returns>Boolean : True: new updateProgress informations have correctly been updated</returns>
        private bool SetUpdateProgress(string tableName, bool updateInProgress, System.Data.SQLite.SQLiteConnection sqlC)
        {
            // Writes row id 0 of fso_updateprogress, which lookups read through GetRequestTable.
            bool isUpdated = false;

            string req = @"update fso_updateprogress set updateInProgress='{0}',requestTable='{1}' where id=0;";
            // The flag becomes 1 or 0 and the table name is quoted into the literal. Only the
            // table constants are passed here.
            req = string.Format(req, updateInProgress ? 1 : 0, tableName);

            using (System.Data.SQLite.SQLiteCommand cmdSqlite = sqlC.CreateCommand())
            {
                cmdSqlite.CommandText = req;
                try
                {
                    // False when row id 0 is missing, since no row is changed.
                    isUpdated = (cmdSqlite.ExecuteNonQuery() > 0);
                }
                catch
                {
                    isUpdated = false;
                }
            }

            return isUpdated;
        }

        /// <summary>
        /// True when the file name, lowercased and with its last extension removed, equals a
        /// recorded catalog name. "Catalog.db-wal" gives "catalog", so changes to the log or
        /// shared-memory file also count. It is false when the list is empty or null.
        /// </summary>
        private bool CheckForUpdate(string fileName)
        {
            bool bResult = false;

            // a surveiller si scrutation en cours ou update en cours
            if (this.patternFileCheck != null &&
                this.patternFileCheck.Count > 0 &&
                !string.IsNullOrEmpty(fileName))
            {
                try
                {
                    fileName = Path.GetFileNameWithoutExtension(fileName.ToLower());
                    bResult = this.patternFileCheck.Any(x => x == fileName);
                }
                catch (System.ArgumentException)
                {
                }
            }

            return bResult;
        }

        // ########################################################### Event Fsw #########################################################################
        private void WatcherCreated(object sender, FileSystemEventArgs e)
        {
            WriteLog("watcher_Created " + e.Name, LogLevel.Debug);
            try
            {
                if (!this.updateDatabaseIsAlreadyLaunch)
                {
                    FileInfo localFileInfo = new FileInfo(e.FullPath);
                    string ext = localFileInfo.Extension;

                    WriteLog("watcher_Created " + localFileInfo.Name, LogLevel.Debug);

                    // The pattern is not anchored, so any extension containing ".db" passes;
                    // CheckForUpdate then filters by name. e.Name is relative to the watched
                    // folder and compared with exact case against the index file name.
                    if (Regex.IsMatch(ext, @"\.db|\.db-shm|\.db-wal", RegexOptions.IgnoreCase) && e.Name != ShellDataBase)
                    {
                        WriteLog("watcher_Created " + localFileInfo.Name, LogLevel.Info);
                        if (this.CheckForUpdate(localFileInfo.Name))
                        {
                            // Stop then Start restarts the ten-second wait. A burst of events
                            // therefore yields one rebuild after the last event, as long as the
                            // earlier thread is still sleeping.
                            this.StopDiffUpdate();
                            this.StartDiffUpdate(false);
                        }
                    }

                    localFileInfo = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same filtering as WatcherCreated, applied to the new name after a rename.
        /// </summary>
        private void WatcherRenamed(object sender, RenamedEventArgs e)
        {
            WriteLog("watcher_Renamed " + e.Name, LogLevel.Debug);
            try
            {
                if (!this.updateDatabaseIsAlreadyLaunch)
                {
                    FileInfo localFileInfo = new FileInfo(e.FullPath);
                    string ext = localFileInfo.Extension;

                    WriteLog("watcher_Renamed " + localFileInfo.Name, LogLevel.Debug);
                    if (Regex.IsMatch(ext, @"\.db|\.db-shm|\.db-wal", RegexOptions.IgnoreCase) && e.Name != ShellDataBase)
                    {
                        WriteLog("watcher_Renamed " + localFileInfo.Name, LogLevel.Info);
                        if (this.CheckForUpdate(localFileInfo.Name))
                        {
                            this.StopDiffUpdate();
                            this.StartDiffUpdate(false);
                        }
                    }

                    localFileInfo = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same filtering, for a file that no longer exists; FileInfo still yields its name and
        /// extension.
        /// </summary>
        private void WatcherDeleted(object sender, FileSystemEventArgs e)
        {
            WriteLog("watcher_Deleted " + e.Name, LogLevel.Debug);
            try
            {
                if (!this.updateDatabaseIsAlreadyLaunch)
                {
                    FileInfo localFileInfo = new FileInfo(e.FullPath);
                    string ext = localFileInfo.Extension;

                    WriteLog("watcher_Deleted " + localFileInfo.Name, LogLevel.Debug);

                    if (Regex.IsMatch(ext, @"\.db|\.db-shm|\.db-wal", RegexOptions.IgnoreCase) && e.Name != ShellDataBase)
                    {
                        WriteLog("watcher_Deleted " + localFileInfo.Name, LogLevel.Debug);
                        if (this.CheckForUpdate(localFileInfo.Name))
                        {
                            this.StopDiffUpdate();
                            this.StartDiffUpdate(false);
                        }
                    }
                    localFileInfo = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The filter on ChangeType skips other change kinds; only content or attribute changes
        /// reach the rebuild timer.
        /// </summary>
        private void WatcherChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            WriteLog("watcher_Changed " + e.Name, LogLevel.Debug);
            try
            {
                if (!this.updateDatabaseIsAlreadyLaunch && e.ChangeType == WatcherChangeTypes.Changed)
                {
                    FileInfo localFileInfo = new FileInfo(e.FullPath);
                    string ext = localFileInfo.Extension;

                    WriteLog("watcher_Changed " + localFileInfo.Name, LogLevel.Debug);

                    if (Regex.IsMatch(ext, @"\.db|\.db-shm|\.db-wal", RegexOptions.IgnoreCase) && e.Name != ShellDataBase)
                    {
                        Trace.WriteLine("watcher_Changed " + localFileInfo.Name);
                        WriteLog("watcher_Changed " + localFileInfo.Name, LogLevel.Info);
                        if (this.CheckForUpdate(localFileInfo.Name))
                        {
                            this.StopDiffUpdate();
                            this.StartDiffUpdate(false);
                        }
                    }

                    localFileInfo = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Interrupting a thread that is sleeping in LaunchUpdate makes Sleep throw, and
        /// LaunchUpdate's catch ends the thread without rebuilding. Clearing the field lets
        /// StartDiffUpdate create a fresh thread.
        /// </summary>
        private void StopDiffUpdate()
        {
            lock (SyncThread)
            {
                if (this.threadDiffUpdate != null)
                {
                    try
                    {
                        Trace.WriteLine("Thread Interrupt");
                        this.threadDiffUpdate.Interrupt();
                        this.threadDiffUpdate = null;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// At most one pending rebuild thread, also when watchers call at once. It runs in the
        /// background, so it does not keep the process alive.
        /// </summary>
        private void StartDiffUpdate(bool forceUpdate)
        {
            lock (SyncThread)
            {
                try
                {
                    if (this.threadDiffUpdate == null)
                    {
                        // The lambda captures forceUpdate. A forced request arriving while a
                        // thread is already pending is dropped, and the pending thread keeps its
                        // own flag.
                        this.threadDiffUpdate = new Thread(() => this.LaunchUpdate(forceUpdate));
                        this.threadDiffUpdate.Name = "Launch Diff Thread";
                        this.threadDiffUpdate.IsBackground = true;
                        this.threadDiffUpdate.Start();
                    }
                }
                catch
                {
                    this.threadDiffUpdate = null;
                }
            }
        }

        /// <summary>
        /// Runs on the background thread. It sleeps ten seconds, then, if no rebuild is running,
        /// calls UpdateDatabase. An interrupt during the sleep or any error from the update is
        /// swallowed by the outer catch.
        /// </summary>
        private void LaunchUpdate(bool forceUpdate)
        {
            try
            {
                // The wait gives StopDiffUpdate a window to cancel this run when further watcher
                // events arrive.
                Thread.Sleep(10000);

                Trace.WriteLine("LaunchUpdate");
                lock (SyncUpdate)
                {
                    // Checked under SyncUpdate, so a second thread that gets here during a rebuild
                    // logs a skip instead of running another.
                    if (!this.updateDatabaseIsAlreadyLaunch)
                    {
                        WriteLog("Launch Update", LogLevel.Info);
                        // Set before the update so the watcher handlers ignore events caused while
                        // the catalogs are read.
                        this.updateDatabaseIsAlreadyLaunch = true;
                        try
                        {
                            this.UpdateDatabase(forceUpdate);
                        }
                        finally
                        {
                            Trace.WriteLine("Reset Thread Diff");
                            // Cleared after the update, even a failed one, so the next watcher
                            // event can start a new thread.
                            this.threadDiffUpdate = null;
                            this.updateDatabaseIsAlreadyLaunch = false;
                        }
                    }
                    else
                    {
                        WriteLog("Skip Update", LogLevel.Info);
                        Trace.WriteLine("Skip Thread Diff");
                    }
                }
            }
            catch
            {
            }
        }
    }

    #endregion Functions
}
