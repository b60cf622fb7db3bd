/*
 * Wraps one serial port carrying newline-terminated text and turns its traffic into three events:
 * a received line, an error, and a close after a disconnect. Open first releases any previous
 * port. Close removes the handlers before closing, so a replaced port raises no further events.
 * Lines are read in the DataReceived handler, which SerialPort raises on a secondary thread, so
 * onReceive handlers run off the UI thread.
 */
using System;
using System.IO.Ports;

namespace TalroLix
{
    public class SerialReader
    {
        public delegate void MethodClosed();
        public delegate void MethodError();
        public delegate void MethodReceive(string data);

        private SerialPort _port;

        public bool IsOpen
        {
            get { return _port != null && _port.IsOpen; }
        }

        public event MethodReceive onReceive;
        public event MethodError onError;
        public event MethodClosed onClose;

        /// <summary>
        /// On failure it raises onError, releases the port and returns false. On success DTR and
        /// RTS are asserted, and reads and writes give up after 1000 ms.
        /// </summary>
        public bool Open(string portName, int baudRate = 115200)
        {
            try
            {
                Close();

                _port = new SerialPort(portName, baudRate)
                {
                    NewLine = "\n",
                    ReadTimeout = 1000,
                    WriteTimeout = 1000,
                    DtrEnable = true,
                    RtsEnable = true
                };

                _port.DataReceived += Port_DataReceived;
                _port.ErrorReceived += Port_ErrorReceived;

                _port.Open();

                return _port.IsOpen;
            }
            catch (Exception)
            {
                if (onError != null)
                    onError();
                Close();
                return false;
            }
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Drains every line already buffered. ReadLine strips only the "\n", so a device
                // sending "\r\n" leaves a trailing "\r" on each line. A partial line waits up to
                // 1000 ms and then ends the loop through the ignored TimeoutException.
                while (_port != null && _port.IsOpen && _port.BytesToRead > 0)
                {
                    string line = _port.ReadLine();

                    if (onReceive != null)
                        onReceive(line);
                }
            }
            catch (System.IO.IOException ex)
            {
                // Cable unplugged / USB disconnected / device removed
                HandleDisconnect("COM disconnected: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                // Sometimes Windows invalidates port object after unplug
                HandleDisconnect("COM closed: " + ex.Message);
            }
            catch (TimeoutException)
            {
                // Timeout doesn't mean disconnect, just ignore
            }
            catch (Exception)
            {
                if (onError != null)
                    onError();
            }
        }

        private void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (onError != null)
                onError();
        }

        /// <summary>
        /// Order: onError first, then the port is released, then onClose, so a close handler
        /// already sees IsOpen as false.
        /// </summary>
        private void HandleDisconnect(string message)
        {
            if (onError != null)
                onError();

            Close();

            if (onClose != null)
                onClose();
        }

        /// <summary>
        /// Can be called repeatedly. Errors while closing are swallowed, and _port is cleared in
        /// the finally block, so IsOpen reports false afterwards.
        /// </summary>
        public void Close()
        {
            if (_port == null)
                return;

            try
            {
                _port.DataReceived -= Port_DataReceived;
                _port.ErrorReceived -= Port_ErrorReceived;

                if (_port.IsOpen)
                    _port.Close();

                _port.Dispose();
            }
            catch
            {
                // ignore close errors
            }
            finally
            {
                _port = null;
            }
        }
    }
}
