/*
 * Registers services and browses for them through the DNS-SD library, keeping one primary
 * registration, one secondary registration and one browse at a time in a single shared instance.
 * Each operation passes through Start, which calls the library, launches the responder program and
 * retries if the service is not running, and then starts a reader thread. That thread waits on the
 * operation's socket and lets the library run the reply callbacks. Stop and the reader share
 * _lock, so a reference is freed only between replies. The browse callback sets BrowseSuccess by
 * comparing each found name with the name the primary registration's callback recorded.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Hobbyist_Core
{
    /// <summary>
    /// Advertises and browses services through the Bonjour service's DNS-SD client library
    /// (dnssd.dll). Each operation's replies are read on a background thread.
    /// </summary>
    public class BonjourService
    {
        /// <summary>
        /// Start compares each call's result with this to decide whether to launch the responder
        /// and retry.
        /// </summary>
        private const int ServiceNotRunning = -65563; // kDNSServiceErr_ServiceNotRunning
        /// <summary>
        /// Only browse replies with this bit set count, meaning a service appeared rather than went
        /// away.
        /// </summary>
        private const int FlagsAdd = 0x2;             // kDNSServiceFlagsAdd

        /// <summary>
        /// Created on the first read of Instance.
        /// </summary>
        private static BonjourService _instance;

        /// <summary>
        /// Held by ReadReplies while it checks and processes a reference, and by Stop while it
        /// frees one, so a reply is not processed on a freed reference.
        /// </summary>
        private readonly object _lock = new object();
        // Kept in fields so the delegates live as long as the library may call them.
        private readonly RegisterReply _onRegistered;
        private readonly BrowseReply _onFound;
        /// <summary>
        /// Each is null until started and is set back to null when stopped; Stop accepts null.
        /// </summary>
        private Operation _primary, _secondary, _browse;
        /// <summary>
        /// Set by the primary registration's callback and read by the browse callback; it is null
        /// after Deadvertise until a new registration succeeds.
        /// </summary>
        private string _registeredName;

        private BonjourService()
        {
            // Runs on the primary operation's reader thread with _lock held.
            _onRegistered = (sdRef, flags, error, name, type, domain, context) =>
            {
                if (error == 0) _registeredName = name;
            };
            _onFound = (sdRef, flags, index, error, name, type, domain, context) =>
            {
                // Only the instance name is compared, ignoring case; type and domain are not
                // checked. Once set, the flag stays true until the next Browse.
                if (error == 0 && (flags & FlagsAdd) != 0 && string.Equals(name, _registeredName, StringComparison.OrdinalIgnoreCase))
                    BrowseSuccess = true;
            };
        }

        public static BonjourService Instance
        {
            get { return _instance ?? (_instance = new BonjourService()); }
        }

        /// <summary>
        /// True once the current browse has found the service that Advertise registered.
        /// </summary>
        public bool BrowseSuccess { get; private set; }

        /// <summary>
        /// Registers the service under the computer's name.
        /// </summary>
        public void Advertise(int port, string responderPath, string type, Hashtable txt)
        {
            // Stops any earlier primary registration first, so at most one exists.
            Deadvertise();
            _primary = Register(port, responderPath, type, txt, _onRegistered);
        }

        public void AdvertiseSecondary(int port, string type, Hashtable txt)
        {
            DeadvertiseSecondary();
            // With a null path, File.Exists is false, so a not-running service throws at once.
            // With no callback, the secondary's name is never recorded.
            _secondary = Register(port, null, type, txt, null);
        }

        public void Deadvertise()
        {
            Stop(_primary);
            _primary = null;
            // Clearing the name keeps the browse callback from matching the old registration.
            _registeredName = null;
        }

        public void DeadvertiseSecondary()
        {
            Stop(_secondary);
            _secondary = null;
        }

        public void Browse(string type, string responderPath)
        {
            StopBrowse();
            // Reset before the new browse starts, so a result from an earlier browse isn't read as
            // this one's.
            BrowseSuccess = false;
            _browse = Start(responderPath, op => DNSServiceBrowse(out op.Ref, 0, 0, type, null, _onFound, IntPtr.Zero));
        }

        public void StopBrowse()
        {
            Stop(_browse);
            _browse = null;
        }

        private Operation Register(int port, string responderPath, string type, Hashtable txt, RegisterReply reply)
        {
            var record = new byte[16]; // TXTRecordRef; the record's data is allocated by the library
            TXTRecordCreate(record, 0, IntPtr.Zero);
            try
            {
                // Each value is its ToString in UTF-8, and its length is passed as a byte, so
                // values must fit in 255 bytes.
                foreach (DictionaryEntry entry in txt)
                {
                    var value = Encoding.UTF8.GetBytes(entry.Value.ToString());
                    TXTRecordSetValue(record, entry.Key.ToString(), (byte)value.Length, value);
                }
                // The port goes in network byte order: 8080 (0x1F90) is passed as 0x901F on a
                // little-endian machine.
                return Start(responderPath, op => DNSServiceRegister(out op.Ref, 0, 0, null, type, null, null,
                    (ushort)IPAddress.HostToNetworkOrder((short)port), TXTRecordGetLength(record),
                    TXTRecordGetBytesPtr(record), reply, IntPtr.Zero));
            }
            finally
            {
                // Runs after Start returns or throws, so the TXT storage is freed either way.
                TXTRecordDeallocate(record);
            }
        }

        /// <summary>
        /// Runs the call; when no Bonjour service answers, starts the responder and retries for a
        /// few seconds. Then reads the replies on a background thread.
        /// </summary>
        private Operation Start(string responderPath, Func<Operation, int> call)
        {
            // The same object is reused across retries, so the lambda's out argument lands in the
            // object that is returned.
            var op = new Operation();
            var error = call(op);
            // Only the not-running error leads to a launch, and only when the responder file
            // exists; other errors go straight to the throw.
            if (error == ServiceNotRunning && File.Exists(responderPath))
            {
                Process.Start(responderPath);
                // Up to ten retries, 500 ms apart, which is about five seconds.
                for (var i = 0; i < 10 && error == ServiceNotRunning; i++)
                {
                    Thread.Sleep(500);
                    error = call(op);
                }
            }
            if (error != 0)
            {
                // Throwing here starts no thread, and the caller's field stays null from its
                // earlier stop.
                throw new InvalidOperationException("Bonjour error " + error);
            }
            // A background thread does not keep the process alive.
            new Thread(() => ReadReplies(op)) { IsBackground = true }.Start();
            return op;
        }

        /// <summary>
        /// Waits on the operation's socket and hands each reply to the library, which calls back on
        /// this thread. Ends once the operation is stopped.
        /// </summary>
        private void ReadReplies(Operation op)
        {
            var socket = (IntPtr)DNSServiceRefSockFD(op.Ref);
            while (true)
            {
                // Rebuilt each pass, because select overwrites the set with the sockets that are
                // ready.
                var set = new FdSet { Count = 1, Socket = socket };
                // The one-second timeout means a stopped operation is noticed within about a
                // second, even when no replies arrive.
                var wait = new TimeVal { Seconds = 1 };
                var ready = select(0, ref set, IntPtr.Zero, IntPtr.Zero, ref wait);
                lock (_lock)
                {
                    // Checked under the lock: once Stop has zeroed the reference, the thread exits
                    // without touching it.
                    if (op.Ref == IntPtr.Zero) return;
                    // The reply callbacks run here, on this thread, with _lock held.
                    if (ready > 0) DNSServiceProcessResult(op.Ref);
                }
            }
        }

        private void Stop(Operation op)
        {
            if (op == null) return;
            lock (_lock)
            {
                // The reference is freed and zeroed inside the lock, so the reader sees zero on
                // its next pass.
                DNSServiceRefDeallocate(op.Ref);
                op.Ref = IntPtr.Zero;
            }
        }

        private class Operation
        {
            /// <summary>
            /// A field, not a property, so the call lambdas can pass it as an out argument.
            /// </summary>
            public IntPtr Ref;
        }

        private delegate void RegisterReply(IntPtr sdRef, int flags, int error, string name, string type,
            string domain, IntPtr context);

        private delegate void BrowseReply(IntPtr sdRef, int flags, int interfaceIndex, int error, string name,
            string type, string domain, IntPtr context);

        /// <summary>
        /// Matches the Winsock fd_set layout with room for one socket: a count, then the socket.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FdSet
        {
            public int Count;
            public IntPtr Socket;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TimeVal
        {
            public int Seconds;
            public int Microseconds;
        }

        [DllImport("dnssd.dll")]
        private static extern int DNSServiceRegister(out IntPtr sdRef, int flags, int interfaceIndex, string name,
            string type, string domain, string host, ushort port, ushort txtLength, IntPtr txtRecord,
            RegisterReply callBack, IntPtr context);

        [DllImport("dnssd.dll")]
        private static extern int DNSServiceBrowse(out IntPtr sdRef, int flags, int interfaceIndex, string type,
            string domain, BrowseReply callBack, IntPtr context);

        [DllImport("dnssd.dll")]
        private static extern int DNSServiceRefSockFD(IntPtr sdRef);

        [DllImport("dnssd.dll")]
        private static extern int DNSServiceProcessResult(IntPtr sdRef);

        [DllImport("dnssd.dll")]
        private static extern void DNSServiceRefDeallocate(IntPtr sdRef);

        [DllImport("dnssd.dll")]
        private static extern void TXTRecordCreate(byte[] txtRecord, ushort bufferLength, IntPtr buffer);

        [DllImport("dnssd.dll")]
        private static extern int TXTRecordSetValue(byte[] txtRecord, string key, byte valueSize, byte[] value);

        [DllImport("dnssd.dll")]
        private static extern ushort TXTRecordGetLength(byte[] txtRecord);

        [DllImport("dnssd.dll")]
        private static extern IntPtr TXTRecordGetBytesPtr(byte[] txtRecord);

        [DllImport("dnssd.dll")]
        private static extern void TXTRecordDeallocate(byte[] txtRecord);

        [DllImport("ws2_32.dll")]
        private static extern int select(int ignored, ref FdSet readSockets, IntPtr writeSockets, IntPtr errorSockets,
            ref TimeVal timeout);
    }
}
