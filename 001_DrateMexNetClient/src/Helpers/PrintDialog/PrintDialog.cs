/*
 * Declares the possible outcomes of an extended print dialog and the native functions needed to
 * show one. PrintDlgEx takes a raw pointer, so the caller must marshal its structure into
 * unmanaged memory first. GlobalLock, GlobalUnlock and GlobalFree give access to movable memory
 * handles and release them. GetActiveWindow, GetDesktopWindow and MessageBox supply an owner
 * window and report messages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Security;
using System.Printing;

namespace DrateMex.Net.Client.Helpers.PrintDialog
{
    /// <summary>
    /// The numbers are fixed at 0, 1 and 2 so that an integer action code from the native dialog
    /// can be cast straight to this enum.
    /// </summary>
    public enum PrintDialogExResult: int
    {
        Cancel    =  0,
        Print    = 1,
        ApplySetting = 2,
    }

    internal static class UnsafeNativeMethods
    {
        /// <summary>
        /// Returns an HRESULT as an int instead of throwing, so callers must check it before they
        /// read any result from the structure.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
            [DllImport("comdlg32.dll", CharSet = CharSet.Auto)]
        internal static extern int PrintDlgEx(IntPtr pdex);


        [DllImport("kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        internal static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Each lock must be matched by GlobalUnlock before the handle is passed to GlobalFree.
        /// </summary>
        [DllImport("kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        internal static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        internal static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("user32.dll", CharSet=CharSet.Auto, ExactSpelling=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll", CharSet=CharSet.Auto, ExactSpelling=true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr GetActiveWindow();

        /// <summary>
        /// HandleRef keeps the owner object reachable until the native call returns.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true, BestFitMapping=false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int MessageBox( HandleRef hWnd, string text, string caption, int type);

    }
}
