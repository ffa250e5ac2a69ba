// Stand-in for the simulator program that streams to the station on this machine (README: options,
// input, messages). It prints each request of the station and ends when the station closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}
var label = ushort.Parse(options["label"]);
var image = File.ReadAllBytes(options["image"]);
var frame = new byte[image.Length + 2];
frame[0] = (byte)label;
frame[1] = (byte)(label >> 8);
image.CopyTo(frame, 2);

var tcp = new TcpClient();
tcp.Connect(IPAddress.Loopback, int.Parse(options["port"]));
var writer = new BinaryWriter(tcp.GetStream());
var reader = new BinaryReader(tcp.GetStream());
var streaming = false;

void Send(Action write)
{
    lock (writer)
    {
        try
        {
            write();
            writer.Flush();
        }
        catch (IOException)
        {
            // The station closed; the read loop ends the program.
        }
    }
}

void SendInfo()
{
    Send(() =>
    {
        writer.Write((byte)1);
        writer.Write(label);
        foreach (var key in new[] { "fingerprint", "username", "simulator", "exercise" })
        {
            writer.Write(options.GetValueOrDefault(key, string.Empty));
        }
    });
}

new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var words = line.Split(' ', 2);
        if (words.Length == 2 && words[0] is "username" or "simulator" or "exercise")
        {
            options[words[0]] = words[1];
            SendInfo();
        }
    }
}) { IsBackground = true }.Start();

new Thread(() =>
{
    while (true)
    {
        if (streaming)
        {
            Send(() =>
            {
                writer.Write((byte)2);
                writer.Write(frame.Length);
                writer.Write(frame);
            });
        }
        Thread.Sleep(200);
    }
}) { IsBackground = true }.Start();

SendInfo();
try
{
    while (true)
    {
        var request = reader.ReadByte();
        Console.WriteLine(request == 1 ? "refresh" : request == 2 ? "start" : "stop");
        if (request == 1)
        {
            SendInfo();
        }
        else
        {
            streaming = request == 2;
        }
    }
}
catch (IOException)
{
    Console.WriteLine("station closed");
}
