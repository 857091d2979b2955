/*
 * Declares the same three native entry points as NativeMethod32Bit, bound to a wrapper DLL under
 * the Program Files (x86) folder instead. The handle returned by OpenChannel is what CheckFile and
 * CloseChannel take.
 */
using System;
using System.Runtime.InteropServices;

namespace CalvaLin
{
    internal class NativeMethod64Bit
    {
        /// <summary>
        /// DllImport loads the library and resolves the export only on the first call, so a missing
        /// DLL shows up as an exception then, not when the class loads.
        /// </summary>
        [DllImport("C:\\Program Files (x86)\\Torritix Backup and Recovery\\Components\\Shell\\OLCoreWrapper.dll", EntryPoint = "OpenChannel",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr OpenChannel([MarshalAs(UnmanagedType.LPTStr)] string ServerURL, [MarshalAs(UnmanagedType.LPTStr)] string UserLogin,
            [MarshalAs(UnmanagedType.LPTStr)] string UserPassword, 
            [MarshalAs(UnmanagedType.I4)] ref UserStatusEnum status);

        [DllImport("C:\\Program Files (x86)\\Torritix Backup and Recovery\\Components\\Shell\\OLCoreWrapper.dll", EntryPoint = "CheckFile",
           CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CheckFile(IntPtr socket, String localpath, 
            Int64 size, Int64 filedate, ref Int64 fileid, ref Int64 archid, ref Int64 foldercode, ref Int32 retcode, ref Int32 reasoncode);

        /// <summary>
        /// Takes the handle returned by OpenChannel and returns nothing.
        /// </summary>
        [DllImport("C:\\Program Files (x86)\\Torritix Backup and Recovery\\Components\\Shell\\OLCoreWrapper.dll", EntryPoint = "CloseChannel",
           CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CloseChannel(IntPtr SocketHandle);
    }
}
