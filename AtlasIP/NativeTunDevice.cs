/*
 * Reads the Plug and Play state of the tunnel adapter and packs it into a TunnelDeviceState. Read
 * derives a device instance ID from the adapter name, locates the node, then reads its status and
 * problem code. Only when a problem is set does it fetch one NTSTATUS property, which
 * DecodeProblemStatus validates. API failures are kept in the returned state's result fields
 * instead of being thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

internal static class NativeTunDevice
{
    internal const uint NtStatusPropertyType = 24; // DEVPROP_TYPE_NTSTATUS

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint node, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_DevNode_PropertyW(uint node, ref PropertyKey key, out uint type,
        out uint value, ref uint size, uint flags);

    internal static uint? DecodeProblemStatus(uint result, uint type, uint size, uint value)
    {
        // Yields the value only for a successful call with NTSTATUS type and exactly four bytes:
        // result 0, type 24 and size 4 give value, while any other size gives null.
        return result == 0 && type == NtStatusPropertyType && size == 4
            ? (uint?)value : null;
    }

    internal static string InstanceId(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || !name.StartsWith("AtlasIP-", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("虚拟网卡配置无效");
        byte[] key;
        // The MD5 of "wintun" plus the name is read as a GUID, so one name always maps to the same
        // instance ID.
        using (MD5 md5 = MD5.Create()) key = md5.ComputeHash(Encoding.UTF8.GetBytes("wintun" + name));
        return @"SWD\WINTUN\" + new Guid(key).ToString("B");
    }

    internal static TunnelDeviceState Read(string name)
    {
        var s = new TunnelDeviceState();
        try
        {
            uint node;
            uint result = CM_Locate_DevNodeW(out node, InstanceId(name), 0);
            s.QueryResult = result;
            // These two codes count as known but absent; any other failure leaves Known false.
            if (result == 13 || result == 36) { s.Known = true; return s; }
            if (result != 0) return s;
            uint status, problem;
            result = CM_Get_DevNode_Status(out status, out problem, node, 0);
            s.QueryResult = result;
            if (result == 13 || result == 36) return s;
            if (result != 0) return s;
            s.Known = true;
            s.Present = true;
            s.Problem = problem;
            if (problem != 0)
            {
                var key = new PropertyKey { Format = new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7"), Id = 12 };
                uint type, value, size = 4;
                s.StatusQueryResult = CM_Get_DevNode_PropertyW(node, ref key, out type, out value, ref size, 0);
                s.StatusPropertyType = type;
                s.StatusPropertySize = size;
                s.ProblemStatus = DecodeProblemStatus(s.StatusQueryResult, type, size, value);
            }
        }
        catch (EntryPointNotFoundException)
        {
            // A missing cfgmgr32 export or DLL records 52 and leaves Known false.
            s.QueryResult = 52;
        }
        catch (DllNotFoundException)
        {
            s.QueryResult = 52;
        }
        return s;
    }

    private struct PropertyKey
    {
        internal Guid Format;
        internal uint Id;
    }
}
