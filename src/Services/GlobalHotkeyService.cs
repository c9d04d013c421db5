/*
 * Runs a low-level keyboard hook on its own thread with a message loop; the first non-empty
 * SetBindings starts it, and Dispose or an empty list stops it. For each key-down, the key name
 * and the modifiers currently held are checked against the bindings in order. The first match is
 * handed to the dispatch delegate and the key is swallowed. The binding list is replaced as a
 * whole, so the hook thread always reads a complete list.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ScreenShotPro.Services;

/// <summary>
/// Atajos globales con un gancho de teclado de bajo nivel, para distinguir el Ctrl derecho (RCTRL) del izquierdo.
/// Las teclas de un atajo reconocido no llegan a la aplicación activa.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
    [StructLayout(LayoutKind.Sequential)] private struct KBDLLHOOKSTRUCT { public int vkCode, scanCode, flags, time; public IntPtr extra; }
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string? name);
    [StructLayout(LayoutKind.Sequential)] private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    private const int WhKeyboardLl = 13, WmKeyDown = 0x100, WmSysKeyDown = 0x104;
    private const uint WmQuit = 0x12;

    /// <summary>
    /// Keeping the delegate in a field keeps it referenced while native code can still call it.
    /// </summary>
    private readonly HookProc _proc;
    private readonly Action<Action> _dispatch;
    private IntPtr _hook;
    private Thread? _thread;
    private uint _threadId;
    private IReadOnlyList<(string Chord, Action Action)> _bindings = Array.Empty<(string, Action)>();

    /// <param name="dispatch">Ejecuta la acción fuera del gancho (en el hilo de la interfaz).</param>
    public GlobalHotkeyService(Action<Action> dispatch)
    {
        _dispatch = dispatch;
        _proc = Hook;
    }

    public void SetBindings(IEnumerable<(string Chord, Action Action)> bindings)
    {
        _bindings = bindings.Where(b => !string.IsNullOrWhiteSpace(b.Chord)).ToList();
        // Later calls that have bindings only swap the list, so the thread is started only once.
        if (_bindings.Count > 0 && _thread == null)
        {
            // El gancho vive en un hilo propio con su bucle de mensajes: si el hilo de la interfaz está ocupado
            // (codificar una captura, la Biblioteca), Windows no lo retira por tiempo de espera.
            using var ready = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                _threadId = GetCurrentThreadId();
                using (var module = Process.GetCurrentProcess().MainModule)
                    _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(module?.ModuleName), 0);
                // This is signalled after the hook call returns, so SetBindings returns with the
                // hook installed or, if installing failed, with _hook at zero.
                ready.Set();
                // GetMessage returns 0 on WM_QUIT and -1 on error, and either value ends the loop;
                // the hook is then removed on this same thread.
                while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
                if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
            }) { IsBackground = true, Name = "Atajos globales" };
            _thread.Start();
            ready.Wait();
        }
        else if (_bindings.Count == 0) Dispose();
    }

    private IntPtr Hook(int code, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must go straight to CallNextHookEx, and key-up events always pass
        // through.
        if (code >= 0 && (wParam == WmKeyDown || wParam == WmSysKeyDown))
        {
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            // Keys with no name, such as the modifiers themselves, pass through untouched.
            if (HotkeyService.KeyName(info.vkCode) is { } key)
            {
                var pressed = PressedModifiers();
                foreach (var (chord, action) in _bindings)
                {
                    if (!HotkeyService.Matches(chord, pressed, key)) continue;
                    _dispatch(action);
                    // A non-zero return stops the key from reaching other applications.
                    return 1;
                }
            }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private static HashSet<string> PressedModifiers()
    {
        // A set high bit means the key is down at this moment.
        static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
        var pressed = new HashSet<string>();
        // Left and right Ctrl stay separate, while both sides of Alt, Shift and Win merge into one
        // name.
        if (Down(0xA2)) pressed.Add("LCTRL");
        if (Down(0xA3)) pressed.Add("RCTRL");
        if (Down(0xA4) || Down(0xA5)) pressed.Add("ALT");
        if (Down(0xA0) || Down(0xA1)) pressed.Add("SHIFT");
        if (Down(0x5B) || Down(0x5C)) pressed.Add("WIN");
        return pressed;
    }

    public void Dispose()
    {
        // A second call, or a call before any thread has started, returns here.
        if (_thread == null) return;
        // WM_QUIT ends the message loop, and Join waits for the unhook to finish.
        PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        _thread.Join();
        _thread = null;
    }
}
