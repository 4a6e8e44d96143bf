/*
 * Tracks a game process's window and reports where an overlay window should sit over it. Main
 * polls every 100 ms until the game or parent process exits. Each pass it uses GameWindow to pick
 * the target window, makes that window the overlay's owner, and prints a JSON line with the client
 * area's screen position, size and visibility. Exit codes are 2 for a wrong argument count, 1 for
 * any exception and 0 once either process ends.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

static class OverlayHost
{
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }
    private struct POINT { public int X; public int Y; }
    private delegate bool WindowCallback(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref POINT point);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetOwner(IntPtr window, int index, IntPtr owner);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] static extern bool EnumWindows(WindowCallback callback, IntPtr parameter);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr window, uint flags);

    /// <summary>
    /// Prefers the root of the foreground window when it belongs to the game, is visible and is not
    /// minimized. Otherwise it takes the first top-level game window that is visible, not minimized
    /// and at least 128x96 in client size. If none matches it returns previous, so a brief miss
    /// keeps the last target.
    /// </summary>
    static IntPtr GameWindow(int pid, IntPtr previous, IntPtr foreground, uint foregroundPid) {
        if (foregroundPid == pid) {
            IntPtr root = GetAncestor(foreground, 2);
            if (root != IntPtr.Zero && IsWindowVisible(root) && !IsIconic(root)) return root;
        }
        IntPtr found = IntPtr.Zero;
        EnumWindows(delegate(IntPtr window, IntPtr parameter) {
            uint windowPid;
            GetWindowThreadProcessId(window, out windowPid);
            RECT area;
            if (windowPid == pid && IsWindowVisible(window) && !IsIconic(window) && GetClientRect(window, out area) && area.Right >= 128 && area.Bottom >= 96) {
                found = window;
                // Returning false stops EnumWindows at the first match.
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found == IntPtr.Zero ? previous : found;
    }

    static int Main(string[] args) {
        // Arguments are the game pid, the overlay window handle as a number, and the parent pid.
        if (args.Length != 3) return 2;
        try {
            // -4 requests per-monitor v2 DPI awareness so coordinates are physical pixels; older
            // systems lacking that entry point fall back to system DPI awareness.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { SetProcessDPIAware(); }
            int gamePid = int.Parse(args[0]);
            IntPtr overlayWindow = new IntPtr(long.Parse(args[1]));
            Process game = Process.GetProcessById(gamePid);
            Process parent = Process.GetProcessById(int.Parse(args[2]));
            IntPtr ownerWindow = IntPtr.Zero;
            string last = "";
            while (!game.HasExited && !parent.HasExited) {
                game.Refresh();
                IntPtr foreground = GetForegroundWindow();
                uint foregroundPid;
                GetWindowThreadProcessId(foreground, out foregroundPid);
                IntPtr window = GameWindow(gamePid, ownerWindow, foreground, foregroundPid);
                if (window != IntPtr.Zero) {
                    // Index -8 sets the owner of a top-level window; this is done only when the
                    // target changes.
                    if (ownerWindow != window) { SetOwner(overlayWindow, -8, window); ownerWindow = window; }
                    RECT area; POINT origin = new POINT();
                    // origin starts at (0,0), so ClientToScreen yields the client area's top-left
                    // on screen, and the client rect's Right and Bottom are its width and height.
                    if (GetClientRect(window, out area) && ClientToScreen(window, ref origin)) {
                        // Focus on the overlay itself also counts, so clicking the overlay does
                        // not hide it.
                        bool visible = (foregroundPid == gamePid || foreground == overlayWindow) && !IsIconic(window) && IsWindowVisible(window);
                        string state = "{\"x\":" + origin.X + ",\"y\":" + origin.Y + ",\"width\":" + area.Right + ",\"height\":" + area.Bottom + ",\"visible\":" + (visible ? "true" : "false") + ",\"foregroundPid\":" + foregroundPid + ",\"windowVisible\":" + (IsWindowVisible(window) ? "true" : "false") + ",\"minimized\":" + (IsIconic(window) ? "true" : "false") + "}";
                        // Only changed states are printed, so a window that does not move prints
                        // once.
                        if (state != last) { Console.WriteLine(state); last = state; }
                    }
                }
                Thread.Sleep(100);
            }
            return 0;
        } catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
    }
}
