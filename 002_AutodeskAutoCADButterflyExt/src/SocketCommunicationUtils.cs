using System;
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.ButterflyExt
{
    #region Structures

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    };

    #endregion

    #region Delegates
    /// <summary>
    /// Used to invoke methods when client does not have a valid login.
    /// </summary>
    /// <param name="forcedRemotely"></param>
    /// <param name="effectiveNonce"></param>
    public delegate void UserNotConnectedHandler(Boolean forcedRemotely, String effectiveNonce);

    /// <summary>
    /// Used to invoke when there is a progress on upload operation
    /// </summary>
    /// <param name="progress"></param>
    public delegate void UploadProgressHandler(double progress);

    public delegate void StopSyncHandler(int primaryVersionId);

    #endregion
}
