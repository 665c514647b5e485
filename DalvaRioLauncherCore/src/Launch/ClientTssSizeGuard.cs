using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaRio.Launcher.Core.Launch;

/// <summary>
/// The client's x2game.dll can reach its 256-byte TSS block cleanup with the
/// size field at +0x178 already out of range, which crashes the client.
/// This guard watches that already-corrupt client-owned field and resets it to
/// zero; it never copies another payload or skips the client's cleanup code.
/// </summary>
public static class ClientTssSizeGuard
{
    public const uint X2GameImageSize = 30_083_584;
    public const uint X2GameGlobalRva = 0x00B1_2294;
    public const uint WriterOffset = 12;
    public const uint WriterVtableRva = 0x000B_B2BC;
    public const uint SizeOffset = 0x178;
    public const uint BlockCapacity = 256;
    private const uint ProcessVmOperation = 0x0008, ProcessVmRead = 0x0010, ProcessVmWrite = 0x0020;
    private const uint ProcessQueryLimited = 0x1000, Synchronize = 0x0010_0000, ListModulesAll = 0x0000_0003;

    /// <summary>
    /// The size must be strictly greater than the capacity. 256 is left alone, while 257 (0x101)
    /// gets reset.
    /// </summary>
    public static bool NeedsReset(uint size) => size > BlockCapacity;

    public static bool IsExpectedWriter(uint vtable, uint cryNetworkBase)
        => cryNetworkBase != 0 && vtable == cryNetworkBase + WriterVtableRva;
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadProcessMemory(nint h, nint address, byte[] buffer, int size, out int read);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteProcessMemory(nint h, nint address, byte[] buffer, int size, out int written);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool K32EnumProcessModulesEx(nint h, [Out] nint[] modules, uint cb, out uint needed, uint filter);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint K32GetModuleBaseNameW(nint h, nint module, [Out] char[] name, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool K32GetModuleInformation(nint h, nint module, out ModuleInfo info, uint cb);

    public static async Task RunAsync(int processId, Action<string> log, CancellationToken ct = default)
    {
        var h = nint.Zero;
        try
        {
            // Synchronize is needed for the exit check, and VmOperation together with VmWrite for
            // the reset.
            h = OpenProcess(ProcessVmOperation | ProcessVmRead | ProcessVmWrite | ProcessQueryLimited | Synchronize, false, processId);
            if (h == nint.Zero) { log($"[ЗАЩИТА] Нет доступа к процессу клиента (ошибка {Marshal.GetLastWin32Error()}), защита от вылета не активна."); return; }
            uint x2GameBase = 0, cryNetworkBase = 0;
            // Modules are polled every 250 ms for at most three minutes.
            var deadline = DateTime.UtcNow.AddMinutes(3);
            while ((x2GameBase == 0 || cryNetworkBase == 0) && DateTime.UtcNow < deadline && !HasExited(h) && !ct.IsCancellationRequested)
            {
                (x2GameBase, var x2GameSize) = FindModule(h, "x2game.dll");
                (cryNetworkBase, _) = FindModule(h, "crynetwork.dll");
                if (x2GameBase != 0 && x2GameSize != X2GameImageSize)
                {
                    // The offsets used below (WriterVtableRva/SizeOffset) only fit this client build;
                    // refuse to run against anything else.
                    log($"[ЗАЩИТА] Неизвестная сборка x2game.dll (размер образа 0x{x2GameSize:X}), защита от вылета не нужна/не активна.");
                    return;
                }
                if (x2GameBase == 0 || cryNetworkBase == 0) await Task.Delay(250, ct).ConfigureAwait(false);
            }
            // The loop can end on timeout, exit or cancellation before both modules are found. In
            // that case the method returns without logging.
            if (x2GameBase == 0 || cryNetworkBase == 0) return;
            uint lastReset = 0;
            while (!HasExited(h) && !ct.IsCancellationRequested)
            {
                // Each read guards the next. The vtable check confirms the block belongs to the
                // expected writer before anything is written. The size != lastReset test comes
                // after TryWrite, so the write always happens and only the log is deduplicated.
                if (TryRead(h, x2GameBase + X2GameGlobalRva, out var writer)
                    && writer != 0 && TryRead(h, writer + WriterOffset, out var block) && block != 0
                    && TryRead(h, block, out var vtable) && IsExpectedWriter(vtable, cryNetworkBase)
                    && TryRead(h, block + SizeOffset, out var size)
                    && NeedsReset(size) && TryWrite(h, block + SizeOffset, 0)
                    && size != lastReset)
                {
                    // A field that keeps returning to the same corrupt value is reset every pass
                    // but logged once, until a different value shows up.
                    lastReset = size;
                    log($"[ЗАЩИТА] Исправлен повреждённый размер TSS-блока клиента (0x{size:X8} → 0): вылет при входе предотвращён.");
                }
                // When ct fires, the delay throws OperationCanceledException, which is swallowed
                // below.
                await Task.Delay(20, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { log("[ЗАЩИТА] Защита от вылета остановлена: " + ex.GetType().Name + ": " + ex.Message); }
        finally { if (h != nint.Zero) CloseHandle(h); }
    }

    /// <summary>
    /// A zero result (WAIT_OBJECT_0) means the process handle is signalled, i.e. the process has
    /// exited. A failed wait returns a nonzero value, so it counts as still running.
    /// </summary>
    static bool HasExited(nint h) => WaitForSingleObject(h, 0) == 0;

    static bool TryRead(nint h, uint address, out uint value)
    {
        var b = new byte[4];
        // A partial read counts as failure, and value is left at zero.
        if (ReadProcessMemory(h, (nint)address, b, 4, out var n) && n == 4)
        {
            value = BitConverter.ToUInt32(b, 0);
            return true;
        }
        value = 0;
        return false;
    }

    static bool TryWrite(nint h, uint address, uint value)
        => WriteProcessMemory(h, (nint)address, BitConverter.GetBytes(value), 4, out var n) && n == 4;

    static (uint Base, uint Size) FindModule(nint h, string name)
    {
        var modules = new nint[1024];
        if (!K32EnumProcessModulesEx(h, modules, (uint)(modules.Length * nint.Size), out var needed, ListModulesAll))
            return (0, 0);
        // The needed value can exceed the buffer when there are more than 1024 modules, so count
        // is clamped to what was actually filled.
        int count = Math.Min(modules.Length, (int)(needed / nint.Size));
        var nameBuf = new char[260];
        for (int i = 0; i < count; i++)
        {
            var length = K32GetModuleBaseNameW(h, modules[i], nameBuf, (uint)nameBuf.Length);
            if (length == 0) continue;
            if (!string.Equals(new string(nameBuf, 0, (int)length), name, StringComparison.OrdinalIgnoreCase))
                continue;
            // A name match with failed module information returns zero. The outer loop then
            // retries after its delay.
            if (!K32GetModuleInformation(h, modules[i], out var info, (uint)Marshal.SizeOf<ModuleInfo>()))
                return (0, 0);
            // Base and size are narrowed to 32 bits, and all addresses here are handled as uint.
            return ((uint)info.BaseOfDll, info.SizeOfImage);
        }
        return (0, 0);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ModuleInfo { public nint BaseOfDll; public uint SizeOfImage; public nint EntryPoint; }
}
