// Stand-in for the commercial ZylSoft.Serial serial-port library, which no package registry serves.
// A small working replacement over System.IO.Ports.SerialPort with only what SolnoVan uses.
// UnlockKey is kept as it is given and checks nothing.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace ZylSoft.Serial
{
    // The number of a port, read out of a name such as COM3
    public enum SerialCommPort
    {
    }

    public enum SerialBaudRate
    {
        Bps_9600 = 9600
    }

    public enum SerialDataWidth
    {
        Data8Bits = 8
    }

    // Values as in System.IO.Ports.Parity
    public enum SerialParityBits
    {
        Parity_None = 0
    }

    // Values as in System.IO.Ports.StopBits
    public enum SerialStopBits
    {
        StopBit_1 = 1
    }

    public class DataEventArgs : EventArgs
    {
    }

    public class ConnectionEventArgs : EventArgs
    {
    }

    public class SerialPort
    {
        public static string UnlockKey { get; set; }

        public bool AutoReconnect { get; set; }
        public bool AutoReceive { get; set; }
        public SerialCommPort Port { get; set; }
        public string CustomPortName { get; set; }
        public SerialBaudRate BaudRate { get; set; }
        public int CustomBaudRate { get; set; }
        public SerialDataWidth DataWidth { get; set; }
        public SerialParityBits ParityBits { get; set; }
        public SerialStopBits StopBits { get; set; }
        public bool LogDateTime { get; set; }
        public bool LogInput { get; set; }
        public string LogFile { get; set; }

        // The last line received, with its line end
        public string LastDataReceived { get; private set; }

        public event EventHandler<DataEventArgs> Received;
        public event EventHandler<ConnectionEventArgs> Connected;
        public event EventHandler<ConnectionEventArgs> Disconnected;
        public event EventHandler<ConnectionEventArgs> Faulted;

        private System.IO.Ports.SerialPort port;
        private string received = "";

        public static string[] GetExistingCommPortNames()
        {
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        public static SerialCommPort StringToSerialCommPort(string name)
        {
            int number;
            int.TryParse(new string(name.Where(char.IsDigit).ToArray()), out number);
            return (SerialCommPort)number;
        }

        // Raises Faulted and stays closed when the port can't be opened
        public void Open()
        {
            try
            {
                this.port = new System.IO.Ports.SerialPort(this.CustomPortName, this.CustomBaudRate,
                    (Parity)this.ParityBits, (int)this.DataWidth, (System.IO.Ports.StopBits)this.StopBits);
                if (this.AutoReceive)
                    this.port.DataReceived += Port_DataReceived;
                this.port.Open();
            }
            catch (Exception)
            {
                this.port = null;
                Faulted?.Invoke(this, new ConnectionEventArgs());
                return;
            }
            Connected?.Invoke(this, new ConnectionEventArgs());
        }

        public void Close()
        {
            if (this.port != null)
            {
                this.port.Close();
                this.port = null;
            }
            Disconnected?.Invoke(this, new ConnectionEventArgs());
        }

        public bool IsConnected()
        {
            return this.port != null && this.port.IsOpen;
        }

        public void SendAsciiString(string text)
        {
            this.port.Write(text);
            Log(text);
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            this.received += ((System.IO.Ports.SerialPort)sender).ReadExisting();
            int end;
            while ((end = this.received.IndexOf('\n')) >= 0)
            {
                this.LastDataReceived = this.received.Substring(0, end + 1);
                this.received = this.received.Substring(end + 1);
                if (this.LogInput)
                    Log(this.LastDataReceived);
                Received?.Invoke(this, new DataEventArgs());
            }
        }

        private void Log(string text)
        {
            if (string.IsNullOrEmpty(this.LogFile))
                return;
            try
            {
                File.AppendAllText(this.LogFile, (this.LogDateTime ? DateTime.Now.ToString() + " " : "") + text);
            }
            catch (Exception)
            {
                //the log must not stop the port
            }
        }
    }
}
