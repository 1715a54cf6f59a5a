// Device stand-in for a TCP trigger barcode scanner: listens on 127.0.0.1 at the port given as the
// first argument and answers each trigger line with the next code from the remaining arguments
// (CR LF framed); once the codes run out it stays silent. Clients are served one after another, and
// the next code carries over from one connection to the next.
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: ScannerSim <port> [code ...]");
    return 2;
}

var codes = new Queue<string>(args.Skip(1));
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"ScannerSim listening on 127.0.0.1:{port} with {codes.Count} code(s)");
while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
    using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
    var stream = client.GetStream();
    try
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            if (line.Trim().Length == 0 || !codes.TryDequeue(out var code))
                continue;
            Console.WriteLine($"trigger '{line.Trim()}' -> {code}");
            await stream.WriteAsync(Encoding.UTF8.GetBytes(code + "\r\n"));
        }
    }
    catch (IOException)
    {
        // The client went away; wait for the next one.
    }
}
