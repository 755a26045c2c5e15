/*
 * Exchanges length-framed messages with a local service over a Win32 named pipe, calling Kernel32
 * through P/Invoke. Connect opens the pipe and switches it to message read mode. The send methods
 * then write a 16-byte header of four big-endian ints (tag, kind, total length, body length)
 * followed by the body. ReceiveMessage reads a 12-byte header and then the number of bytes its
 * total length gives. Every read and write goes through the single handle in m_hPipe, so Connect
 * must come first and Disconnect last.
 */
using System;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;

sealed class PipeClient
{
    /// <summary>
    /// Used both to open the pipe and to wait for a free instance of it.
    /// </summary>
    private static string PipeName = StringResources.Lookup(27106);

    private static IntPtr InvalidHandleValue = new IntPtr(-1);

    // Open Pipe Parameters
    private static UInt32 OPEN_EXISTING = 3;
    /// <summary>
    /// GENERIC_READ and GENERIC_WRITE combined, so one handle both sends and receives.
    /// </summary>
    private static UInt32 GENERIC_READ_WRITE = 0x80000000 | 0x40000000;
    /// <summary>
    /// The only CreateFile error that Connect retries instead of throwing.
    /// </summary>
    private static UInt32 ERROR_PIPE_BUSY = 231;

    // Set Pipe State Parameters
    private static UInt32 PIPE_READMODE_MESSAGE = 0x00000002;
    /// <summary>
    /// Zero, so OR-ing it adds no bits; it only spells out blocking mode.
    /// </summary>
    private static UInt32 PIPE_WAIT = 0x00000000;

    // Pipe Message(header) Structure size
    private static int BUFSIZE = 12;

    /// <summary>
    /// Goes first in every outgoing header; SendMessage overwrites the message's own tag with it.
    /// </summary>
    public static int ProtocolTag = 61185;

    /// <summary>
    /// Mirrors the three ints of an incoming header; outgoing frames append a fourth int holding
    /// the body length.
    /// </summary>
    public struct PacketHeader
    {
        public int Tag;
        public CommandKind Kind;
        public int TotalLength;
    }

    /// <summary>
    /// ReceiveMessage sets BodyLength to TotalLength minus 4.
    /// </summary>
    public struct PipeMessage
    {
        public PacketHeader Header;
        public int BodyLength;
        public string Body;
    }

    // Message type for EASendMail service
    public enum CommandKind
    {
        Idle = 0,
        Connect = 1,
        Auth = 2,
        Send = 3,
        Receive = 4,
        Text = 5,
        Binary = 6,
        Close = 7,
        Ack = 8,
    };

    [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern IntPtr CreateFile(
             string filename,
             UInt32 desiredAccess,
             UInt32 shareModes,
             IntPtr attributes,
             UInt32 creationDisposition,
             UInt32 flags,
             IntPtr templateFile);

    [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern bool ReadFile(
             IntPtr hFile,
             IntPtr lpBuffer,
             uint NumberOfBytesToRead,
             ref uint NumberOfBytesRead,
             IntPtr Overlapped);

    [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern bool WriteFile(
             IntPtr hFile,
             IntPtr lpBuffer,
             uint NumberOfBytesToWrite,
             ref uint NumberOfBytesWritten,
             IntPtr Overlapped);

    [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern bool CloseHandle( IntPtr hFile);
             
    [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool WaitNamedPipe(string name, uint timeout);

    [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool SetNamedPipeHandleState(
            IntPtr hNamedPipe, // pipe handle 
            ref UInt32 lpMode, // new pipe mode 
            IntPtr lpMaxCollectionCount, // maximum collection count 
            IntPtr lpCollectDataTimeout);

    /// <summary>
    /// InvalidHandleValue marks the not-connected state that Disconnect restores.
    /// </summary>
    private IntPtr m_hPipe = PipeClient.InvalidHandleValue;

    public PipeClient()
    {
    }

    public void Connect()
    {
        while (true)
        {
            // Share mode 0 and OPEN_EXISTING: this opens a pipe the service already created and
            // never creates one.
            m_hPipe = CreateFile(PipeName, PipeClient.GENERIC_READ_WRITE, 0, IntPtr.Zero,PipeClient.OPEN_EXISTING, 0, IntPtr.Zero);

            if (m_hPipe != PipeClient.InvalidHandleValue)
            {
                UInt32 lpMode = PipeClient.PIPE_READMODE_MESSAGE | PipeClient.PIPE_WAIT;

                // Message read mode makes each ReadFile work on the boundaries of one written
                // message.
                SetNamedPipeHandleState(m_hPipe, ref lpMode, IntPtr.Zero, IntPtr.Zero);

                return;
            }
            else
            {
                int error = Marshal.GetLastWin32Error();

                // Any error other than a busy pipe ends the attempt at once.
                if (error != PipeClient.ERROR_PIPE_BUSY)
                    throw new System.ComponentModel.Win32Exception(error);

                // Waits up to 10000 ms for an instance to free up, then retries CreateFile; if the
                // wait fails, control falls through to throw with the wait's error.
                if (WaitNamedPipe(PipeClient.PipeName, 10000) == true)
                  continue;
            }

            int lastError = Marshal.GetLastWin32Error();

            throw new System.ComponentModel.Win32Exception(lastError);
        }
    }

    public PipeMessage ReceiveMessage()
    {
        byte[] buffer;
        UInt32 actualSize;
        PipeMessage msgRespond = new PipeMessage();

        buffer = new byte[PipeClient.BUFSIZE];
        ReadBytes(buffer, 0, PipeClient.BUFSIZE);

        // The header is copied to unmanaged memory so that Marshal.ReadInt32 can read ints at
        // offsets 0, 4 and 8; NetworkToHostOrder then converts them from big-endian.
        IntPtr ptr = Marshal.AllocHGlobal(PipeClient.BUFSIZE);

        Marshal.Copy(buffer, 0, ptr, PipeClient.BUFSIZE);

        int tag = Marshal.ReadInt32(ptr);
        int kind = Marshal.ReadInt32(PipeClient.Increment(ptr, 4));
        int totalLength = Marshal.ReadInt32(PipeClient.Increment(ptr, 8));

        msgRespond.Header.Tag = IPAddress.NetworkToHostOrder(tag);
        msgRespond.Header.Kind = (CommandKind)IPAddress.NetworkToHostOrder(kind);
        msgRespond.Header.TotalLength = IPAddress.NetworkToHostOrder(totalLength);

        Marshal.FreeHGlobal(ptr);

        // Example: header bytes 00 00 00 09 give TotalLength 9, so 9 more bytes are read.
        actualSize = (UInt32)msgRespond.Header.TotalLength;

        buffer = new byte[actualSize];

        ReadBytes(buffer, 0, (int)actualSize);

        // The first 4 bytes are skipped, matching the slot where outgoing frames carry the body
        // length; with TotalLength 9 the Body is 5 bytes decoded from offset 4. A TotalLength
        // below 4 gives GetString a negative count, which throws.
        msgRespond.BodyLength = msgRespond.Header.TotalLength - 4;
        msgRespond.Body = Encoding.Default.GetString(buffer, 4, msgRespond.BodyLength);

        return msgRespond;
    }

    /// <summary>
    /// Offsets a native pointer, using 32-bit or 64-bit arithmetic to match the process's pointer
    /// size.
    /// </summary>
    private static IntPtr Increment(IntPtr a, int b)
    {
        if (Marshal.SizeOf(typeof(IntPtr)) == Marshal.SizeOf(typeof(int)))
            return new IntPtr(a.ToInt32() + b);

        return new IntPtr(a.ToInt64() + b);
    }

    public void SendCommand(String instance)
    {
        int tag = IPAddress.HostToNetworkOrder(PipeClient.ProtocolTag);
        // Kind Ack marks the frame that names the target instance.
        int kind = IPAddress.HostToNetworkOrder((int)PipeClient.CommandKind.Ack);

        String targetInstance = String.Format(StringResources.Lookup(27076), instance);
        byte[] instanceChars = Encoding.Default.GetBytes(targetInstance);

        int instanceNameLength = instanceChars.Length;
        // Total length counts the 4-byte body-length field plus the body. Example: a formatted
        // name of 10 bytes gives total 14, body 10 and a frame of 26 bytes.
        int totalLength = IPAddress.HostToNetworkOrder(4 + instanceNameLength);
        int bodyLength = IPAddress.HostToNetworkOrder(instanceNameLength);

        IntPtr pMessage = Marshal.AllocHGlobal(16);

        Marshal.WriteInt32(pMessage, tag);
        Marshal.WriteInt32(PipeClient.Increment(pMessage, 4), kind);
        Marshal.WriteInt32(PipeClient.Increment(pMessage, 8), totalLength);
        Marshal.WriteInt32(PipeClient.Increment(pMessage, 12), bodyLength);

        byte[] messageData = new byte[16 + instanceNameLength];

        Marshal.Copy(pMessage, messageData, 0, 16);
        Marshal.FreeHGlobal(pMessage);

        Buffer.BlockCopy(instanceChars, 0, messageData, 16, instanceNameLength);

        // Header and name go out in one buffer and so in one WriteBytes call.
        WriteBytes(messageData, 0, messageData.Length);
    }

    public void SendData(byte[] eml)
    {
        int tag = IPAddress.HostToNetworkOrder(PipeClient.ProtocolTag);

        // The message data travels under kind Connect.
        int kind = IPAddress.HostToNetworkOrder((int)PipeClient.CommandKind.Connect);

        // EML file length
        int emailLength = eml.Length;

        // total length and body length of the frame
        int totalLength = IPAddress.HostToNetworkOrder(4 + emailLength);

        // Example: 1000 bytes of message data give total length 1004 and body length 1000.
        int bodyLength = IPAddress.HostToNetworkOrder(emailLength);

        IntPtr pMessage = Marshal.AllocHGlobal(16);

        Marshal.WriteInt32(pMessage, tag);
        Marshal.WriteInt32(PipeClient.Increment(pMessage, 4), kind);
        Marshal.WriteInt32(PipeClient.Increment(pMessage, 8), totalLength);
        Marshal.WriteInt32(PipeClient.Increment(pMessage, 12), bodyLength);

        byte[] messageData = new byte[16];

        // copy to byte array
        Marshal.Copy(pMessage, messageData, 0, 16);
        // Header and data are written separately, so the data is never copied into a second
        // managed buffer.
        Marshal.FreeHGlobal(pMessage);
    
        // write eml length and type from byte[] messageData, length = 16
        WriteBytes(messageData, 0, messageData.Length);
      
        // write file content from byte[] eml, length = emailLength
        WriteBytes(eml, 0, eml.Length);
    }

    /// <summary>
    /// Can be called repeatedly: the handle is closed only while valid and is always reset
    /// afterwards.
    /// </summary>
    public void Disconnect()
    {
        if (m_hPipe != PipeClient.InvalidHandleValue)
        {

            CloseHandle(m_hPipe);
         
        }

        m_hPipe = PipeClient.InvalidHandleValue;
    }

    /// <summary>
    /// Writes the header fields as given, while the body bytes come from re-encoding Body, so
    /// lengths received earlier are reused as they stand. Agent uses this to echo a received reply
    /// back with its kind changed to Text.
    /// </summary>
    public void SendMessage(PipeMessage msg)
    {
        msg.Header.Tag = PipeClient.ProtocolTag;

        int tag = IPAddress.HostToNetworkOrder(msg.Header.Tag);

        int kind = IPAddress.HostToNetworkOrder((int)msg.Header.Kind);

        int totalLength = IPAddress.HostToNetworkOrder(msg.Header.TotalLength);

        int bodyLength = IPAddress.HostToNetworkOrder(msg.BodyLength);

        IntPtr pMessage = Marshal.AllocHGlobal(16);

        Marshal.WriteInt32(pMessage, tag);
        Marshal.WriteInt32(PipeClient.Increment(pMessage, 4), kind);
        Marshal.WriteInt32(PipeClient.Increment(pMessage, 8), totalLength);
        Marshal.WriteInt32(PipeClient.Increment(pMessage, 12), bodyLength);

        byte[] messageData = new byte[16];

        // copy to byte array
        Marshal.Copy(pMessage, messageData, 0, 16);
        Marshal.FreeHGlobal(pMessage);

        // write the body
        byte[] body = Encoding.Default.GetBytes(msg.Body);

        WriteBytes(messageData, 0, messageData.Length);
        WriteBytes(body, 0, body.Length);

    }

    /// <summary>
    /// Writes in chunks of at most 8194 bytes, each copied to unmanaged memory first. Example:
    /// 20000 bytes go out as 8194, 8194 and 3612 when every write completes in full.
    /// </summary>
    public void WriteBytes(byte[] buffer, int position, int length)
    {

        int left = length;
        int maxWriteLength = 8194;
        int writeLength = 0;
        uint actualSize = 0;

        while (left > 0)
        {
            if (left > maxWriteLength)
                writeLength = maxWriteLength;
            else
                writeLength = left;

            IntPtr p = Marshal.AllocHGlobal(writeLength);

            // The source offset is the start position plus the bytes already written, so a partial
            // write resumes where it stopped.
            Marshal.Copy(buffer, position + (length - left), p, writeLength);

            actualSize = 0;
            WriteFile(m_hPipe, p, (uint)writeLength, ref actualSize, IntPtr.Zero);

            Marshal.FreeHGlobal(p);

            // A write that moves no bytes throws with the Win32 error instead of looping forever.
            if (actualSize == 0)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            left -= (int)actualSize;
        }
    }

    /// <summary>
    /// Loops until exactly length bytes have arrived, each pass asking only for the remainder and
    /// placing it after the bytes already read.
    /// </summary>
    public void ReadBytes(byte[] buffer, int position, int length)
    {
        int read = 0;

        do
        {
            uint actualSize = 0;
            uint left = (uint)(length - read);

            IntPtr p = Marshal.AllocHGlobal((int)left);

            ReadFile(m_hPipe, p, left, ref actualSize, IntPtr.Zero);

            // A read of zero bytes frees the buffer and then throws, since the pipe yields nothing
            // more.
            if (actualSize == 0)
            {
                Marshal.FreeHGlobal(p);

                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            Marshal.Copy(p, buffer, position + read, (int)actualSize);
            Marshal.FreeHGlobal(p);

            read += (int)actualSize;
        }
        while (read < length);
    }
}
