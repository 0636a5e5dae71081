// Stand-in for the Discord desktop client (its local RPC socket), used to run and test the mod's Discord rich presence without Discord.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace DiscordStandIn;

// Speaks the Discord IPC protocol on a Unix domain socket: frames of
// int32 LE opcode, int32 LE length, UTF-8 JSON.
public class DiscordServer
{
    const string Ready = "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1,\"config\":{\"cdn_host\":\"cdn.discordapp.com\",\"api_endpoint\":\"//discord.com/api\",\"environment\":\"production\"},\"user\":{\"id\":\"1\",\"username\":\"standin\",\"discriminator\":\"0\",\"avatar\":null}},\"nonce\":null}";

    readonly string path;
    readonly TextWriter output;
    readonly Socket listener;
    readonly List<Socket> clients = new List<Socket>();
    volatile bool stopped;

    DiscordServer(string socketPath, TextWriter output)
    {
        path = socketPath;
        this.output = output;
        listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    }

    public static DiscordServer Start(string socketPath, TextWriter output)
    {
        if (File.Exists(socketPath)) File.Delete(socketPath); // stale socket from an earlier run
        var server = new DiscordServer(socketPath, output);
        server.listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        server.listener.Listen(8);
        new Thread(server.AcceptLoop) { IsBackground = true, Name = "discord-accept" }.Start();
        return server;
    }

    public void Stop()
    {
        stopped = true;
        listener.Close();
        lock (clients)
        {
            foreach (var c in clients) c.Close();
            clients.Clear();
        }
        try { File.Delete(path); } catch (IOException) { }
    }

    void AcceptLoop()
    {
        while (!stopped)
        {
            Socket client;
            try { client = listener.Accept(); }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { return; }
            lock (clients) clients.Add(client);
            new Thread(() => Serve(client)) { IsBackground = true, Name = "discord-client" }.Start();
        }
    }

    void Serve(Socket client)
    {
        bool connected = false;
        try
        {
            var header = new byte[8];
            while (ReadExact(client, header))
            {
                int op = BinaryPrimitives.ReadInt32LittleEndian(header);
                var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                if (!ReadExact(client, payload)) break;
                if (op == 2) break; // close
                if (op == 3) { Send(client, 4, payload); continue; } // ping -> pong
                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                // Any handshake gets the same fixed READY and user, whatever client_id or version
                // it carries. The Discord client instead closes the connection when the client_id
                // is not a known application.
                if (op == 0)
                {
                    connected = true;
                    Send(client, 1, Encoding.UTF8.GetBytes(Ready));
                    Print("[discord] connected: client " + Text(root, "client_id"));
                }
                else if (op == 1)
                {
                    HandleCommand(client, root);
                }
            }
        }
        catch (Exception) { } // socket closed or a bad frame: drop the client
        finally
        {
            lock (clients) clients.Remove(client);
            client.Close();
            if (connected) Print("[discord] disconnected");
        }
    }

    void HandleCommand(Socket client, JsonElement root)
    {
        string cmd = Raw(root, "cmd");
        string data = "{}";
        if (Text(root, "cmd") == "SET_ACTIVITY")
        {
            // Echo the activity back as Discord does; null when it is cleared.
            data = root.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Object
                && args.TryGetProperty("activity", out var activity) && activity.ValueKind != JsonValueKind.Null
                ? activity.GetRawText() : "null"; // raw text: exactly as received (clients send compact JSON)
            Print(data == "null" ? "[discord] activity cleared" : "[discord] activity: " + data);
        }
        // Every command other than SET_ACTIVITY gets a success reply with empty data here. The
        // Discord client answers an unknown or malformed command with an ERROR event instead.
        string reply = "{\"cmd\":" + cmd + ",\"data\":" + data + ",\"evt\":null,\"nonce\":" + Raw(root, "nonce") + "}";
        Send(client, 1, Encoding.UTF8.GetBytes(reply));
    }

    static string Raw(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) ? v.GetRawText() : "null";

    static string Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static bool ReadExact(Socket s, byte[] buffer)
    {
        for (int read = 0; read < buffer.Length;)
        {
            int n = s.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    static void Send(Socket s, int op, byte[] payload)
    {
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), payload.Length);
        payload.CopyTo(frame, 8);
        lock (s) s.Send(frame);
    }

    void Print(string line)
    {
        lock (output)
        {
            output.WriteLine(line);
            output.Flush();
        }
    }
}
