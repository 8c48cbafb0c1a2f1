using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Which processes are accepting TCP connections: the owner of every listening socket, keyed by its local
/// port, read with GetExtendedTcpTable for IPv4 and IPv6.
/// </summary>
internal static class TcpListeners
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int OwnerPidListener = 3;
    private const uint ErrorInsufficientBuffer = 122;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);

    /// <summary>Port to owning PID, taken from the listening-socket tables.</summary>
    public static Dictionary<int, int> Read()
    {
        var ports = new Dictionary<int, int>();

        // MIB_TCPROW_OWNER_PID: dwLocalPort at 8, dwRemotePort at 16, dwOwningPid at 20.
        ReadTable(AfInet, 24, 8, 16, 20, ports);

        // MIB_TCP6ROW_OWNER_PID: LocalAddr 0..15, LocalPort 20, RemoteAddr 24..39, RemotePort 44, state 48, owning PID 52.
        ReadTable(AfInet6, 56, 20, 44, 52, ports);

        return ports;
    }

    private static void ReadTable(int family, int rowSize, int localPortOffset, int remotePortOffset, int pidOffset, Dictionary<int, int> ports)
    {
        int size = 0;
        // A call with a null buffer only reports the needed size in size.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, OwnerPidListener, 0);
        // A size of 0 means the size query failed, so this family is skipped.
        if (size <= 0)
        {
            return;
        }

        // The table can grow between the size query and the read, so retry a couple of times with the new size.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                uint result = GetExtendedTcpTable(buffer, ref size, false, family, OwnerPidListener, 0);
                if (result == ErrorInsufficientBuffer)
                {
                    // The failed call has written the larger size into size, so the next pass
                    // allocates that much.
                    continue;
                }
                if (result != 0)
                {
                    return;
                }

                int count = Marshal.ReadInt32(buffer);
                // Rows begin right after the 4-byte entry count.
                long rows = buffer.ToInt64() + 4;
                for (int i = 0; i < count; i++)
                {
                    IntPtr row = new IntPtr(rows + (long)i * rowSize);
                    int localPort = Port(Marshal.ReadInt32(row, localPortOffset));

                    // A wildcard peer means a listener, which is all this should ever report on.
                    if (Port(Marshal.ReadInt32(row, remotePortOffset)) != 0)
                    {
                        continue;
                    }

                    int pid = Marshal.ReadInt32(row, pidOffset);
                    // The first owner seen keeps the port. IPv4 is read first, so its PID wins
                    // over IPv6 for a shared port.
                    if (localPort > 0 && !ports.ContainsKey(localPort))
                    {
                        ports[localPort] = pid;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            // One successful read ends the loop. If all three attempts are too small, nothing is
            // added.
            return;
        }
    }

    private static int Port(int raw)
    {
        // The port sits in the low 16 bits in network byte order.
        int p = raw & 0xFFFF;
        // The two bytes are swapped; for example, a raw 0x5000 gives 0x0050 = 80.
        return ((p & 0xFF) << 8) | ((p >> 8) & 0xFF);
    }
}
