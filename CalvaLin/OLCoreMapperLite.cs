using System;
using System.Collections.Generic;
using System.IO;

namespace CalvaLin
{
    /// <summary>
    /// Asks the online backup client (OLCoreWrapper.dll through NativeMethod32Bit or
    /// NativeMethod64Bit) about the items the index does not hold. Every failure, such as the
    /// wrapper not being installed, leaves no channel or no answer and is not thrown.
    /// </summary>
    public class OLCoreMapperLite
    {
        private IntPtr channel = IntPtr.Zero;

        /// <summary>
        /// Closes the channel held, if any, then opens one to CloudURI (or the default server) as
        /// MachineID / RememberID, and stores the URL used as the configuration's CloudURI. The
        /// channel is kept only when the status has USER_OK.
        /// </summary>
        public void OpenConnection(Dictionary<string, string> configuration)
        {
            try
            {
                this.CloseChannel();

                string serverURL;
                string login;
                string password;
                configuration.TryGetValue("CloudURI", out serverURL);
                configuration.TryGetValue("MachineID", out login);
                configuration.TryGetValue("RememberID", out password);
                if (String.IsNullOrEmpty(serverURL))
                {
                    serverURL = "api.vault.example";
                }

                configuration["CloudURI"] = serverURL;

                UserStatusEnum status = UserStatusEnum.USER_UNKNOWN_STATUS;
                this.channel = Environment.Is64BitOperatingSystem
                    ? NativeMethod64Bit.OpenChannel(serverURL, login, password, ref status)
                    : NativeMethod32Bit.OpenChannel(serverURL, login, password, ref status);
                if (!status.HasFlag(UserStatusEnum.USER_OK))
                {
                    this.CloseChannel();
                }
            }
            catch
            {
                this.channel = IntPtr.Zero;
            }
        }

        public bool FileOrFolderExists(FileInfo targetFileOrFolder)
        {
            bool? fileOrFolderIsUpToDate;
            return this.FileOrFolderExists(targetFileOrFolder, out fileOrFolderIsUpToDate);
        }

        /// <summary>
        /// CheckFile's retcode 0 means found and up to date, 1 found and not up to date, anything
        /// else not found. A non-zero return of CheckFile means no answer.
        /// </summary>
        public bool FileOrFolderExists(FileInfo targetFileOrFolder, out bool? fileOrFolderIsUpToDate)
        {
            fileOrFolderIsUpToDate = null;
            if (this.channel == IntPtr.Zero || targetFileOrFolder == null)
            {
                return false;
            }

            try
            {
                long size = targetFileOrFolder.Attributes.HasFlag(FileAttributes.Directory) ? 0 : targetFileOrFolder.Length;
                long fileDate = targetFileOrFolder.LastWriteTimeUtc.ToFileTimeUtc();
                long fileid = 0, archid = 0, foldercode = 0;
                int retcode = 0, reasoncode = 0;
                int result = Environment.Is64BitOperatingSystem
                    ? NativeMethod64Bit.CheckFile(this.channel, targetFileOrFolder.FullName, size, fileDate, ref fileid, ref archid, ref foldercode, ref retcode, ref reasoncode)
                    : NativeMethod32Bit.CheckFile(this.channel, targetFileOrFolder.FullName, size, fileDate, ref fileid, ref archid, ref foldercode, ref retcode, ref reasoncode);
                if (result != 0 || (retcode != 0 && retcode != 1))
                {
                    return false;
                }

                fileOrFolderIsUpToDate = retcode == 0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void CloseChannel()
        {
            if (this.channel != IntPtr.Zero)
            {
                IntPtr handle = this.channel;
                this.channel = IntPtr.Zero;
                if (Environment.Is64BitOperatingSystem)
                {
                    NativeMethod64Bit.CloseChannel(handle);
                }
                else
                {
                    NativeMethod32Bit.CloseChannel(handle);
                }
            }
        }
    }
}
