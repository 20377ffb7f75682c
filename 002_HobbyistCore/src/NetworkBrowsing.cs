/*
 * Lists the network's servers and a server's shares through the Windows NetServerEnum and
 * NetShareEnum calls. Both listing methods pass the call's status, buffer and entry count to
 * NetApi.Read, which copies the fixed-size entries out, frees the buffer and returns null on
 * failure. A missing netapi32 library or entry point also yields null. The server filter comes
 * from the static ServerType property, so every caller shares it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Hobbyist_Core
{
    /// <summary>
    /// Server types for NetServerEnum (SV_TYPE_*); Unknown lists every type.
    /// </summary>
    public enum ServerTypeEnum : uint
    {
        /// <summary>
        /// GetList replaces this with AllTypes before calling.
        /// </summary>
        Unknown = 0,
        Workstation = 0x1,
        Server = 0x2
    }

    public enum ShareType : uint
    {
        FileSystem = 0,
        Printer = 1,
        Device = 2,
        IPC = 3,
        /// <summary>
        /// A flag bit that can be combined with another type, such as 0x80000003, which matches no
        /// single member.
        /// </summary>
        Special = 0x80000000
    }

    public class Share
    {
        private readonly string _server;

        public Share(string server, string netName, ShareType shareType)
        {
            _server = server;
            NetName = netName;
            ShareType = shareType;
        }

        public string NetName { get; }
        public ShareType ShareType { get; }

        /// <summary>
        /// The share's UNC path, \\server\share.
        /// </summary>
        public override string ToString()
        {
            // For example, server "nas" and share "media" give \\nas\media.
            return @"\\" + _server + @"\" + NetName;
        }
    }

    /// <summary>
    /// The computers of the network, from Windows' network API.
    /// </summary>
    public static class ServerList
    {
        /// <summary>
        /// Every type bit set.
        /// </summary>
        private const uint AllTypes = 0xFFFFFFFF;

        public static ServerTypeEnum ServerType { get; set; }

        /// <summary>
        /// The server names in the domain (empty: the primary domain); null when they can't be listed.
        /// </summary>
        public static List<string> GetList(string domain)
        {
            try
            {
                IntPtr buffer;
                int read, total;
                // Level 100 must match the ServerInfo100 layout that Read copies.
                // MaxPreferredLength asks for every entry in one buffer.
                var status = NetApi.NetServerEnum(null, 100, out buffer, NetApi.MaxPreferredLength, out read, out total,
                    ServerType == ServerTypeEnum.Unknown ? AllTypes : (uint)ServerType,
                    string.IsNullOrEmpty(domain) ? null : domain, IntPtr.Zero);
                // A null from Read passes straight through as the result.
                return NetApi.Read<NetApi.ServerInfo100>(status, buffer, read)?.Select(info => info.Name).ToList();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return null;
            }
        }
    }

    public static class ShareCollection
    {
        /// <summary>
        /// The shares of the server; null when they can't be listed.
        /// </summary>
        public static List<Share> GetShares(string server)
        {
            try
            {
                IntPtr buffer;
                int read, total;
                // Level 1 must match ShareInfo1. A null server name lists the local computer's
                // shares.
                var status = NetApi.NetShareEnum(server, 1, out buffer, NetApi.MaxPreferredLength, out read, out total, IntPtr.Zero);
                return NetApi.Read<NetApi.ShareInfo1>(status, buffer, read)?
                    .Select(info => new Share(server, info.NetName, (ShareType)info.Type)).ToList();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return null;
            }
        }
    }

    internal static class NetApi
    {
        public const int MaxPreferredLength = -1;
        /// <summary>
        /// ERROR_MORE_DATA: the entries already returned are still read.
        /// </summary>
        public const int MoreData = 234;

        /// <summary>
        /// The entries of an enumeration's buffer, which is freed; null when the call failed.
        /// </summary>
        public static List<T> Read<T>(int status, IntPtr buffer, int count)
        {
            try
            {
                // Any other nonzero status discards the buffer; the finally block still frees it.
                if (status != 0 && status != MoreData)
                {
                    return null;
                }
                var list = new List<T>();
                for (var i = 0; i < count; i++)
                {
                    // Entries sit back to back, entry i at buffer + i * size. On 64-bit,
                    // ServerInfo100 is 16 bytes (an int padded to 8, then a pointer), so entry 2
                    // is at offset 32. Strings are copied before the buffer is freed.
                    list.Add(Marshal.PtrToStructure<T>(buffer + i * Marshal.SizeOf<T>()));
                }
                return list;
            }
            finally
            {
                // The buffer is freed whenever one was returned, including on failure.
                if (buffer != IntPtr.Zero)
                {
                    NetApiBufferFree(buffer);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ServerInfo100
        {
            /// <summary>
            /// Field order and types must match the native structure, because Read steps through
            /// entries by Marshal.SizeOf.
            /// </summary>
            public int PlatformId;
            public string Name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ShareInfo1
        {
            public string NetName;
            public uint Type;
            public string Remark;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetServerEnum(string serverName, int level, out IntPtr buffer, int prefMaxLen,
            out int entriesRead, out int totalEntries, uint serverType, string domain, IntPtr resumeHandle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareEnum(string serverName, int level, out IntPtr buffer, int prefMaxLen,
            out int entriesRead, out int totalEntries, IntPtr resumeHandle);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);
    }
}
