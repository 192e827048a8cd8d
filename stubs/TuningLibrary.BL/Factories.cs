// Stand-in for the factories of the maker's TuningLibrary.BL library: the error log, the
// lookup lists and the link to the device over a serial port or TCP.
//
// Link framing of this stand-in: a request is the command code, the data length as two bytes
// (high byte first) and the data; the reply is its length as two bytes (high byte first) and
// that many bytes. Command codes: the CommandType value for writes, and 0x10 setup table,
// 0x11 real-time table (data: the byte count), 0x12 limit table, 0x13 product table,
// 0x14 device register (data: register, mode, flag) and 0x15 ECU OTC for reads. A reply that
// does not arrive within a second gives null.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.FirmwareClassType;
using TuningLibrary.BL.Entities.FirmwareVersionType;
using TuningLibrary.BL.Entities.HardwareClassType;
using TuningLibrary.BL.Entities.HardwareReleaseType;
using TuningLibrary.BL.Entities.ProductReleaseType;

namespace TuningLibrary.BL.Factories.Tuning
{
    public static class TuningFactory
    {
        private static readonly object LogLock = new object();

        public static void LogError(string message)
        {
            try
            {
                lock (LogLock)
                {
                    File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "ErrorLog.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        // The releases (ID and code) that the program names in its barcode and firmware-file
        // switches.
        private static readonly Dictionary<int, string> HardwareReleaseCodes = new Dictionary<int, string>
        {
            { 2, "TN" }, { 3, "VE" }, { 4, "MM" }, { 5, "PU" }, { 6, "MT" }, { 7, "ER" }, { 8, "PX" }, { 9, "SA" },
            { 10, "PB" }, { 11, "OR" }, { 12, "OB" }, { 13, "OT" }, { 14, "NE" }, { 15, "VD" }, { 16, "CA" }, { 17, "MD" },
            { 18, "PM" }, { 19, "ER" }, { 20, "ER" }, { 21, "NT" }, { 22, "NB" }, { 24, "VG" }, { 25, "OG" }, { 26, "MG" },
            { 30, "SM" }, { 40, "BC" }
        };

        public static List<HardwareReleaseType> ListHardwareReleaseTypes(short customerCode)
        {
            return HardwareReleaseCodes.Select(r => new HardwareReleaseType { ID = r.Key, Description = r.Value }).ToList();
        }

        public static List<HardwareClassType> ListHardwareClassTypes(string language)
        {
            string[] names = { "Not Initialised", "Micro", "Basic Enquiries", "Standard", "Intermediate", "Advance", "Ultimate", "Commercial", "Racing" };
            List<HardwareClassType> classes = new List<HardwareClassType>();
            for (int id = 0; id < names.Length; id++)
            {
                classes.Add(new HardwareClassType { ID = id, Description = names[id] });
            }
            return classes;
        }

        // The stand-in knows no product releases, firmware classes or firmware versions, so the
        // program shows their raw IDs.
        public static List<ProductReleaseType> ListProductReleaseTypes(string language)
        {
            return new List<ProductReleaseType>();
        }

        public static List<FirmwareClassType> ListFirmwareClassTypes(string language)
        {
            return new List<FirmwareClassType>();
        }

        public static List<FirmwareVersionType> ListFirmwareVersionTypes()
        {
            return new List<FirmwareVersionType>();
        }
    }
}

namespace TuningLibrary.BL.Factories.ConnectionFactory
{
    public class ConnectionFactory
    {
        private const int ReplyTimeout = 1000;
        private readonly object linkLock = new object();
        private readonly string host;
        private readonly int port;

        public ConnectionFactory(string portName)
        {
            SerialPort = new SerialPort(portName, 115200) { ReadTimeout = ReplyTimeout, WriteTimeout = ReplyTimeout };
            try
            {
                SerialPort.Open();
            }
            catch
            {
            }
        }

        public ConnectionFactory(string host, int port)
        {
            this.host = host;
            this.port = port;
            Socket = Connect(host, port);
        }

        public SerialPort SerialPort { get; private set; }
        public Socket Socket { get; private set; }

        public bool IsSerial
        {
            get { return SerialPort != null; }
        }

        public byte[] WriteToSerial(Command command, bool bluetoothDevice, int bluetoothDeviceDelay)
        {
            return Request((byte)command.Type, command.CommandData, bluetoothDevice ? bluetoothDeviceDelay : 0);
        }

        public byte[] ReadSetupDataTable()
        {
            return Request(0x10, new byte[0], 0);
        }

        public byte[] ReadRealTimeTable(int count)
        {
            return Request(0x11, new byte[] { (byte)count }, 0);
        }

        public byte[] ReadLimitTable()
        {
            return Request(0x12, new byte[0], 0);
        }

        public byte[] ReadProductTable()
        {
            return Request(0x13, new byte[0], 0);
        }

        public byte[] ReadDeviceRegister(int register, int mode, bool flag)
        {
            return Request(0x14, new byte[] { (byte)register, (byte)mode, (byte)(flag ? 1 : 0) }, 0);
        }

        public byte[] ReadEcuOtc()
        {
            return Request(0x15, new byte[0], 0);
        }

        public void Reopen()
        {
            lock (linkLock)
            {
                if (SerialPort != null)
                {
                    SerialPort.Close();
                    SerialPort.Open();
                }
                else
                {
                    Disconnect();
                    Socket = Connect(host, port);
                }
            }
        }

        public void Disconnect()
        {
            try
            {
                if (SerialPort != null)
                {
                    SerialPort.Close();
                }
                if (Socket != null)
                {
                    Socket.Close();
                }
            }
            catch
            {
            }
        }

        private static Socket Connect(string host, int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = ReplyTimeout, SendTimeout = ReplyTimeout };
            try
            {
                IAsyncResult result = socket.BeginConnect(host, port, null, null);
                if (result.AsyncWaitHandle.WaitOne(2000))
                {
                    socket.EndConnect(result);
                    return socket;
                }
            }
            catch
            {
            }
            socket.Close();
            return null;
        }

        private byte[] Request(byte code, byte[] data, int delay)
        {
            lock (linkLock)
            {
                try
                {
                    data = data ?? new byte[0];
                    byte[] frame = new byte[data.Length + 3];
                    frame[0] = code;
                    frame[1] = (byte)(data.Length >> 8);
                    frame[2] = (byte)data.Length;
                    Array.Copy(data, 0, frame, 3, data.Length);

                    if (SerialPort != null)
                    {
                        SerialPort.DiscardInBuffer();
                        SerialPort.Write(frame, 0, frame.Length);
                    }
                    else
                    {
                        Socket.Send(frame);
                    }

                    if (delay > 0)
                    {
                        Thread.Sleep(delay);
                    }

                    byte[] length = ReadExactly(2);
                    return ReadExactly(length[0] * 256 + length[1]);
                }
                catch
                {
                    return null;
                }
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int received = SerialPort != null ? SerialPort.Read(buffer, read, count - read) : Socket.Receive(buffer, read, count - read, SocketFlags.None);
                if (received <= 0)
                {
                    throw new IOException("The link closed before the reply was complete.");
                }
                read += received;
            }
            return buffer;
        }
    }
}
