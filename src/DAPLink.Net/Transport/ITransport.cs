/*
 * Sets the contract a probe link meets: open, close, write a packet, read one back, and flush
 * unread input, reporting failures as TransportError codes.
 */
using System;

namespace DAPLink.Net.Transport
{
    public enum DeviceType
    {
        Unknow = 0,
        Hid,
        WinUsb,
    }

    [Flags]
    public enum TransportError
    {
        Success = 0,
        /// <summary>
        /// WinUsb casts the USB library's error codes straight to this enum, so these members are
        /// matched by numeric value.
        /// </summary>
        Io = -1,
        InvalidParam = -2,
        Access = -3,
        NoDevice = -4,
        NotFound = -5,
        Busy = -6,
        Timeout = -7,
        Overflow = -8,
        Pipe = -9,
        Interrupted = -10,
        NoMem = -11,
        NotSupported = -12,
        Other = -98,
        FAIL = -99,
    }

    public interface ITransport
    {
        uint PacketSize { get; }

        bool Open();
        void Close();
        TransportResult Read();
        TransportError Write(byte[] data);

        /// <summary>
        /// Flush message in recv buffer;
        /// </summary>
        TransportError ReadFlush();
    }
}
