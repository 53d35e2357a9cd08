#:project ../src/DAPLink.Net/DAPLink.Net.csproj
// Opens the first CMSIS-DAP probe, asks for its protocol version (DAP_Info 0x04), prints the reply.
using DAPLink.Net.Transport;
using System;
using System.Linq;

// First() throws InvalidOperationException when no probe is listed, and nothing here catches it.
WinUsb probe = WinUsb.GetList().First();
Console.WriteLine($"open: {probe.Open()}");
Console.WriteLine($"write: {probe.Write(new byte[] { 0x00, 0x04 })}");
TransportResult reply = probe.Read();
Console.WriteLine($"read: {reply.Result} {BitConverter.ToString(reply.Data)}");
Console.WriteLine($"flush: {probe.ReadFlush()}");
probe.Close();
