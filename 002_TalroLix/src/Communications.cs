/*
 * Provides a UDP endpoint whose background thread raises onReceive for every datagram, and a send
 * path gated by Start and Stop. The caller must call Init to open the socket and start the thread,
 * then Start before any Send takes effect. Receiving runs whether or not Start was called. Close
 * stops sending, ends the thread loop and closes the socket. The socket field and the threadDone
 * flag are shared between the caller's thread and the receive thread. WindowResizer hands
 * window-edge resizing to the system, driven by the name of the border element that was pressed.
 */
using SharpDX.XInput;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class UDPClient
{
    private Thread childThread;
    private UdpClient udpClient;
    public int port;
    public delegate void MethodReceive(byte[] message, string host, int port);
    public event MethodReceive onReceive;
    public delegate void MethodLog(string message);
    public event MethodLog onLog;
    public const int SIO_UDP_CONNRESET = -1744830452;
    private bool enabled;
    bool threadDone;

    public void Init()
    {
        // Port 0 lets the system choose a free local port; the real port is read back in the
        // overload.
        int port = 0;
        Init(port);
    }

    public void Init(int port)
    {
        udpClient = new UdpClient(port);
        udpClient.EnableBroadcast = true;
        udpClient.DontFragment = false;
        udpClient.Client.Blocking = true;
        // Both socket buffers are set to 30,000,000 bytes.
        udpClient.Client.SendBufferSize = 30000000;
        udpClient.Client.ReceiveBufferSize = 30000000;
        // With a four-byte zero input, this Winsock control turns off connection-reset reporting,
        // so Receive does not start failing after a Send reaches a closed remote port.
        udpClient.Client.IOControl((IOControlCode)SIO_UDP_CONNRESET, new byte[4], null);
        // Reads the actual bound port, which matters when 0 was requested.
        this.port = GetLocalPort();

        // The thread is created once per Init after Close. A later Init without Close reuses it,
        // and it reads whichever socket udpClient then holds.
        if (childThread != null && threadDone) childThread.Join();
        threadDone = false;
        if (childThread == null || !childThread.IsAlive)
        {
            childThread = new Thread(ThreadLoop);
            childThread.Priority = ThreadPriority.Normal;
            childThread.Start();
        }

        Log("UDP socket opened local port" + this.port);
    }

    public void Close()
    {
        Stop();
        // Set before the socket is closed, so the Receive that throws on close ends the loop
        // instead of retrying.
        threadDone = true;

        if(udpClient != null)
        {
            udpClient.Close();
            udpClient = null;
        }

        Log("UDP socket closed");
    }

    public void Start()
    {
        enabled = true;
    }

    public void Stop()
    {
        enabled = false;
    }

    public bool isStarted()
    {
        return enabled;
    }

    public int GetLocalPort()
    {
        return ((IPEndPoint)udpClient.Client.LocalEndPoint).Port;
    }

    public int GetAvailableBytes()
    {
        return udpClient.Available;
    }

    /// <summary>
    /// Receive blocks until a datagram arrives and overwrites endPoint with the sender's address. A
    /// failed receive, including one on a closed or null socket, sleeps 10 ms and retries until
    /// threadDone is set.
    /// </summary>
    private void ThreadLoop()
    {
        IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
        byte[] recvBuffer = null;

        while (!threadDone)
        {
            try
            {
                try
                {
                    recvBuffer = udpClient.Receive(ref endPoint);
                }
                catch(Exception)
                {
                    Thread.Sleep(10);
                }

                if (recvBuffer != null)
                {
                    onReceive(recvBuffer, endPoint.Address.ToString(), endPoint.Port);
                }

                // Cleared each pass so that a failed Receive on the next pass does not deliver the
                // previous datagram again.
                recvBuffer = null;
            }
            catch (ThreadAbortException)
            {
                threadDone = true;
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// The string is encoded as ASCII, so characters outside that range are sent as '?'.
    /// </summary>
    public void Send(string msg, string host, int port)
    {
        if (!enabled) return;
        if (udpClient == null) return;
        if (string.IsNullOrEmpty(host)) return;
        if (port == 0) return;

        byte[] buffer = Encoding.ASCII.GetBytes(msg);

        try
        {
            Send(buffer, buffer.Length, host, port);
        }
        catch { }
    }

    /// <summary>
    /// Returns silently before Start, after Close, or when the host is empty or the port is 0.
    /// Socket errors are swallowed, so the caller gets no signal that a send failed.
    /// </summary>
    public void Send(byte[] msg, int len, string host, int port)
    {
        if (!enabled) return;
        if (udpClient == null) return;
        if (string.IsNullOrEmpty(host)) return;
        if (port == 0) return;

        try
        {
            udpClient.Send(msg, len, host, port);
        }
        catch { }
    }

    void Log(string message)
    {
        if (onLog != null) onLog(message);
    }
}

public class WindowResizer
{
    public enum ResizeDirection
    {
        Left = 1,
        Right = 2,
        Top = 3,
        TopLeft = 4,
        TopRight = 5,
        Bottom = 6,
        BottomLeft = 7,
        BottomRight = 8,
    }

    private const int WM_SYSCOMMAND = 0x112;
    private System.Windows.Interop.HwndSource hwndSource;
    private System.Windows.Window activeWin;
    public bool resizeInProgress;
    private IntPtr retInt = IntPtr.Zero;

    /// <summary>
    /// The window handle exists only after SourceInitialized, so the hook is attached then;
    /// ResizeWindow needs hwndSource and must not be called earlier.
    /// </summary>
    public WindowResizer(System.Windows.Window activeW)
    {
        activeWin = activeW;
        activeWin.SourceInitialized += this.InitializeWindowSource;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    private void InitializeWindowSource(object sender, EventArgs e)
    {
        this.hwndSource = System.Windows.PresentationSource.FromVisual((System.Windows.Media.Visual)sender) as System.Windows.Interop.HwndSource;
        this.hwndSource.AddHook(new System.Windows.Interop.HwndSourceHook(this.WndProc));
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Returns zero and leaves handled false, so every message still reaches the window's
        // normal processing.
        return IntPtr.Zero;
    }

    private void ResizeWindow(ResizeDirection direction)
    {
        // The wParam is 61440 plus the direction value; for example, Bottom sends 61446.
        SendMessage(hwndSource.Handle, WM_SYSCOMMAND, (IntPtr)(61440 + (int)direction), IntPtr.Zero);
    }

    /// <summary>
    /// The sender must be a Border; its name selects the edge, and names not listed here do
    /// nothing.
    /// </summary>
    public void resizeWindow(object sender)
    {
        var grid = (sender as System.Windows.Controls.Border).Name;
        switch (grid)
        {
            case "windowBorderTop":
                ResizeWindow(ResizeDirection.Top);
                break;
            case "windowBorderBottom":
                ResizeWindow(ResizeDirection.Bottom);
                break;
            case "windowBorderLeft":
                ResizeWindow(ResizeDirection.Left);
                break;
            case "windowBorderRight":
                ResizeWindow(ResizeDirection.Right);
                break;
            case "windowBorderTopLeft":
                ResizeWindow(ResizeDirection.TopLeft);
                break;
            case "windowBorderTopRight":
                ResizeWindow(ResizeDirection.TopRight);
                break;
            case "windowBorderBottomLeft":
                ResizeWindow(ResizeDirection.BottomLeft);
                break;
            case "windowBorderBottomRight":
                ResizeWindow(ResizeDirection.BottomRight);
                break;
        }
    }
}
