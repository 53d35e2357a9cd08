/*
 * Checks the WinUsb transport end to end: GetList enumerates the probe's interfaces, Open and
 * Close toggle IsOpen, and Write, Read and ReadFlush exchange CMSIS-DAP packets and report
 * TransportError codes. Each test takes its probe from WinUsb.GetList and, where it opens one,
 * closes it before checking the reply, so a failing check does not leave the device open for the
 * next test. A written command's reply stays queued until Read or ReadFlush takes it.
 */
using DAPLink.Net.Transport;
using System.Linq;
using Xunit;

namespace DAPLink.Net.Tests
{
    // Runs under stubs/probe.py. One class, so that the tests on its one device never run in parallel.
    public class WinUsbTests
    {
        /// <summary>
        /// DAP_Info (command 0x00) asking for info ID 0xFF, the packet size.
        /// </summary>
        private static readonly byte[] InfoPacketSize = { 0x00, 0xFF };

        /// <summary>
        /// Callers own the opened probe and must Close it.
        /// </summary>
        private static WinUsb OpenProbe()
        {
            WinUsb probe = WinUsb.GetList().First();
            Assert.True(probe.Open());
            return probe;
        }

        [Fact]
        public void GetListFindsTheCmsisDapInterfaces()
        {
            // Endpoint addresses print in decimal: 129 is 0x81 and 130 is 0x82, the IN endpoints
            // whose bit 7 marks device-to-host direction.
            static string Entry(string name, int send, int recv, int number) =>
                $"Device: {name}, close\r\nVID: 0x0D28, PID: 0x0204\r\n0240000034544e45\r\n" +
                $"send endpoint address: {send}\r\nrecv endpoint address: {recv}\r\ninterface: {number}\r\n";
            Assert.Equal(
                new[] { Entry("CMSIS-DAP v2 (WinUsb)", 1, 129, 0), Entry("CMSIS-DAP v1 (Hid)", 2, 130, 1) },
                WinUsb.GetList().Select(probe => probe.ToString()));
        }

        [Fact]
        public void OpenAndCloseEachInterface()
        {
            foreach (WinUsb probe in WinUsb.GetList())
            {
                Assert.True(probe.Open());
                Assert.True(probe.IsOpen);
                probe.Close();
                Assert.False(probe.IsOpen);
            }
        }

        [Fact]
        public void WriteCommandThenReadReply()
        {
            WinUsb probe = OpenProbe();
            Assert.Equal(TransportError.Success, probe.Write(InfoPacketSize));
            TransportResult reply = probe.Read();
            probe.Close();
            Assert.Equal(TransportError.Success, reply.Result);
            // The reply echoes command 0x00, then length 2, then 0x40 0x00 little-endian: a packet
            // size of 64 bytes.
            Assert.Equal(new byte[] { 0x00, 0x02, 0x40, 0x00 }, reply.Data);
        }

        [Fact]
        public void ReadWithNothingPendingTimesOut()
        {
            WinUsb probe = OpenProbe();
            TransportResult reply = probe.Read();
            probe.Close();
            Assert.Equal(TransportError.Timeout, reply.Result);
            Assert.Empty(reply.Data);
        }

        [Fact]
        public void ReadFlushDropsThePendingReply()
        {
            WinUsb probe = OpenProbe();
            probe.Write(InfoPacketSize);
            Assert.Equal(TransportError.Success, probe.ReadFlush());
            // A timeout here shows that ReadFlush consumed the reply queued by the Write.
            TransportError afterFlush = probe.Read().Result;
            probe.Close();
            Assert.Equal(TransportError.Timeout, afterFlush);
        }

        [Fact]
        public void OpenWithAnUnknownSerialNumberFails()
        {
            WinUsb probe = WinUsb.GetList().First();
            probe.SerialNumber = "no such probe";
            Assert.False(probe.Open());
            Assert.False(probe.IsOpen);
        }

        [Fact]
        public void TransportNotOpenAnswersNoDevice()
        {
            // The probe was never opened, so each call answers NoDevice instead of throwing.
            WinUsb probe = WinUsb.GetList().First();
            Assert.Equal(TransportError.NoDevice, probe.Read().Result);
            Assert.Equal(TransportError.NoDevice, probe.Write(InfoPacketSize));
            Assert.Equal(TransportError.NoDevice, probe.ReadFlush());
        }
    }
}
