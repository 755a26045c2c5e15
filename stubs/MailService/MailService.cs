// Stand-in for the local mail service, which is not on these machines. The real service delivers
// mail; this one queues each message it is handed to a folder and prints what it did. It speaks
// the framed protocol of src/PipeClient.cs over the pipe name that the StringResources stand-in
// gives: big-endian ints tag, kind, total = 4 + n, then n, then the n body bytes.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;

public sealed class MailService
{
    private const string PipeName = "#27106";
    private const string InstanceCommand = "#27076 ";
    private const string Refusal = "#27097";
    private const int Tag = 61185;

    // The kinds of PipeClient.CommandKind that the service reads or writes.
    private const int Connect = 1;
    private const int Text = 5;
    private const int Ack = 8;

    private readonly string m_folder;
    private readonly NamedPipeServerStream m_listening;

    /// <summary>
    /// Listens on the pipe at once, so that a client may connect before Serve is called.
    /// </summary>
    public MailService(string folder)
    {
        m_folder = folder;
        m_listening = Listen();
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: MailService <queue folder that exists>");
            return 2;
        }

        new MailService(args[0]).Serve();
        return 0;
    }

    /// <summary>
    /// Serves one client at a time, for ever. The next instance listens before the current one
    /// is closed, so that the pipe never goes away between back-to-back clients.
    /// </summary>
    public void Serve()
    {
        NamedPipeServerStream next = m_listening;

        Console.WriteLine("serving pipe {0}, queueing to {1}", PipeName, m_folder);

        while (true)
        {
            using (NamedPipeServerStream pipe = next)
            {
                pipe.WaitForConnection();
                next = Listen();

                try
                {
                    ServeClient(pipe);
                }
                catch (Exception e)
                {
                    // A client that leaves early costs only its own message.
                    Console.WriteLine("client dropped: {0}", e.Message);
                }
            }
        }
    }

    private static NamedPipeServerStream Listen()
    {
        return new NamedPipeServerStream(PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances);
    }

    private void ServeClient(Stream pipe)
    {
        string folder = m_folder;
        string fileName = null;
        byte[] message = null;

        WriteFrame(pipe, Text, "ready");

        while (true)
        {
            byte[] body = ReadFrame(pipe, out int kind);

            if (kind == Ack)
            {
                string instance = Encoding.UTF8.GetString(body).Substring(InstanceCommand.Length);

                folder = Path.Combine(m_folder, instance);

                if (!Directory.Exists(folder))
                {
                    // The agent sends nothing more after a refusal.
                    WriteFrame(pipe, Ack, Refusal + " unknown instance " + instance);
                    Console.WriteLine("refused instance {0}", instance);
                    return;
                }

                WriteFrame(pipe, Ack, "OK");
            }
            else if (kind == Connect)
            {
                message = body;
                fileName = Guid.NewGuid().ToString("N") + ".eml";
                WriteFrame(pipe, Connect, fileName);
            }
            else if (kind == Text && message != null && Encoding.UTF8.GetString(body) == fileName)
            {
                // The agent's echo of the file name acknowledges the message.
                // Written aside and then moved, so that a whole message appears in the queue at once.
                string path = Path.Combine(folder, fileName);

                File.WriteAllBytes(path + ".part", message);
                File.Move(path + ".part", path);
                Console.WriteLine("queued {0} ({1} bytes)", path, message.Length);
                return;
            }
        }
    }

    private static byte[] ReadFrame(Stream pipe, out int kind)
    {
        byte[] header = new byte[12];

        pipe.ReadExactly(header);
        kind = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4));

        // The total length covers the 4-byte body length before the body.
        byte[] data = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8))];

        pipe.ReadExactly(data);
        return data.AsSpan(4).ToArray();
    }

    private static void WriteFrame(Stream pipe, int kind, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        byte[] frame = new byte[16 + body.Length];

        BinaryPrimitives.WriteInt32BigEndian(frame, Tag);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), kind);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(8), 4 + body.Length);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(12), body.Length);
        body.CopyTo(frame, 16);
        pipe.Write(frame);
    }
}
