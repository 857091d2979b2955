/*
 * Declares native entry points in a wrapper DLL at a fixed absolute path. OpenChannel returns a
 * handle, CheckFile uses it, and CloseChannel releases it, so calls must follow that order. A
 * version constant sits alongside.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using CalvaLin.Context;

namespace CalvaLin
{
    internal class NativeMethod32Bit
    {
        /// <summary>
        /// Strings go to the native side as UTF-16 pointers. Status is a by-reference 32-bit int
        /// that the native call may set to UserStatusEnum flags.
        /// </summary>
        [DllImport("C:\\Program Files\\Torritix Backup and Recovery\\Components\\Shell\\OLCoreWrapper.dll", EntryPoint = "OpenChannel", 
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr OpenChannel([MarshalAs(UnmanagedType.LPTStr)] string ServerURL, [MarshalAs(UnmanagedType.LPTStr)] string UserLogin, [MarshalAs(UnmanagedType.LPTStr)] string UserPassword, [MarshalAs(UnmanagedType.I4)] ref UserStatusEnum status);

        /// <summary>
        /// The five ref arguments let the native call write its results back into the caller's
        /// variables.
        /// </summary>
        [DllImport("C:\\Program Files\\Torritix Backup and Recovery\\Components\\Shell\\OLCoreWrapper.dll", EntryPoint = "CheckFile",
           CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CheckFile(IntPtr socket, String localpath, Int64 size, Int64 filedate, ref Int64 fileid, ref Int64 archid, ref Int64 foldercode, ref Int32 retcode, ref Int32 reasoncode);

        [DllImport("C:\\Program Files\\Torritix Backup and Recovery\\Components\\Shell\\OLCoreWrapper.dll", EntryPoint = "CloseChannel",
           CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CloseChannel(IntPtr SocketHandle);
    }

    public class ModuleInfo
    {
        public const string ModuleVersion = "1.0.0.48817";
    }
}
