/*
 * Declares P/Invoke bindings for the native XCloudSDK.dll, covering initialisation and teardown,
 * callback registration, device login, record search, playback, download, firmware upgrade, device
 * search and snapshots. Results come back as ints, and events arrive through the
 * XsdkMessageCallback delegate passed to XCloudSDK_RegisterCallback. Several functions are bound
 * twice to the same entry point: once with ANSI and once with UTF-8 marshalling for their
 * parameter string. StrError and PtrToAnsi copy native ANSI strings into managed strings.
 */
using System;
using System.Runtime.InteropServices;

namespace WelbeTia.Services
{
    internal static class XCloudSdk
    {
        /// <summary>
        /// Every import uses this single library name, so pointing at a different native library
        /// needs only this change.
        /// </summary>
        private const string Dll = "XCloudSDK.dll";

        /// <summary>
        /// Integer codes as the native library numbers them. Because they are const, their values
        /// are compiled into any caller that uses them.
        /// </summary>
        public const int ESXSDK_DEV_SNAP = 12106;
        public const int ESXSDK_MEDIA_START_REAL_PLAY = 12002;
        public const int EUIMSG_PLAY_SAVE_IMAGE_FILE = 30007;
        public const int ESXSDK_ON_SEARCH_DEVICES = 13001;
        public const int ESXSDK_MEDIA_ON_PLAY_STATE = 13002;

        public const int ESXSDK_DEV_LOGIN = 12001;
        public const int ESXSDK_MEDIA_START_RECORD_PLAY = 12004;
        public const int ESXSDK_MEDIA_DOWN_RECORD_FILE = 12005;
        public const int ESXSDK_MEDIA_DOWN_IMAGES_FILE = 12006;
        public const int ESXSDK_DEV_FIND_FILE = 12105;
        public const int ESXSDK_DEV_FIND_FILE_BYTIME = 12111;
        public const int EState_Media_DataEnd = 9;
        public const int EXCMD_DOWNLOAD_DATA = 1426;

        public const int ESXSDK_DEV_UPGRADE = 13006;
        public const int ESXSDK_DEV_UPGRADE_DOWNLOAD = 13401;

        /// <summary>
        /// The JSON parameter string is marshalled as ANSI, so characters outside the system code
        /// page may not survive.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Init(string sJsonParam);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern void XCloudSDK_UnInit();

        /// <summary>
        /// The native side keeps a function pointer made from pMsgCallback. The caller must hold a
        /// reference to the delegate for as long as callbacks can arrive, or the garbage collector
        /// may collect it.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_RegisterCallback(XsdkMessageCallback pMsgCallback, IntPtr pUserData);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern void XCloudSDK_UnRegister(int hUser);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_SetLocalUserNameAndPwd(string szDevId, string szUser, string szPwd);

        /// <summary>
        /// nSeq defaults to 0 here and in the other imports that declare it that way, so callers
        /// may omit it.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_DevLogin(int hUser, string szDevId, int nSeq = 0);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_DevLogout(string szDevId);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_FindRecordFile(int hUser, string szDevId, string szParam, int nSeq = 0);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_FindRecordFileByTime(int hUser, string szDevId, string szParam, int nSeq = 0);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordPlay(int hUser, string szDevId, string szParam, IntPtr hWnd, int nSeq = 0);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern void XCloudSDK_Device_StopMediaPlay(int nPlayHandle);

        /// <summary>
        /// Marshalled as a four-byte Win32 BOOL, not a one-byte value.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_Device_MediaPause(int nPlayHandle, [MarshalAs(UnmanagedType.Bool)] bool bPause);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordDownloadByTime(int hUser, string szDevId, string szParam, int nSeq = 0);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordDownload(int hUser, string szDevId, string szParam, int nSeq = 0);

        /// <summary>
        /// Binds the same native function as XCloudSDK_Device_MediaRecordDownloadByTime, but
        /// szParam is sent as UTF-8 bytes while szDevId stays ANSI.
        /// </summary>
        [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaRecordDownloadByTime", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordDownloadByTime_Utf8(
            int hUser,
            string szDevId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szParam,
            int nSeq = 0);

        /// <summary>
        /// Same pairing for MediaRecordDownload: only szParam switches to UTF-8.
        /// </summary>
        [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaRecordDownload", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaRecordDownload_Utf8(
            int hUser,
            string szDevId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szParam,
            int nSeq = 0);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_UpgradeByFile(int hUser, string szDevId, string szFileName, int nTimeout, int nSeq);

        /// <summary>
        /// UTF-8 variant of UpgradeByFile, so a file path with non-ASCII characters reaches the
        /// native code as UTF-8 bytes instead of being narrowed to the ANSI code page.
        /// </summary>
        [DllImport(Dll, EntryPoint = "XCloudSDK_Device_UpgradeByFile", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_UpgradeByFile_Utf8(
            int hUser,
            string szDevId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szFileName,
            int nTimeout,
            int nSeq);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaSeekToTime(int nPlayHandle, string szTime);

        /// <summary>
        /// UTF-8 variant of the seek call; only the time string changes encoding.
        /// </summary>
        [DllImport(Dll, EntryPoint = "XCloudSDK_Device_MediaSeekToTime", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_MediaSeekToTime_Utf8(
            int nPlayHandle,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string szTime);

        /// <summary>
        /// nSearchTime defaults to 10000; its unit is defined by the native library.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_Device_SearchDevices(int hUser, int nSearchTime = 10000, int nSeq = 0);

        /// <summary>
        /// DevSnap and XSDK_StrError use Cdecl while the other imports use StdCall. The convention
        /// must match the native export, because a mismatch unbalances the stack on 32-bit x86.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Device_DevSnap(int hUser, string szDevId, int nChannel, string szParam, int nSeq);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr XSDK_StrError(int code);

        /// <summary>
        /// No CharSet is given, so both strings use the default ANSI marshalling.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int XCloudSDK_Device_MediaRealPlay(
            int hUser,
            string szDevId,
            int nChannel,
            int nStreamType,
            IntPtr hWnd,
            int nSeq = 0,
            string szJsonParam = "");

        /// <summary>
        /// szFileName is passed as ANSI and has no UTF-8 variant, unlike the file name in
        /// UpgradeByFile.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int XCloudSDK_Play_MediaSnapImageEx(
            int nPlayHandle,
            string szFileName,
            int nChannel_index,
            string param = "");

        /// <summary>
        /// Looks up the text for a result code and returns null when the library gives no pointer.
        /// The native buffer is only read and never freed here, so the library keeps ownership of
        /// it.
        /// </summary>
        public static string StrError(int code)
        {
            var p = XSDK_StrError(code);
            return p == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(p);
        }

        /// <summary>
        /// Same conversion for any native ANSI pointer, such as those a callback receives; a zero
        /// pointer gives null.
        /// </summary>
        public static string PtrToAnsi(IntPtr p)
        {
            return p == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(p);
        }

        /// <summary>
        /// StdCall must match how the library calls back. szString is converted from ANSI before
        /// the handler runs, and lParam is a 64-bit long on every platform.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int XsdkMessageCallback(
            int hObject,
            int nMsgId,
            int nParam1,
            int nParam2,
            int nParam3,
            [MarshalAs(UnmanagedType.LPStr)] string szString,
            IntPtr pObject,
            long lParam,
            int nSeq,
            IntPtr pUserData,
            IntPtr pMsg);
    }
}
