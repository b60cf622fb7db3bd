/*
 * Finds devices over UDP and wraps outgoing and incoming datagrams in a 12-byte header. Init opens
 * the UDP client and starts a one-second timer. While enabled, each tick drops a device that has
 * been silent too long and sends a discovery probe, either broadcast or to a configured address.
 * Each received datagram goes through UdpClient_onReceive into _onReceive, which parses the
 * header, adds or refreshes entries in the shared devices list, attaches preview images and raises
 * the receive events. The timer callback and the receive path both change the devices list under
 * lock(devices).
 */
using System;
using System.Windows;
using System.Net.Sockets;
using System.Net;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.IO;
using System.Windows.Interop;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Security.RightsManagement;

using System.Timers;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics.Eventing.Reader;

namespace TalroLix
{
    public class Network
    {
        /// <summary>
        /// Sum of the packed PacketHeader fields: 1 + 1 + 2 + 4 + 4 = 12 bytes.
        /// </summary>
        public const byte PACKET_HEADER_LEN = 12;

        public const string DEFAULT_DISCOVERY_HOST = "255.255.255.255";
        public const int    DEFAULT_DISCOVERY_PORT = 5252;

        public const byte START_BYTE = 0x52; // 'R'

        /// <summary>
        /// Milliseconds, compared against differences of GetTimestamp values.
        /// </summary>
        public const int DEVICE_TIMEOUT = 10 * 1000;

        /// <summary>
        /// Set each time a probe is sent, so a host-info reply's AnswerLatency is measured from the
        /// most recent probe.
        /// </summary>
        double discovery_timestamp = 0;
        /// <summary>
        /// Header counter of the last received packet of any host; used only to compute the packet
        /// delta shown in the overlay.
        /// </summary>
        uint prev_packet_counter;

        //
        // Events
        //
        public delegate void MethodReceive(byte[] msg, string host, int port);
        public event MethodReceive onReceive;

        public delegate void MethodReceivePacket(PacketHeader header, byte[] data, string host, int port);
        public event MethodReceivePacket onReceivePacket;

        public delegate void MethodDeviceAdded(string host, int port);
        public event MethodDeviceAdded onDeviceAdded;
        public delegate void MethodDeviceRemoved(string host, int port);
        public event MethodDeviceRemoved onDeviceRemoved;

        public delegate void MethodLog(string text);
        public event MethodLog onLog;

        /// <summary>
        /// In this file only DATA is sent or inspected; both Send and the receive branches use it.
        /// </summary>
        public enum PacketType
        {
            DATA = 0x00,
            VIDEO = 0x01,
            AUDIO = 0x02,
            CAM = 0x03,
            FILE = 0x04,
        };

        /// <summary>
        /// Second byte of a client binary data packet that carries audio for the box. Inferred: the
        /// tree has no number for it, and 0xFF is one that no binary command here uses.
        /// </summary>
        public enum CommandType
        {
            audiodata = 0xFF,
        };

        /// <summary>
        /// Pack = 1 removes padding so the marshalled struct is exactly PACKET_HEADER_LEN bytes in
        /// field order; _onReceive reads the same layout by hand, little-endian.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PacketHeader // 12 bytes
        {
            public byte start_byte;
            public byte type;
            public UInt16 payload_len;
            public UInt32 counter;
            public UInt32 client_id;
        }

        private System.Timers.Timer timer;  

        private string discoveryHost;
        private int discoveryPort;
        /// <summary>
        /// Increments on every Send call, including sends whose socket write fails, and goes into
        /// the header counter field.
        /// </summary>
        private uint packetCounter;

        //
        // Public
        //

        public List<Device> devices = new List<Device>();

        public UDPClient udpClient;

        /// <summary>
        /// Checked only by timer_Tick, so Disable stops timeouts and discovery but not receiving.
        /// </summary>
        public bool enabled = false;

        //
        // Constructor
        //
        public Network()
        {
            discoveryHost = DEFAULT_DISCOVERY_HOST;
            discoveryPort = DEFAULT_DISCOVERY_PORT;

            packetCounter = 0;
        }

        //
        // Actions
        //
        public void End()
        {
            // Elapsed is unhooked before disposal so the handler is detached from the timer.
            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= timer_Tick;
                timer.Dispose();
                timer = null;
            }

            if (udpClient != null)
                udpClient.Close();
            udpClient = null;            
        }

        public void Init()
        {
            // The receive handler is attached before Start.
            udpClient = new UDPClient();
            udpClient.onReceive += UdpClient_onReceive; ;
            udpClient.Init(0);
            udpClient.Start();

            // Fires every 1000 ms on a System.Timers thread, not on the UI thread.
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += timer_Tick;
            timer.Start();
        }

        public void Enable()
        {
            enabled = true;
        }

        public void Disable()
        {
            enabled = false;
        }

        /// <summary>
        /// Runs timeout removal first, then discovery. An exception in either step is swallowed, so
        /// one failing device or send does not stop the timer.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (udpClient == null) return;
            if (!enabled) return;

            //
            // Check thread device (timeout)
            //
            for (int i = 0; i < devices.Count; i++)
            {
                try
                {
                    Device d = devices[i];
                    // Example: a device last heard at t = 50 000 ms is removed at the first tick
                    // after t = 60 000 ms.
                    if (GetTimestamp() - d.Timestamp > Network.DEVICE_TIMEOUT)
                    {
                        // REMOVE DEVICE
                        string host = d.Host;
                        int port = d.Port;
                        lock (devices) devices.Remove(d);
                        if (onDeviceRemoved != null) onDeviceRemoved(host, port);
                        // Stops at the first expired device, so each tick removes at most one; any
                        // others go on later ticks.
                        break;
                    }
                }
                catch { }
            }

            //
            // Discovery
            //
            try
            {
                SendDiscovery();
            }
            catch { }

        }

        public void SendDiscovery()
        {
            // The probe payload is a single 0x00 byte, framed as a DATA packet by Send.
            byte[] sbuf = new byte[1];
            sbuf[0] = 0x00; // DATA
            discovery_timestamp = Network.GetTimestamp();
            // ConnectionType 0 broadcasts. ConnectionType 1 sends only to Status.ConnectionAddr,
            // given as "host" or "host:port". Any other value sends nothing.
            if (Status.ConnectionType == 0) // AUTO
                SendBroadcast(sbuf, sbuf.Length);
            if (Status.ConnectionType == 1 && !string.IsNullOrEmpty(Status.ConnectionAddr))
            { // Direct
                string host = "";
                string port_str = "";
                int port = discoveryPort;
                string[] vals = Status.ConnectionAddr.Split(':');
                if (vals.Length == 1) { host = vals[0]; }
                if (vals.Length == 2)
                {
                    host = vals[0];
                    port_str = vals[1];
                    try
                    {
                        // A port that is not a number or is above 65535 throws, so port keeps the
                        // default discovery port. Example: "box:abc" probes on 5252.
                        port = Convert.ToUInt16(port_str);
                    }
                    catch { }
                }
                try
                {
                    // A port of 0 (for example "box:0") or an empty host skips the send.
                    if (host != "" && port != 0)
                        Send(sbuf, sbuf.Length, host, port);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception: " + ex.ToString());
                }
            }
        }        

        /// <summary>
        /// Tries several targets, each in its own try block, so a failure on one does not stop the
        /// rest: loopback, the limited broadcast address, per-interface broadcasts and one fixed
        /// address.
        /// </summary>
        public void SendBroadcast(byte[] msg, int len)
        {
            // LOCALHOST
            try
            {
                Send(msg, len, "127.0.0.1", discoveryPort);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.ToString());
            }

            // BROADCAST 255.255....
            try
            {
                Send(msg, len, discoveryHost, discoveryPort);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception2: " + ex.ToString());
            }

            // BROADCAST 192.168.0.255
            IPAddress[] list = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (var d in list)
            {
                if (d.AddressFamily == AddressFamily.InterNetwork)
                {
                    // For each IPv4 address a.b.c.d it also sends to a.b.c.255 and a.b.255.255,
                    // covering /24 and /16 subnets without reading the real mask.
                    string[] vals = d.ToString().Split('.');

                    if (vals.Length >= 4)
                    {
                        string ip3 = vals[0] + "." + vals[1] + "." + vals[2] + ".255";
                        string ip2 = vals[0] + "." + vals[1] + ".255.255";
                        try
                        {
                            Send(msg, len, ip3, discoveryPort);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Exception3: " + ex.ToString());
                        }
                        try
                        {
                            Send(msg, len, ip2, discoveryPort);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Exception4: " + ex.ToString());
                        }
                    }
                }
            }

            try
            {
                Send(msg, len, "192.168.50.1", discoveryPort);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception5: " + ex.ToString());
            }
        }


        /// <summary>
        /// The payload_len field comes from len, while all of msg is copied after the header. Every
        /// caller here passes msg.Length as len.
        /// </summary>
        public void Send(byte[] msg, int len, string host, int port)
        {
            // Header
            PacketHeader header;
            header.start_byte = START_BYTE;
            header.type = (byte)PacketType.DATA;
            // The cast keeps only the low 16 bits, so a payload longer than 65535 bytes gets a
            // wrapped length field.
            header.payload_len = (UInt16)len;
            header.counter = packetCounter;
            header.client_id = 1;

            packetCounter++;

            try
            {
                // The header is marshalled through unmanaged memory to get its packed 12-byte
                // image, then copied into a managed array and the memory freed.
                IntPtr buff = Marshal.AllocHGlobal(Network.PACKET_HEADER_LEN);
                Marshal.StructureToPtr(header, buff, true);

                Byte[] packetHeader = new Byte[Network.PACKET_HEADER_LEN];
                Marshal.Copy(buff, packetHeader, 0, Network.PACKET_HEADER_LEN);

                Marshal.FreeHGlobal(buff);

                MemoryStream ms = new MemoryStream();
                ms.Seek(0, SeekOrigin.Begin);
                ms.Write(packetHeader, 0, packetHeader.Length);
                // The payload starts right after the header, at offset 12.
                ms.Seek(Network.PACKET_HEADER_LEN, SeekOrigin.Begin);
                ms.Write(msg, 0, msg.Length);

                byte[] data = ms.ToArray();

                try
                {
                    udpClient.Send(data, data.Length, host, port);
                }
                catch { }

                if (ms != null)
                {
                    ms.Close();
                    ms.Dispose();
                    ms = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Any exception from parsing or from an event handler ends here, so one bad datagram never
        /// reaches the UDP client.
        /// </summary>
        private void UdpClient_onReceive(byte[] data, string host, int port)
        {
            try
            {
                _onReceive(data,host,port);
            } catch { }
        }

        //
        // Packet/Data rX
        //
        private void _onReceive(byte[] data, string host, int port)
        {
            // Datagrams shorter than a header are dropped without raising any event.
            if (data.Length < Network.PACKET_HEADER_LEN) return;

            PacketHeader header;
            header.start_byte = data[0];
            header.type = data[1];
            // Little-endian decode. Example: bytes 0x10, 0x02 give payload_len 0x0210 = 528.
            header.payload_len = (UInt16)(data[2] + (data[3] << 8));
            header.counter = (UInt32)(data[4] + (data[5] << 8) + (data[6] << 16) + (data[7] << 24));
            header.client_id = (UInt32)(data[8] + (data[9] << 8) + (data[10] << 16) + (data[11] << 24));

            // Unsigned subtraction, then a cast, so a wrapped counter still gives a small delta.
            // Example: prev 3, now 5 gives delta 2. It is taken across all hosts, before any
            // length check.
            int delta = (int)(header.counter - prev_packet_counter);
            prev_packet_counter = header.counter;
            Status.overlay.packet_delta = delta;

            // Rejects a header that claims more payload than arrived. Trailing extra bytes are
            // allowed and ignored.
            if ((int)header.payload_len > data.Length - Network.PACKET_HEADER_LEN) return;

            MemoryStream ms2 = new MemoryStream();
            ms2.Seek(0, SeekOrigin.Begin);
            ms2.Write(data, Network.PACKET_HEADER_LEN, (int)header.payload_len);
            byte[] mdata = ms2.ToArray();
            ms2.Close();
            ms2.Dispose();


            // *** COMMAND
            if (header.type == (byte)PacketType.DATA)
            {
                // --- DISCOVERY? We do not use the Client ID
                // --- and add a new device to the list
                if (mdata[0] == 0x01 || mdata[0] == 0x04) //  DATA_TYPE
                {
                    // Search devices
                    bool found = false;
                    // A device is keyed by host and port. A known one has its Timestamp refreshed,
                    // which keeps it alive against the timer's timeout.
                    lock (devices)
                    foreach (var d in devices)
                    {
                        if (d.Host == host && d.Port == port)
                        {
                            found = true;
                            d.Timestamp = GetTimestamp();   // UPDATE

                            d.AnswerLatency = 0;
                            if (mdata[0] == 0x01) // Network Host Info
                            {
                                double timestamp_now = GetTimestamp();
                                double d2 = timestamp_now - discovery_timestamp;
                                d.AnswerLatency = d2;

                                try
                                {
                                    // The name is the 40 ASCII bytes at payload offsets 4–43. If
                                    // the payload is too short, GetString throws and Name becomes
                                    // empty.
                                    d.Name = System.Text.ASCIIEncoding.ASCII.GetString(mdata, 4, 40);
                                }
                                catch
                                {
                                    d.Name = "";
                                }


                                try
                                {
                                    d.FirmwareVersionMajor = mdata[44];
                                    d.FirmwareVersionMinor = mdata[45];
                                    d.FirmwareVersionBuild = mdata[46];
                                }
                                catch { }
                            }
                            if (mdata[0] == 0x04) // NET TEST
                            {
                                try
                                {
                                    // Net-test replies carry the firmware version at offsets 19–21
                                    // instead of 44–46.
                                    d.FirmwareVersionMajor = mdata[19]; 
                                    d.FirmwareVersionMinor = mdata[20];
                                    d.FirmwareVersionBuild = mdata[21];
                                }
                                catch { }

                            }
                            // Example: byte 1 = 0x83 gives AppType 3 and LocalApp true. Byte 2 =
                            // 0x02 gives LicenseOk false and BoardSupported true, so BoardOk is
                            // true.
                            d.AppType = (byte)(mdata[1] & 0x7F);
                            d.LocalApp = ((mdata[1] >> 7) == 0x01);
                            d.LicenseOk = ((mdata[2] & 0x01) == 1);
                            d.BoardSupported = (((mdata[2] >> 1) & 0x01) == 1);
                            d.BoardOk = d.LicenseOk || d.BoardSupported;
                            d.ClientsCount = mdata[3];
                            break;
                        }
                    }
                    if (found == false)
                    {
                        // NEW ONE
                        Device dev = new Device();
                        dev.AnswerLatency = 0;
                        if (mdata[0] == 0x01) // Network Host Info
                        {
                            double timestamp_now = GetTimestamp();
                            double d = timestamp_now - discovery_timestamp;
                            dev.AnswerLatency = d;

                            try
                            {
                                dev.Name = System.Text.ASCIIEncoding.ASCII.GetString(mdata, 4, 40);
                            }
                            catch
                            {
                                dev.Name = "";
                            }

                            try
                            {
                                dev.FirmwareVersionMajor = mdata[44];
                                dev.FirmwareVersionMinor = mdata[45];
                                dev.FirmwareVersionBuild = mdata[46];
                            }
                            catch { }
                        }
                        if (mdata[0] == 0x04) // NET TEST
                        {
                            try
                            {
                                dev.FirmwareVersionMajor = mdata[19]; 
                                dev.FirmwareVersionMinor = mdata[20];
                                dev.FirmwareVersionBuild = mdata[21];
                            }
                            catch { }
                        }       
                        dev.Host = host;
                        dev.Port = port;
                        dev.Timestamp = GetTimestamp();
                        dev.AppType = (byte)(mdata[1] & 0x7F);
                        dev.LocalApp = ((mdata[1] >> 7) == 0x01);
                        dev.LicenseOk = ((mdata[2] & 0x01) == 1);
                        dev.BoardSupported = (((mdata[2] >> 1) & 0x01) == 1);
                        dev.BoardOk = dev.LicenseOk || dev.BoardSupported;
                        dev.ClientsCount = mdata[3];

                        // Each branch below sets app_found to true, so every new device is added
                        // and announced.
                        bool app_found = false;
                        if (dev.LocalApp == true)
                        {
                            if (host == "127.0.0.1")
                            {
                                app_found = true;
                            }
                            else
                            {
                                app_found = true;
                            }
                        } else app_found = true;
                        

                        if (app_found == true)
                        {
                            // onDeviceAdded is raised outside the lock, on the receive path's
                            // thread.
                            lock (devices) devices.Add(dev);
                            if (onDeviceAdded != null) onDeviceAdded(host, port);
                        }
                    }
                }
            }

            // Preview packet received?
            if (header.type == (byte)PacketType.DATA)
            {
                // Preview layout: byte 0 = 0x0A, bytes 1–2 hold a little-endian image size, and
                // the image bytes follow from offset 3.
                if (mdata[0] == 0x0A && mdata.Length >= 3)
                { //  DATA_REQ_PREVIEW
                    UInt16 sz = (UInt16)(mdata[1] + (mdata[2] << 8));
                    lock (devices)
                    foreach (var d in devices)
                    {
                        // Stops if the declared size exceeds the bytes that arrived. Example: sz
                        // 1000 with mdata.Length 503 leaves the preview unchanged.
                        if ((int)sz > mdata.Length - 3) break;
                        if (d.Host == host && d.Port == port)
                        {
                            // Replaces any earlier preview stream for this device with one over
                            // the new image bytes.
                            d.PreviewImageMS = new System.IO.MemoryStream(mdata, 3, (int)sz);
                            break;
                        }
                    }
                }
            }

            //
            // Send up for processing
            //
            if (onReceive != null) onReceive(data, host, port);
            try
            {
                if (onReceivePacket != null) onReceivePacket(header, mdata, host, port);
            }
            catch (Exception)
            {
            }

            data = null;
            mdata = null;
        }

        /// <summary>
        /// Milliseconds since 1970 measured from local time. Callers only subtract two values, so
        /// the offset cancels out.
        /// </summary>
        public static double GetTimestamp()
        {
            DateTime jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            return (double)((DateTime.Now - jan1st1970).TotalMilliseconds);
        }

        // Devices

        public List<Device> GetDeviceList()
        {
            return devices;
        }
    }
}
