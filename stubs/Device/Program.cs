// Stand-in for a meter or modem (stubs/Device): it is not the device, it answers for one from a script.
// A script line is "REQUEST => REPLY": hex bytes and "quoted text" (\r \n escapes);
// "??" in a request matches any byte; in a reply req[i] / req[-i] copies a request byte
// (from the start / from the end) and crc16 appends the Modbus CRC of the reply so far, low byte first.
// Input is collected until it matches a request, answered, and collection starts again;
// input that no request can match is dropped unanswered.
//
// Device SCRIPT --tcp-listen PORT | --tcp-connect HOST:PORT [--hello TEXT] | --udp PORT | --serial PATH
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Program
{
    /// <summary>Одна строка сценария: образец запроса (-1 - любой байт) и ответ из элементов.</summary>
    sealed class Rule
    {
        public int[] Request;
        public List<Func<byte[], List<byte>, IEnumerable<byte>>> Reply = new List<Func<byte[], List<byte>, IEnumerable<byte>>>();
    }

    static readonly List<Rule> rules = new List<Rule>();

    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Device SCRIPT --tcp-listen PORT | --tcp-connect HOST:PORT [--hello TEXT] | --udp PORT | --serial PATH");
            return 2;
        }
        int lineNo = 0;
        foreach (string line in File.ReadAllLines(args[0]))
        {
            lineNo++;
            string s = line.Trim();
            if (s.Length == 0 || s.StartsWith("#")) continue;
            int arrow = s.IndexOf("=>", StringComparison.Ordinal);
            if (arrow < 0) throw new FormatException("line " + lineNo + ": no =>");
            rules.Add(ParseRule(s.Substring(0, arrow), s.Substring(arrow + 2)));
        }
        string hello = null;
        for (int i = 3; i + 1 < args.Length; i += 2) if (args[i] == "--hello") hello = args[i + 1];

        switch (args[1])
        {
            case "--tcp-listen":
                var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[2]));
                listener.Start();
                Log("listening on " + listener.LocalEndpoint);
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                        Serve(client.GetStream(), null);
            case "--tcp-connect":
                string[] hp = args[2].Split(':');
                while (true)
                {
                    var client = new TcpClient();
                    try { client.Connect(hp[0], int.Parse(hp[1])); }
                    catch (SocketException) { client.Dispose(); Thread.Sleep(300); continue; }
                    Log("connected to " + args[2]);
                    using (client)
                        Serve(client.GetStream(), hello);
                }
            case "--udp":
                var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[2])));
                Log("udp on " + udp.Client.LocalEndPoint);
                var input = new List<byte>();
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply = Feed(input, udp.Receive(ref from));
                    if (reply != null) udp.Send(reply, reply.Length, from);
                }
            case "--serial":
                using (var port = new FileStream(args[2], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                    Serve(port, null);
                return 0;
            default:
                Console.Error.WriteLine("unknown link " + args[1]);
                return 2;
        }
    }

    static void Serve(Stream stream, string hello)
    {
        if (hello != null) Write(stream, Encoding.ASCII.GetBytes(hello));
        var input = new List<byte>();
        var chunk = new byte[4096];
        int n;
        try
        {
            while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                byte[] reply = Feed(input, chunk.Take(n).ToArray());
                if (reply != null) Write(stream, reply);
            }
        }
        catch (IOException) { }
        Log("link closed");
    }

    static void Write(Stream stream, byte[] data)
    {
        stream.Write(data, 0, data.Length);
        stream.Flush();
    }

    /// <summary>
    /// Добавляет принятые байты к накопленным; возвращает ответ на совпавший запрос (null - ждать дальше).
    /// Байты, с которых не может начаться ни один запрос, отбрасываются.
    /// </summary>
    static byte[] Feed(List<byte> input, byte[] data)
    {
        input.AddRange(data);
        while (input.Count > 0)
        {
            foreach (Rule r in rules)
                if (r.Request.Length == input.Count && Matches(r, input))
                {
                    byte[] req = input.ToArray();
                    input.Clear();
                    var reply = new List<byte>();
                    foreach (var part in r.Reply) reply.AddRange(part(req, reply).ToList());
                    Log("<- " + Hex(req) + "\n-> " + Hex(reply));
                    return reply.ToArray();
                }
            if (rules.Any(r => r.Request.Length > input.Count && Matches(r, input))) return null;
            Log("dropped " + input[0].ToString("X2"));
            input.RemoveAt(0);
        }
        return null;
    }

    static bool Matches(Rule r, List<byte> input)
    {
        for (int i = 0; i < input.Count; i++)
            if (r.Request[i] >= 0 && r.Request[i] != input[i]) return false;
        return true;
    }

    static Rule ParseRule(string request, string reply)
    {
        var rule = new Rule();
        var pattern = new List<int>();
        foreach (string t in Tokens(request))
        {
            if (t == "??") pattern.Add(-1);
            else if (t.StartsWith("\"")) pattern.AddRange(Text(t).Select(b => (int)b));
            else pattern.Add(HexByte(t));
        }
        rule.Request = pattern.ToArray();
        foreach (string t in Tokens(reply))
        {
            if (t == "crc16")
                rule.Reply.Add((req, sofar) => { ushort crc = Crc16(sofar); return new[] { (byte)crc, (byte)(crc >> 8) }; });
            else if (t.StartsWith("req["))
            {
                int i = int.Parse(t.Substring(4, t.Length - 5), CultureInfo.InvariantCulture);
                rule.Reply.Add((req, sofar) => new[] { req[i < 0 ? req.Length + i : i] });
            }
            else if (t.StartsWith("\""))
            {
                byte[] text = Text(t);
                rule.Reply.Add((req, sofar) => text);
            }
            else
            {
                byte b = HexByte(t);
                rule.Reply.Add((req, sofar) => new[] { b });
            }
        }
        return rule;
    }

    /// <summary>Лексемы строки: слова через пробел и "текст в кавычках".</summary>
    static IEnumerable<string> Tokens(string s)
    {
        int i = 0;
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) { i++; continue; }
            int start = i;
            if (s[i] == '"')
            {
                i++;
                while (i < s.Length && s[i] != '"') i += s[i] == '\\' ? 2 : 1;
                i++;
            }
            else
                while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
            yield return s.Substring(start, Math.Min(i, s.Length) - start);
        }
    }

    static byte[] Text(string quoted)
    {
        string body = quoted.Substring(1, quoted.Length - 2).Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
        return Encoding.ASCII.GetBytes(body);
    }

    static byte HexByte(string t)
    {
        return byte.Parse(t.StartsWith("0x") ? t.Substring(2) : t, NumberStyles.HexNumber);
    }

    static ushort Crc16(List<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }

    static string Hex(IEnumerable<byte> data)
    {
        return string.Join(" ", data.Select(b => b.ToString("X2")));
    }

    static void Log(string text)
    {
        Console.Error.WriteLine("[device] " + text);
    }
}
