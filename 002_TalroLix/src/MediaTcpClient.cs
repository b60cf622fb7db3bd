/*
 * Keeps one TCP connection open and passes incoming bytes to subscribers. Connect returns at once
 * and runs DoConnect on a task. On success, DoConnect opens the stream and starts a single reader
 * thread, ThreadLoop. That thread reads into the shared rcv_buf and raises onReceive until
 * need_exit is set, the peer closes, or a non-timeout error occurs. The caller's thread and the
 * reader share stream, connected, need_exit and childThread; Close tears all of them down, and
 * Send writes on the caller's thread.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace TalroLix
{
    public class MediaTcpClient
    {
        /// <summary>
        /// Handlers get the shared receive buffer itself: only the first len bytes are valid and
        /// the next read overwrites them, so data kept past the call must be copied.
        /// </summary>
        public delegate void MethodReceive(byte[] data, int len);
        public event MethodReceive onReceive;

        private Thread childThread;
        private TcpClient client;
        private NetworkStream stream;
        private Byte[] rcv_buf = new Byte[60000];
        private bool need_exit;
        private bool connected;

        public void Connect(string host, int port)
        {
            // Connect does not report success; callers learn it later through isConnected, once
            // DoConnect has run on the task.
            need_exit = false;
            connected = false;

            try
            {
                System.Threading.Tasks.Task t = new System.Threading.Tasks.Task(() =>
                {
                    this.DoConnect(host, port);
                });
                t.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        public void DoConnect(string host, int port)
        {
            try
            {
                client = new TcpClient(host, port);
                client.ReceiveBufferSize = 300000000;
                // With a 10000 ms receive timeout, a silent peer makes Read throw after 10 s,
                // which ThreadLoop treats as a retry, not a disconnect.
                client.ReceiveTimeout = 10000;
                client.NoDelay = true;
            }
            catch (Exception)
            {
                connected = false;
                return;
            }

            stream = client.GetStream();
            connected = true;

            need_exit = false;
            // A second reader is started only if none exists; ThreadLoop clears childThread on
            // exit so a later DoConnect can start a new one.
            if (childThread == null)
            {
                childThread = new Thread(ThreadLoop);
                childThread.Priority = ThreadPriority.Normal;
                childThread.Start();
            }
        }

        public void Close()
        {
            need_exit = true;
            try
            {
                if (childThread != null)
                {
                    childThread.Abort();
                    childThread = null;
                }
            }
            catch
            {
            }

            try
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            catch
            {
            }
            stream = null;

            try
            {
                if (client != null)
                {
                    client.Close();
                    client = null;
                }
            }
            catch
            {
            }
            connected = false;
        }

        void ThreadLoop()
        {
            while (!need_exit)
            {
                if (!Status.usetcp)
                {
                    break;
                }

                try
                {
                    int len = stream.Read(rcv_buf, 0, rcv_buf.Length);

                    // A zero return means the peer closed the connection.
                    if (len <= 0)
                    {
                        break;
                    }

                    if (onReceive != null)
                    {
                        onReceive(rcv_buf, len);
                    }
                }
                catch (Exception e)
                {
                    // NetworkStream wraps socket errors in an IOException, so the timeout is found
                    // on InnerException; only TimedOut keeps the loop running.
                    SocketException se = e.InnerException as SocketException;
                    if (se == null || se.SocketErrorCode != SocketError.TimedOut)
                    {
                        break;
                    }
                }
            }
            try
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            catch
            {
            }
            stream = null;
            connected = false;
            childThread = null;
        }

        public bool isConnected()
        {
            return connected;
        }
        /// <summary>
        /// Returns 0 on success and -1 on any exception, including calls made before a stream
        /// exists or after Close has cleared it.
        /// </summary>
        public int Send(byte[] buf)
        {
            try
            {
                stream.Write(buf, 0, buf.Length);
                return 0;
            }
            catch
            {
            }
            return -1;
        }
    }
}
