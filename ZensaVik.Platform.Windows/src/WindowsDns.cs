/*
 * Looks up a domain's MX exchanger host names through the Windows resolver. MxAsync runs the
 * blocking native query on the thread pool and gives null if it doesn't finish within the timeout.
 * Mx calls DnsQuery_W, walks the returned linked list of records, copies each exchanger name out,
 * and frees the whole list in a finally block.
 */
using System.Runtime.InteropServices;

namespace ZensaVik.Platform.Windows;

/// <summary>
/// The OS's resolver, for MX records.
/// </summary>
public static class WindowsDns
{
    private const ushort DNS_TYPE_MX = 15;
    private const uint DNS_QUERY_STANDARD = 0x0000_0000;
    private const int DNS_INFO_NO_RECORDS = 9501;

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int DnsQuery_W(string name, ushort type, uint options,
        nint extra, out nint results, nint reserved);

    [DllImport("dnsapi.dll")]
    private static extern void DnsRecordListFree(nint list, int freeType); // DnsFreeRecordListDeep

    /// <summary>
    /// Mirrors the native record header followed by the MX data; pNext must stay the first field,
    /// because the loop reads the next pointer straight from the record address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DNS_RECORD_MX
    {
        public nint pNext;
        public nint pName;
        public ushort wType;
        public ushort wDataLength;
        public uint Flags;
        public uint dwTtl;
        public uint dwReserved;
        public nint pNameExchange; // MX exchange
        public ushort wPreference;
        public ushort Pad;
    }

    public static async Task<IReadOnlyList<string>?> MxAsync(string domain, TimeSpan timeout)
    {
        var lookup = Task.Run(() => Mx(domain));
        // A timeout returns null, the same value as a failed query.
        return await Task.WhenAny(lookup, Task.Delay(timeout)) == lookup ? lookup.Result : null;
    }

    // null = the resolver is unavailable or the query failed; empty = it
    // answered with no MX records.
    private static IReadOnlyList<string>? Mx(string domain)
    {
        try
        {
            // The no-records status gives an empty list; any other non-zero status and a null
            // list both count as failure, so null means no usable answer.
            var status = DnsQuery_W(domain, DNS_TYPE_MX, DNS_QUERY_STANDARD, 0, out var results, 0);
            if (status == DNS_INFO_NO_RECORDS)
            {
                if (results != 0) DnsRecordListFree(results, 1); /* DnsFreeRecordListDeep */
                return Array.Empty<string>();
            }
            if (status != 0 || results == 0) return null;
            try
            {
                var hosts = new List<string>();
                for (var r = results; r != 0; r = Marshal.ReadIntPtr(r)) // pNext
                {
                    var mx = Marshal.PtrToStructure<DNS_RECORD_MX>(r);
                    // Records of other types in the list are skipped, as are MX records with no
                    // exchanger name.
                    if (mx.wType != DNS_TYPE_MX || mx.pNameExchange == 0) continue;
                    var host = Marshal.PtrToStringUni(mx.pNameExchange);
                    if (host?.Length > 0) hosts.Add(host);
                }
                return hosts;
            }
            finally { DnsRecordListFree(results, 1); /* DnsFreeRecordListDeep */ }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing dnsapi.dll or entry point is turned into null here.
            return null;
        }
    }
}
