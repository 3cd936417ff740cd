using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace ArtikNetworkMode
{
    /// <summary>
    /// Serial console link to the board (8 data bits, no parity, one stop bit). SerialQuery waits
    /// for a reply no longer than the timeout given to Connect.
    /// </summary>
    public class SerialComm
    {
        SerialPort port = new SerialPort();
        int timeout;

        public bool Connect(string portName, int baudRate, ref string response, string newLine, int timeout)
        {
            try
            {
                port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                port.NewLine = newLine;
                port.Open();
            }
            catch (Exception ex)
            {
                response = ex.Message;
                return false;
            }

            this.timeout = timeout;
            return true;
        }

        public void Send(string text)
        {
            port.Write(text);
        }

        public string ReadExisting()
        {
            return port.ReadExisting();
        }

        /// <summary>
        /// Writes the command and collects everything the board sends back, its echo of the
        /// command included, until the text contains expect. Returns false with what came so far
        /// when the timeout passes first.
        /// </summary>
        public bool SerialQuery(string command, string expect, ref string response)
        {
            string received = "";
            Stopwatch elapsed = Stopwatch.StartNew();

            port.Write(command);
            while (received.Contains(expect) == false)
            {
                if (elapsed.ElapsedMilliseconds > timeout)
                {
                    response = received;
                    return false;
                }

                Thread.Sleep(10);
                received += port.ReadExisting();
            }

            response = received;
            return true;
        }

        public bool IsOpen()
        {
            return port.IsOpen;
        }

        public void Close()
        {
            port.Close();
        }
    }
}
