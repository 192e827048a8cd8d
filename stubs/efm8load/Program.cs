// Stand-in for the boot-loader tool efm8load.exe. Usage: efm8load -p PORT FILE
// It opens the serial port, writes the whole file to it and prints "[ 0 ]" only when every
// byte was written; otherwise it prints the error and exits with 1.
using System;
using System.IO;
using System.IO.Ports;

namespace Efm8Load
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                int portIndex = Array.IndexOf(args, "-p");
                if (portIndex < 0 || args.Length != 3)
                {
                    Console.WriteLine("Usage: efm8load -p PORT FILE");
                    return 1;
                }

                string portName = args[portIndex + 1];
                string fileName = args[portIndex == 0 ? 2 : 0];
                byte[] firmware = File.ReadAllBytes(fileName);

                using (SerialPort port = new SerialPort(portName, 115200))
                {
                    port.WriteTimeout = 10000;
                    port.Open();
                    port.Write(firmware, 0, firmware.Length);
                    port.BaseStream.Flush();
                }

                Console.WriteLine("Wrote " + firmware.Length + " bytes to " + portName);
                Console.WriteLine("[ 0 ]");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }
    }
}
