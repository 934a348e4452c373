/*
 * Drives the Windows taskbar button's progress indicator through the shell's ITaskbarList3 COM
 * interface. The COM object is created and initialised once, lazily, on the first call that gets
 * past the handle and platform check. If creation fails, or the OS isn't Windows, calls return
 * without effect. Exceptions from the COM calls are swallowed, so showing progress can never fail
 * the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtatra.App.Services;

/// <summary>
/// Updates the Windows taskbar button with determinate progress / error /
/// paused states via the <c>ITaskbarList3</c> COM interface. No-op on
/// non-Windows platforms or when the COM object cannot be created.
/// </summary>
public static class TaskbarProgressService
{
    /// <summary>
    /// Lazy runs the factory once and caches its result, including null. A failed creation is
    /// therefore not retried.
    /// </summary>
    private static readonly Lazy<ITaskbarList3?> TaskbarList = new(() =>
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var list = (ITaskbarList3)new TaskbarInstance();
            // HrInit must succeed before any other method of the interface is used. If it throws,
            // the catch below yields null.
            list.HrInit();
            return list;
        }
        catch
        {
            return null;
        }
    });

    /// <summary>
    /// Sets the progress state / fraction of the top-level window's taskbar
    /// button. <paramref name="fraction"/> is 0..1 and only applied for
    /// <see cref="TaskbarProgressState.Normal"/>,
    /// <see cref="TaskbarProgressState.Error"/> and
    /// <see cref="TaskbarProgressState.Paused"/>.
    /// </summary>
    public static void SetProgress(IntPtr hwnd, double fraction, TaskbarProgressState state)
    {
        if (hwnd == IntPtr.Zero || !OperatingSystem.IsWindows()) return;
        try
        {
            var list = TaskbarList.Value;
            if (list is null) return;
            // The state is always applied. The value is only set for states that show a bar with a
            // position.
            list.SetProgressState(hwnd, state);
            if (state is TaskbarProgressState.Normal or TaskbarProgressState.Error or TaskbarProgressState.Paused)
            {
                // Scaled to thousandths after clamping to 0..1. For example, 0.4567 becomes 456 of
                // 1000 after the cast truncates, and 1.3 becomes 1000.
                var clamped = Math.Clamp(fraction, 0, 1);
                list.SetProgressValue(hwnd, (ulong)(clamped * 1000), 1000);
            }
        }
        catch
        {
        }
    }

    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"),
     ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    private class TaskbarInstance { }

    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        /// <summary>
        /// For an IUnknown-based ComImport interface, the declaration order defines the vtable
        /// slots. Methods unused here must stay in place and in this order.
        /// </summary>
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
        void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);
        void SetProgressState(IntPtr hwnd, TaskbarProgressState tbpFlags);
        void RegisterTab(IntPtr hwndTab, IntPtr hwndMDI);
        void UnregisterTab(IntPtr hwndTab);
        void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);
        void SetTabActive(IntPtr hwndTab, IntPtr hwndMDI, uint dwReserved);
        void ThumbBarAddButtons(IntPtr hwnd, uint cButtons, IntPtr pButton);
        void ThumbBarUpdateButtons(IntPtr hwnd, uint cButtons, IntPtr pButton);
        void ThumbBarSetImageList(IntPtr hwnd, IntPtr himl);
        void SetOverlayIcon(IntPtr hwnd, IntPtr hIcon, [MarshalAs(UnmanagedType.LPWStr)] string pszDescription);
        void SetThumbnailTooltip(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string pszTip);
        void SetThumbnailClip(IntPtr hwnd, IntPtr prcClip);
    }
}
