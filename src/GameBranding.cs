/*
 * Starts one foreground thread that, while the game runs, finds every top-level window of any
 * process with the game's name. It replaces the old name in that window's title with the brand,
 * and it sets the window's big and small icons and its window-class icons. A named mutex lets only
 * one watcher run at a time. The loop polls every 250 ms until the game is first seen, then every
 * second. It ends 15 seconds after the last sighting, or after two minutes if the game never
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace NordeLia;

/// <summary>
/// Replaces the game's window titles and icons with MiveMex.
///
/// The windows are edited from the outside: the old name in a title is
/// replaced, and the window and window-class icons are set to the brand's.
/// </summary>
internal static class GameBranding
{
    const string Brand = "MiveMex";

    /// <summary>
    /// Matches the old name with or without its second word and any whitespace between them, in any
    /// case, and every match in a title is replaced.
    /// </summary>
    static readonly Regex OldName = new(@"Conquer(\s*Online)?", RegexOptions.IgnoreCase);


    /// <summary>
    /// The 64-bit user32 exports SetClassLongPtrW and the 32-bit one has SetClassLongW;
    /// SetClassLongPtr below chooses between them by pointer size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW", SetLastError = true)]
    static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetClassLongW", SetLastError = true)]
    static extern uint SetClassLong32(IntPtr hWnd, int index, uint value);

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder s, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool SetWindowText(IntPtr hWnd, string s);

    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    const int WM_SETICON = 0x0080, WM_GETICON = 0x007F;
    const int ICON_SMALL = 0, ICON_BIG = 1;
    /// <summary>
    /// Negative class-field indexes for the class's big and small icons.
    /// </summary>
    const int GCLP_HICON = -14, GCLP_HICONSM = -34;


    /// Watches the game's windows on a separate thread until the game closes.
    /// The icons are copies, so the caller keeps its own.
    public static void Watch(string gameExePath, System.Drawing.Icon? icon)
    {
        string name = System.IO.Path.GetFileNameWithoutExtension(gameExePath);
        // Fixed 32 and 16 pixel copies whose handles stay in use for the whole loop; with no icon
        // both are null and only titles change.
        var big = icon != null ? new System.Drawing.Icon(icon, 32, 32) : null;
        var small = icon != null ? new System.Drawing.Icon(icon, 16, 16) : null;
        // A foreground thread keeps the launcher process alive until the loop ends.
        var t = new System.Threading.Thread(() =>
        {
            // initiallyOwned true makes the first creator the owner at once; a later watcher sees
            // mine false and leaves without touching any window.
            using var once = new System.Threading.Mutex(true, "MiveMexBranding", out bool mine);
            if (!mine) return; // another watcher is already running
            try { Loop(name, big, small); }
            finally { try { once.ReleaseMutex(); } catch { } }
        }) { IsBackground = false, Name = "GameBranding" };
        t.Start();
    }



    static void Loop(string processName, System.Drawing.Icon? big, System.Drawing.Icon? small)
    {
        // Matched by process name, not by the pid that was started:
        // which processes are running right now.
        var started = DateTime.Now;
        var seenGame = DateTime.MinValue;
        var iconSet = new HashSet<IntPtr>(); // window-class icons written per IntPtr
        while (true)
        {
            // The pid set is rebuilt on every pass, so a game restarted with a new pid is still
            // picked up.
            var pids = new HashSet<uint>();
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(processName))
            { pids.Add((uint)p.Id); p.Dispose(); }
            if (pids.Count > 0)
            {
                seenGame = DateTime.Now;
                EnumWindows((hWnd, _) =>
                {
                    GetWindowThreadProcessId(hWnd, out uint pid);
                    // Returning true keeps EnumWindows going; windows of other processes are
                    // skipped.
                    if (!pids.Contains(pid)) return true;
                    Rename(hWnd);
                    if (big != null && IsWindowVisible(hWnd))
                    {
                        // An icon is sent only when the window's current one differs, so repeated
                        // passes do not keep sending WM_SETICON.
                        if (SendMessage(hWnd, WM_GETICON, (IntPtr)ICON_BIG, IntPtr.Zero) != big.Handle)
                            SendMessage(hWnd, WM_SETICON, (IntPtr)ICON_BIG, big.Handle);
                        if (SendMessage(hWnd, WM_GETICON, (IntPtr)ICON_SMALL, IntPtr.Zero) != small!.Handle)
                            SendMessage(hWnd, WM_SETICON, (IntPtr)ICON_SMALL, small!.Handle);
                        // iconSet lasts across passes and is never pruned, so the class icons are
                        // written once per window handle.
                        if (iconSet.Add(hWnd))
                        {
                            // The window-class icons too, once per window.
                            SetClassLongPtr(hWnd, GCLP_HICON, big.Handle);
                            SetClassLongPtr(hWnd, GCLP_HICONSM, small!.Handle);
                        }
                    }
                    return true;
                }, IntPtr.Zero);
            }
            else if (seenGame != DateTime.MinValue
                ? DateTime.Now - seenGame > TimeSpan.FromSeconds(15)
                : DateTime.Now - started > TimeSpan.FromMinutes(2))
                break;
            // Example: before the first sighting, two minutes of waiting is about 480 polls; after
            // it, one poll a second.
            System.Threading.Thread.Sleep(seenGame == DateTime.MinValue ? 250 : 1000);
        }
    }


    /// Replaces the old name in the window title with the brand.
    static void Rename(IntPtr hWnd)
    {
        int len = GetWindowTextLength(hWnd);
        // Zero means no title or an error; such windows keep their text.
        if (len <= 0) return;
        // One extra character for the terminating null, which GetWindowText counts in its buffer
        // size.
        var sb = new System.Text.StringBuilder(len + 1);
        GetWindowText(hWnd, sb, sb.Capacity);
        string t = sb.ToString();
        if (!OldName.IsMatch(t)) return;
        SetWindowText(hWnd, OldName.Replace(t, Brand));
    }


    static void SetClassLongPtr(IntPtr hWnd, int index, IntPtr value)
    {
        // IntPtr.Size 8 means a 64-bit process; in a 32-bit one the handle fits in 32 bits and is
        // passed as uint.
        if (IntPtr.Size == 8)
            SetClassLongPtr64(hWnd, index, value);
        else
            SetClassLong32(hWnd, index, unchecked((uint)value.ToInt32()));
    }
}
