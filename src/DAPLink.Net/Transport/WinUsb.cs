/*
 * Finds and drives CMSIS-DAP probes over USB endpoints through LibUsbDotNet. GetList scans the
 * attached devices for interfaces whose name contains CMSIS-DAP and returns unopened WinUsb
 * objects carrying VID, PID, serial number, interface index and endpoint addresses. Open uses
 * those fields to find the same device again, claim the interface and create the endpoint reader
 * and writer that Read, Write and ReadFlush then use. Close releases the device and disposes the
 * USB context that Open created, and Read calls it itself on a hard error.
 */
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.LibUsb;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DAPLink.Net.Transport
{
    /// <summary>
    /// From Read, Data is null when no reader exists and otherwise a copy trimmed to the received
    /// byte count.
    /// </summary>
    public class TransportResult
    {
        public TransportError Result { get; set; }
        public byte[] Data { get; set; }

        public TransportResult(TransportError error, byte[] data)
        {
            this.Result = error;
            this.Data = data;
        }
    }

    public class WinUsb : ITransport
    {
        public ushort Pid { get; set; }
        public ushort Vid { get; set; }

        public UsbEndpointWriter Send { get; set; }
        public UsbEndpointReader Recv { get; set; }

        /// <summary>
        /// True only when Open stored a device and the library still reports that device open.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if (this.Device == null)
                {
                    return false;
                }

                return this.Device.IsOpen;
            }
        }

        public UsbContext Context { get; set; }
        public UsbDeviceCollection AllDevices { get; set; }
        public IUsbDevice Device { get; set; }

        /// <summary>
        /// Expects Vid, Pid, SerialNumber, Interface, SendEP and RecvEP to be set, as GetList sets
        /// them; returns true at once if already open, otherwise builds a fresh context and
        /// searches it.
        /// </summary>
        public bool Open()
        {
            if (this.Device != null && this.Device.IsOpen)
            {
                return true;
            }

            this.Context = new UsbContext();
            this.AllDevices = this.Context.List();

            bool found = false;

            // The found flag stops the loop on the iteration after a match; a failed reopen or
            // exception sets it back to false and breaks, while a short interface list sets it
            // false and keeps searching.
            foreach (IUsbDevice dev in this.AllDevices)
            {
                if (found)
                {
                    break;
                }

                if (dev.ProductId != this.Pid || dev.VendorId != this.Vid)
                {
                    continue;
                }

                // Devices that cannot be opened or report another serial number are skipped, so
                // two probes sharing VID and PID are told apart by serial.
                if (!dev.TryOpen() || dev.Info.SerialNumber != this.SerialNumber)
                {
                    continue;
                }

                found = true;
               

                try 
                { 
                    // The device is reset and then opened again before it is configured; a failed
                    // reopen ends the search.
                    dev.ResetDevice();
                    if (!dev.TryOpen())
                    {
                        Console.WriteLine("TryOpen Error");
                        found = false;
                        break;
                    }

                    UsbConfigInfo config = dev.Configs[0];
                    ReadOnlyCollection<LibUsbDotNet.Info.UsbInterfaceInfo> interfaceInfoList = config.Interfaces;
                    if (interfaceInfoList.Count < this.Interface - 1)
                    {
                        found = false;
                        continue;
                    }

                    // Selects configuration 1, claims the interface index GetList found and picks
                    // alternate setting 0 before any endpoint is opened.
                    dev.SetConfiguration(1);
                    dev.ClaimInterface(this.Interface);
                    dev.SetAltInterface(0);

                    // Endpoint numbers are cast directly to endpoint IDs, so RecvEP keeps its
                    // direction bit, e.g. 0x81; the reader is flushed so stale packets are not
                    // taken as replies.
                    this.Recv = dev.OpenEndpointReader((LibUsbDotNet.Main.ReadEndpointID)this.RecvEP, 1024);
                    this.Recv.ReadFlush();
                    this.Send = dev.OpenEndpointWriter((LibUsbDotNet.Main.WriteEndpointID)this.SendEP);

                    // Device is assigned only after every step above succeeded, so IsOpen stays
                    // false after a partial setup.
                    this.Device = dev;
                }
                catch (Exception ex) 
                {
                    Console.WriteLine(ex.Message);
                    found = false;
                    break;
                }
            }

            // Close disposes the context and device list created above so a failed Open leaves no
            // USB resources behind.
            if (!found)
            {
                this.Close();
                return false;
            }

            return this.IsOpen;
        }

        /// <summary>
        /// Each release step has its own empty catch, so a failure closing the device still lets
        /// the list and context be disposed; a second call does nothing because each field is
        /// nulled.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.Device != null)
                {
                    if (this.Device.IsOpen)
                    {
                        this.Device.ReleaseInterface(0);
                        this.Device.Close();
                    }
                    this.Device = null;
                }
            }
            catch 
            {
            }

            try
            {
                if (this.AllDevices != null)
                {
                    this.AllDevices.Dispose();
                    this.AllDevices = null;
                }
            }
            catch 
            {
            }

            try
            {
                if (this.Context != null)
                {
                    this.Context.Dispose();
                    this.Context = null;
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Waits up to 50 ms for one packet; returns NoDevice if Open never created a reader.
        /// </summary>
        public TransportResult Read()
        {
            if (this.Recv == null)
            {
                return new TransportResult(TransportError.NoDevice, null);
            }

            int timeout_ms = 50;
            byte[] tempData = new byte[PacketSize + 1]; // CMD + n x data , it's mean max size is PacketSize + 1  
            Error generalError;

            // Receives packet and write to tmp buffer, 
            generalError = this.Recv.Read(tempData, timeout_ms, out int receivedCount);

            // A timeout or pipe error is handed back with the transport left open; any other
            // failure closes the device and context.
            if (generalError != Error.Success && 
                generalError != Error.Timeout &&
                generalError != Error.Pipe)
            {
                Console.WriteLine("USB Read Error");
                this.Close();
            }

            // A 64-byte packet in the 65-byte buffer yields Data of length 64, and a timeout with
            // nothing read yields an empty array.
            byte[] data = new byte[receivedCount];
            Array.Copy(tempData, data, receivedCount);
            
            return new TransportResult((TransportError)generalError, data);
        }

        public TransportError Write(byte[] data)
        {
            if (this.Device == null || this.Send == null)
            {
                return TransportError.NoDevice;
            }

            // Writes the whole packet with a one-second timeout; the written count is dropped, so
            // only the status code reports the outcome.
            int timeout_ms = 1000;

            return (TransportError)this.Send.Write(data, timeout_ms, out int writeCount);
        }

        /// <summary>
        /// Discards data already waiting on the receive endpoint; returns NoDevice before Open.
        /// </summary>
        public TransportError ReadFlush()
        {
            if (this.Device == null || this.Send == null)
            {
                return TransportError.NoDevice;
            }

            return (TransportError)this.Recv.ReadFlush();
        }

        /// <summary>
        /// VID and PID print as four hex digits, so a VID of 4660 appears as 0x1234.
        /// </summary>
        public override string ToString()
        {
            return $"Device: {this.Name} ({this.Type}), {(this.IsOpen?"open":"close")}\r\n" +
                   $"VID: 0x{this.Vid:X04}, PID: 0x{this.Pid:X04}\r\n" +
                   $"{this.SerialNumber}\r\n" +
                   $"send endpoint address: {this.SendEP}\r\n" +
                   $"recv endpoint address: {this.RecvEP}\r\n" +
                   $"interface: {this.Interface}\r\n";
        }

        public string Name { get; set; } = "Unknow";
        public DeviceType Type { get; set; } = DeviceType.Unknow;
        /// <summary>
        /// -1 marks an interface or endpoint not yet found; GetList keeps only objects where both
        /// endpoints were assigned.
        /// </summary>
        public int Interface { get; set; } = -1;
        public int SendEP { get; set; } = -1;
        public int RecvEP { get; set; } = -1;
        public string SerialNumber { get; set; } = "";
        public uint PacketSize { get; } = 64;

        /// <summary>
        /// Opens each device it can, inspects its first configuration and returns one unopened
        /// WinUsb per matching interface; the context and device list are disposed on return.
        /// </summary>
        public static List<WinUsb> GetList()
        {
            List<WinUsb> winUsbs = new List<WinUsb>();

            using (UsbContext context = new UsbContext())
            using (UsbDeviceCollection allDevices = context.List())
            {
                foreach (IUsbDevice device in allDevices)
                {
                    if (!device.TryOpen())
                    {
                        continue;
                    }

                    try
                    {
                        UsbConfigInfo config = device.Configs[0];
                        ReadOnlyCollection<LibUsbDotNet.Info.UsbInterfaceInfo>  interfaceInfoList = config.Interfaces;
                        for (int i = 0; i < interfaceInfoList.Count; i++)
                        {
                            LibUsbDotNet.Info.UsbInterfaceInfo interfaceInfo = interfaceInfoList[i];

                            string product = "";
                            if (!string.IsNullOrEmpty(interfaceInfo.Interface))
                            {
                                product = interfaceInfo.Interface;
                            }

                            // The interface string is uppercased before matching, so cmsis-dap and
                            // CMSIS-DAP v2 both qualify.
                            if (product.ToUpper().Contains("CMSIS-DAP"))
                            {
                                WinUsb winUsb = new WinUsb();
                                winUsb.Vid = device.VendorId;
                                winUsb.Pid = device.ProductId;
                                winUsb.SerialNumber = device.Info.SerialNumber;
                                winUsb.Name = product;

                                ReadOnlyCollection<LibUsbDotNet.Info.UsbEndpointInfo> endpoints = interfaceInfo.Endpoints;
                                for (int j = 0; j < endpoints.Count; j++)
                                {
                                    byte address = endpoints[j].EndpointAddress;
                                    
                                    // Bit 7 of an address marks IN: the first address below 0x80
                                    // becomes SendEP and the first at or above 0x80 becomes
                                    // RecvEP, e.g. 0x01 and 0x81; later endpoints are ignored.
                                    if (address < 0x80 && winUsb.SendEP == -1)
                                    {
                                        winUsb.SendEP = address;
                                    }
                                    else if (address >= 0x80 && winUsb.RecvEP == -1)
                                    {
                                        winUsb.RecvEP = address;
                                    } 
                                }

                                if (winUsb.SendEP != -1 && winUsb.RecvEP != -1)
                                {
                                    // An HID-class interface is tagged Hid and any other class
                                    // WinUsb; Open claims both the same way.
                                    if (interfaceInfo.Class == ClassCode.Hid)
                                    {
                                        winUsb.Type = DeviceType.Hid;
                                    } 
                                    else
                                    {
                                        winUsb.Type = DeviceType.WinUsb;
                                    } 

                                    // The loop index is stored as the interface number Open later
                                    // claims.
                                    winUsb.Interface = i;
                                    winUsbs.Add(winUsb);
                                }
                            }
                        }
                    }
                    catch 
                    {
                    }

                    // Exceptions while reading descriptors are swallowed and the device is still
                    // closed, so one failing device does not stop the scan.
                    device.Close();
                }
            }

            return winUsbs;
        }
    }
}
