/*
 * Routes the mouse's back and forward side buttons to a per-window callback by subclassing the
 * window procedure through comctl32, and offers a separate helper that hides the system caret.
 * Attach records the callback for a window handle and installs the subclass only on the first call
 * for that handle. WindowProc turns WM_XBUTTONUP and the browser WM_APPCOMMAND codes into a bool,
 * where true means back. Every other message is passed on to DefSubclassProc.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SoundyNative.Services;

/// <summary>
/// Боковые кнопки мыши (назад/вперёд) на уровне окна: подкласс HWND ловит WM_XBUTTONUP и
/// WM_APPCOMMAND, который Windows поднимает от дочерних окон содержимого.
/// </summary>
public static class MouseSideButtons
{
    private const uint WM_XBUTTONUP = 0x020C;
    private const uint WM_APPCOMMAND = 0x0319;
    private const int XBUTTON1 = 1;
    private const int APPCOMMAND_BROWSER_BACKWARD = 1;
    private const int APPCOMMAND_BROWSER_FORWARD = 2;

    private delegate IntPtr SubclassProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, IntPtr id, IntPtr refData);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(IntPtr hWnd, SubclassProc proc, IntPtr id, IntPtr refData);

    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Kept in a static field so the garbage collector cannot reclaim the delegate while native
    /// code still holds a pointer to it.
    /// </summary>
    private static readonly SubclassProc Proc = WindowProc;
    private static readonly Dictionary<IntPtr, Action<bool>> Handlers = new();

    /// <summary>Вызывается при каждой активации окна; подкласс ставится один раз, обработчик обновляется.</summary>
    public static void Attach(IntPtr hwnd, Action<bool> navigate)
    {
        if (hwnd == IntPtr.Zero) return;
        lock (Handlers)
        {
            bool attached = Handlers.ContainsKey(hwnd);
            // The callback is replaced on every call, so attaching the same window again keeps one
            // subclass but uses the latest callback.
            Handlers[hwnd] = navigate;
            if (!attached) SetWindowSubclass(hwnd, Proc, (IntPtr)0x53444E59, IntPtr.Zero);
        }
    }

    private static IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, IntPtr id, IntPtr refData)
    {
        bool? backwards = msg switch
        {
            WM_XBUTTONUP => ((wParam.ToInt64() >> 16) & 0xFFFF) == XBUTTON1,
            WM_APPCOMMAND => (((lParam.ToInt64() >> 16) & 0xFFFF) & 0x0FFF) switch
            {
                APPCOMMAND_BROWSER_BACKWARD => true,
                APPCOMMAND_BROWSER_FORWARD => false,
                _ => null,
            },
            _ => null,
        };
        Action<bool>? handler = null;
        if (backwards != null) lock (Handlers) Handlers.TryGetValue(hWnd, out handler);
        if (handler == null) return DefSubclassProc(hWnd, msg, wParam, lParam);
        handler(backwards!.Value);
        // Returning 1 marks the message as handled, so it does not go on to the default
        // processing.
        return (IntPtr)1;
    }
}

/// <summary>Системная каретка Windows поверх своей анимированной (SmoothCaret) не нужна.</summary>
public static class CursorService
{
    [DllImport("user32.dll")]
    private static extern bool HideCaret(IntPtr hWnd);

    public static void HideNativeCaret(IntPtr hwnd) => HideCaret(hwnd);
}
