using System;
using System.IO;
using System.Linq;
using System.Threading;
using EASendMailSvcAgent;
using Xunit;

/// <summary>
/// Each job through Agent.Send, against the mail service stand-in, started once over a temporary
/// queue folder that has one instance folder, "sales".
/// </summary>
public sealed class AgentTests
{
    private static readonly string QueueFolder;

    // A static constructor, so that the service is serving before the first test sends.
    static AgentTests()
    {
        QueueFolder = Directory.CreateTempSubdirectory("queue").FullName;
        Directory.CreateDirectory(Path.Combine(QueueFolder, "sales"));

        Thread serving = new Thread(new MailService(QueueFolder).Serve);

        serving.IsBackground = true;
        serving.Start();
    }

    /// <summary>
    /// Waits for the one message that a send queues in the folder, takes it out and returns it.
    /// </summary>
    private static byte[] Arrived(string folder)
    {
        for (int i = 0; i < 200; i++)
        {
            string[] files = Directory.GetFiles(folder, "*.eml");

            if (files.Length > 0)
            {
                Assert.Single(files);
                byte[] data = File.ReadAllBytes(files[0]);

                File.Delete(files[0]);
                return data;
            }

            Thread.Sleep(50);
        }

        throw new TimeoutException("nothing arrived in " + folder);
    }

    /// <summary>
    /// The sockets that this process holds open, the pipe handles of the Kernel32 stand-in among
    /// them. A handle closed while the list is read is left out.
    /// </summary>
    private static string[] OpenSockets()
    {
        return Directory.EnumerateFiles("/proc/self/fd")
            .Select(fd =>
            {
                try
                {
                    return new FileInfo(fd).LinkTarget;
                }
                catch (IOException)
                {
                    return null;
                }
            })
            .Where(target => target != null && target.StartsWith("socket:"))
            .ToArray();
    }

    private static void AssertNothingQueued()
    {
        Assert.Empty(Directory.GetFiles(QueueFolder, "*.eml", SearchOption.AllDirectories));
    }

    [Fact]
    public void RawMessageArrivesUnchangedInTheDefaultQueue()
    {
        // Every byte value, and longer than one 8194-byte write.
        byte[] message = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();

        new Agent().Send(null, message);

        Assert.Equal(message, Arrived(QueueFolder));
    }

    [Fact]
    public void MessageForAKnownInstanceArrivesInItsQueue()
    {
        byte[] message = { 0x48, 0x69, 0x0D, 0x0A };

        new Agent().Send("sales", message);

        Assert.Equal(message, Arrived(Path.Combine(QueueFolder, "sales")));
        AssertNothingQueued();
    }

    [Fact]
    public void UnknownInstanceThrowsQueuesNothingAndClosesThePipe()
    {
        string[] before = OpenSockets();
        Exception e = Assert.Throws<Exception>(() => new Agent().Send("nosuch", new byte[] { 1, 2, 3 }));

        Assert.Equal("#27080", e.Message);
        AssertNothingQueued();

        // The service closes its end after the refusal; the agent must have closed its own.
        for (int i = 0; i < 100 && OpenSockets().Except(before).Any(); i++)
            Thread.Sleep(20);

        Assert.Empty(OpenSockets().Except(before));
    }

    [Theory]
    [InlineData(102, false)] // no padding
    [InlineData(101, false)] // one '='
    [InlineData(100, false)] // two '='
    [InlineData(101, true)] // one '=' left out
    public void Base64BrokenByLineBreaksArrivesDecoded(int length, bool unpadded)
    {
        byte[] message = Enumerable.Range(0, length).Select(i => (byte)(255 - i)).ToArray();
        string base64 = Convert.ToBase64String(message, Base64FormattingOptions.InsertLineBreaks);

        if (unpadded)
            base64 = base64.TrimEnd('=');

        Assert.Contains("\r\n", base64);
        new Agent().Send("", base64);

        Assert.Equal(message, Arrived(QueueFolder));
    }

    [Fact]
    public void FewerThanThreeBase64CharactersThrowsAndQueuesNothing()
    {
        Exception e = Assert.Throws<Exception>(() => new Agent().Send(null, "T\r\nQ\r\n"));

        Assert.Equal("#26930", e.Message);
        AssertNothingQueued();
    }
}
