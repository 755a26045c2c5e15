// The library's example: hands a mail message in a file to the local mail service.
// Usage: SendMail <file> [instance]. A file whose name ends in .b64 is read as base64 text,
// any other as the raw message.
using System;
using System.IO;
using EASendMailSvcAgent;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || args.Length > 2)
        {
            Console.Error.WriteLine("usage: SendMail <file> [instance]");
            return 2;
        }

        string file = args[0];
        string instance = args.Length > 1 ? args[1] : null;

        try
        {
            if (file.EndsWith(".b64", StringComparison.OrdinalIgnoreCase))
                new Agent().Send(instance, File.ReadAllText(file));
            else
                new Agent().Send(instance, File.ReadAllBytes(file));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        Console.WriteLine("sent {0}", file);
        return 0;
    }
}
