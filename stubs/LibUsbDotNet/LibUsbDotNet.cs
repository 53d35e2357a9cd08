// Stand-in for LibUsbDotNet 3.x, which NuGet does not serve here: the members that DAPLink.Net calls,
// handed on to Debian's libusb-1.0 by P/Invoke (64-bit).
using LibUsbDotNet.Info;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text;

namespace LibUsbDotNet
{
    /// <summary>
    /// Names only three libusb return codes, so any other code from Transfer comes back as an
    /// unnamed Error value; LibUsbDotNet's Error names each libusb code, such as NoDevice (-4).
    /// </summary>
    public enum Error
    {
        Success = 0,
        Timeout = -7,
        Pipe = -9,
    }

    public abstract class UsbEndpointBase
    {
        private readonly UsbDevice device;
        private readonly byte endpoint;

        internal UsbEndpointBase(UsbDevice device, byte endpoint)
        {
            this.device = device;
            this.endpoint = endpoint;
        }

        protected Error Transfer(byte[] buffer, int timeout, out int transferLength)
        {
            ObjectDisposedException.ThrowIf(!this.device.IsOpen, this.device);
            return (Error)NativeMethods.libusb_bulk_transfer(this.device.handle, this.endpoint, buffer, buffer.Length, out transferLength, (uint)timeout);
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        private readonly int readBufferSize;

        internal UsbEndpointReader(UsbDevice device, byte endpoint, int readBufferSize) : base(device, endpoint)
        {
            this.readBufferSize = readBufferSize;
        }

        public Error Read(byte[] buffer, int timeout, out int transferLength) => this.Transfer(buffer, timeout, out transferLength);

        // Drops packets until none comes within 10 ms.
        public Error ReadFlush()
        {
            byte[] buffer = new byte[this.readBufferSize];
            Error error;
            while ((error = this.Transfer(buffer, 10, out int length)) == Error.Success && length > 0)
            {
            }

            return error == Error.Timeout ? Error.Success : error;
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(UsbDevice device, byte endpoint) : base(device, endpoint)
        {
        }

        public Error Write(byte[] buffer, int timeout, out int transferLength) => this.Transfer(buffer, timeout, out transferLength);
    }
}

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// Both endpoint enums are empty in this stub, so an address such as 0x81 has to be cast in;
    /// LibUsbDotNet defines members Ep01 to Ep15 for them.
    /// </summary>
    public enum ReadEndpointID : byte
    {
    }

    public enum WriteEndpointID : byte
    {
    }
}

namespace LibUsbDotNet.Info
{
    /// <summary>
    /// Only Hid is named here; LibUsbDotNet's ClassCode names the other USB class codes too, so any
    /// other class byte read from a descriptor shows as an unnamed value.
    /// </summary>
    public enum ClassCode : byte
    {
        Hid = 3,
    }

    /// <summary>
    /// Carries only the serial number here; LibUsbDotNet's UsbDeviceInfo also gives the
    /// manufacturer and product strings.
    /// </summary>
    public record UsbDeviceInfo(string SerialNumber);

    public record UsbEndpointInfo(byte EndpointAddress);

    public record UsbInterfaceInfo(string Interface, ClassCode Class, ReadOnlyCollection<UsbEndpointInfo> Endpoints);

    public class UsbConfigInfo
    {
        public ReadOnlyCollection<UsbInterfaceInfo> Interfaces { get; }

        // Reads libusb's struct libusb_config_descriptor and what it points to, at their LP64 offsets.
        internal UsbConfigInfo(UsbDevice device, IntPtr config)
        {
            List<UsbInterfaceInfo> interfaces = new List<UsbInterfaceInfo>();
            for (int i = 0; i < Marshal.ReadByte(config, 4); i++)
            {
                IntPtr usbInterface = Marshal.ReadIntPtr(config, 16) + i * 16;
                for (int j = 0; j < Marshal.ReadInt32(usbInterface, 8); j++)
                {
                    IntPtr altsetting = Marshal.ReadIntPtr(usbInterface) + j * 40;
                    List<UsbEndpointInfo> endpoints = new List<UsbEndpointInfo>();
                    for (int k = 0; k < Marshal.ReadByte(altsetting, 4); k++)
                    {
                        endpoints.Add(new UsbEndpointInfo(Marshal.ReadByte(Marshal.ReadIntPtr(altsetting, 16) + k * 32, 2)));
                    }

                    interfaces.Add(new UsbInterfaceInfo(
                        device.GetString(Marshal.ReadByte(altsetting, 8)), (ClassCode)Marshal.ReadByte(altsetting, 5), endpoints.AsReadOnly()));
                }
            }

            this.Interfaces = interfaces.AsReadOnly();
        }
    }
}

namespace LibUsbDotNet.LibUsb
{
    public interface IUsbDevice
    {
        ushort VendorId { get; }
        ushort ProductId { get; }
        bool IsOpen { get; }
        UsbDeviceInfo Info { get; }
        ReadOnlyCollection<UsbConfigInfo> Configs { get; }

        bool TryOpen();
        void Close();
        void ResetDevice();
        bool SetConfiguration(int config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
        bool SetAltInterface(int alternateID);
        UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID, int readBufferSize);
        UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID);
    }

    public class UsbDevice : IUsbDevice
    {
        internal IntPtr handle;
        private readonly IntPtr device;
        private readonly byte[] descriptor = new byte[18];
        private int interfaceID;

        internal UsbDevice(IntPtr device)
        {
            this.device = device;
            NativeMethods.libusb_get_device_descriptor(device, this.descriptor);
        }

        public ushort VendorId => BitConverter.ToUInt16(this.descriptor, 8);
        public ushort ProductId => BitConverter.ToUInt16(this.descriptor, 10);
        public bool IsOpen => this.handle != IntPtr.Zero;
        public UsbDeviceInfo Info => new UsbDeviceInfo(this.GetString(this.descriptor[16]));

        public ReadOnlyCollection<UsbConfigInfo> Configs
        {
            get
            {
                List<UsbConfigInfo> configs = new List<UsbConfigInfo>();
                for (byte i = 0; i < this.descriptor[17]; i++)
                {
                    if (NativeMethods.libusb_get_config_descriptor(this.device, i, out IntPtr config) == 0)
                    {
                        configs.Add(new UsbConfigInfo(this, config));
                        NativeMethods.libusb_free_config_descriptor(config);
                    }
                }

                return configs.AsReadOnly();
            }
        }

        public bool TryOpen() => this.IsOpen || NativeMethods.libusb_open(this.device, out this.handle) == 0;

        public void Close()
        {
            if (this.IsOpen)
            {
                NativeMethods.libusb_close(this.handle);
                this.handle = IntPtr.Zero;
            }
        }

        public void ResetDevice() => NativeMethods.libusb_reset_device(this.handle);
        public bool SetConfiguration(int config) => NativeMethods.libusb_set_configuration(this.handle, config) == 0;
        public bool ClaimInterface(int interfaceID) => NativeMethods.libusb_claim_interface(this.handle, this.interfaceID = interfaceID) == 0;
        public bool ReleaseInterface(int interfaceID) => NativeMethods.libusb_release_interface(this.handle, interfaceID) == 0;

        public bool SetAltInterface(int alternateID) => NativeMethods.libusb_set_interface_alt_setting(this.handle, this.interfaceID, alternateID) == 0;

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID, int readBufferSize) => new UsbEndpointReader(this, (byte)readEndpointID, readBufferSize);
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID) => new UsbEndpointWriter(this, (byte)writeEndpointID);

        internal string GetString(byte index)
        {
            byte[] data = new byte[256];
            int length = index == 0 ? 0 : NativeMethods.libusb_get_string_descriptor_ascii(this.handle, index, data, data.Length);
            return Encoding.ASCII.GetString(data, 0, Math.Max(length, 0));
        }
    }

    public class UsbDeviceCollection : ReadOnlyCollection<IUsbDevice>, IDisposable
    {
        private readonly IntPtr list;

        internal UsbDeviceCollection(IList<IUsbDevice> devices, IntPtr list) : base(devices)
        {
            this.list = list;
        }

        public void Dispose()
        {
            foreach (IUsbDevice device in this)
            {
                device.Close();
            }

            NativeMethods.libusb_free_device_list(this.list, 1);
        }
    }

    public class UsbContext : IDisposable
    {
        private readonly IntPtr context;

        public UsbContext()
        {
            if (NativeMethods.libusb_init(out this.context) != 0)
            {
                throw new InvalidOperationException("libusb_init failed");
            }
        }

        public UsbDeviceCollection List()
        {
            int count = (int)NativeMethods.libusb_get_device_list(this.context, out IntPtr list);
            List<IUsbDevice> devices = new List<IUsbDevice>();
            for (int i = 0; i < count; i++)
            {
                devices.Add(new UsbDevice(Marshal.ReadIntPtr(list, i * IntPtr.Size)));
            }

            return new UsbDeviceCollection(devices, list);
        }

        public void Dispose()
        {
            NativeMethods.libusb_exit(this.context);
        }
    }

    internal static class NativeMethods
    {
        private const string Lib = "libusb-1.0.so.0";

        [DllImport(Lib)] internal static extern int libusb_init(out IntPtr context);
        [DllImport(Lib)] internal static extern void libusb_exit(IntPtr context);
        [DllImport(Lib)] internal static extern IntPtr libusb_get_device_list(IntPtr context, out IntPtr list);
        [DllImport(Lib)] internal static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
        [DllImport(Lib)] internal static extern int libusb_get_device_descriptor(IntPtr device, byte[] descriptor);
        [DllImport(Lib)] internal static extern int libusb_get_config_descriptor(IntPtr device, byte index, out IntPtr config);
        [DllImport(Lib)] internal static extern void libusb_free_config_descriptor(IntPtr config);
        [DllImport(Lib)] internal static extern int libusb_open(IntPtr device, out IntPtr handle);
        [DllImport(Lib)] internal static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)] internal static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
        [DllImport(Lib)] internal static extern int libusb_reset_device(IntPtr handle);
        [DllImport(Lib)] internal static extern int libusb_set_configuration(IntPtr handle, int configuration);
        [DllImport(Lib)] internal static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] internal static extern int libusb_release_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] internal static extern int libusb_set_interface_alt_setting(IntPtr handle, int interfaceNumber, int alternateSetting);
        [DllImport(Lib)] internal static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
    }
}
