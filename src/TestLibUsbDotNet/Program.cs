/*
 * Lists every CMSIS-DAP interface found on USB, printing each one's details, then waits for a key
 * before exiting.
 */
using DAPLink.Net.Transport;
using System;
using System.Collections.Generic;

namespace TestLibUsbDotNet
{
    class Program
    {
        static void Main(string[] args)
        {
            List<WinUsb> devices = WinUsb.GetList();

            foreach (var dev in devices)
            {
                    // detail info
                    Console.WriteLine(dev);
            }

            Console.WriteLine("Press any key to exit");
            Console.ReadKey();
        }
    }
}
