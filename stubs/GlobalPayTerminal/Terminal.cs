// Stand-in for the GlobalPay card terminal, not a real device: it listens on 127.0.0.1, keeps
// what it did and computes every answer from the request and that state. Its frame code is its
// own, written from what the plug-in writes and reads: STX, "B0", "01", the terminal id, the time
// as yyMMddHHmmss, "0000", the body length and the body's CRC-16/CCITT as 4 hex digits each
// ("A5A5" for an empty body), the fields (FS, a one-character tag, the value), ETX.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GlobalPayTerminal
{
    public sealed class Terminal
    {
        public const string TerminalId = "GP000001";
        private const byte Stx = 0x02, Etx = 0x03, Fs = 0x1C;
        private const int HeaderLength = 37;
        private static readonly Encoding Text = Encoding.GetEncoding("ISO-8859-2");

        /// <summary>
        /// The fields that each transaction it knows must carry.
        /// </summary>
        private static readonly Dictionary<string, string> MandatoryFields = new Dictionary<string, string>
        {
            { "00", "B" }, { "10", "BF" }, { "21", "Bd" }, { "60", "" }, { "17", "" }
        };

        private readonly TcpListener listener;
        private readonly List<Sale> sales = new List<Sale>();
        private readonly Dictionary<string, (int Count, long Sum)> totals = new Dictionary<string, (int Count, long Sum)>();
        private Dictionary<char, string> lastReply;
        private string lastTime;

        public Terminal(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Answers sales without their sequence number 'i', so a cancellation has to ask for it.
        /// </summary>
        public bool NoSequence { get; set; }

        /// <summary>
        /// Handles the next sale but closes the connection without answering it.
        /// </summary>
        public bool LoseReply { get; set; }

        public TextWriter Log { get; set; } = TextWriter.Null;

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Handle(client.GetStream());
                    }
                    catch (IOException e)
                    {
                        Log.WriteLine("terminal: " + e.Message);
                    }
                }
            }
        }

        private void Handle(NetworkStream stream)
        {
            stream.ReadTimeout = 5000;
            var request = ReadFrame(stream);
            if (request == null || request.Length < HeaderLength + 1 || request[0] != Stx)
                return;
            Log.WriteLine("terminal <- " + Show(request));

            var body = request.Skip(HeaderLength).Take(request.Length - HeaderLength - 1).ToArray();
            var fields = new Dictionary<char, string>();
            foreach (var field in Split(body).Where(f => f.Length > 0 && !fields.ContainsKey((char)f[0])))
                fields[(char)field[0]] = Text.GetString(field, 1, field.Length - 1);
            fields.TryGetValue('T', out var transaction);

            var crcMatches = string.Equals(Text.GetString(request, 33, 4), Checksum(body), StringComparison.OrdinalIgnoreCase);
            var reply = transaction == "17" && crcMatches ? LastTransaction() : Answer(transaction, fields, crcMatches);
            if (transaction != "17")
            {
                lastReply = reply;
                lastTime = Text.GetString(request, 13, 12);
            }
            if (transaction == "00" && LoseReply)
            {
                LoseReply = false;
                Log.WriteLine("terminal: the reply to this sale is lost");
                return;
            }

            var frame = Frame(reply);
            Log.WriteLine("terminal -> " + Show(frame));
            stream.Write(frame, 0, frame.Length);
            if (reply['R'] == "000" || transaction == "17")
                Log.WriteLine("terminal <- " + Show(ReadFrame(stream) ?? new byte[0]));
        }

        private Dictionary<char, string> Answer(string transaction, Dictionary<char, string> fields, bool crcMatches)
        {
            var reply = new Dictionary<char, string> { { 'T', transaction ?? "" }, { 'R', "000" } };
            long amount = 0;
            if (!crcMatches)
                reply['R'] = "106";
            else if (transaction == null)
                reply['R'] = "200";
            else if (!MandatoryFields.TryGetValue(transaction, out var mandatory))
                reply['R'] = "100";
            else if (mandatory.Any(tag => !fields.ContainsKey(tag)))
                reply['R'] = "200";
            else if (mandatory.Contains('B') && !(long.TryParse(fields['B'], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out amount) && amount > 0))
            {
                reply['R'] = "110";
                if (transaction == "00")
                    reply['t'] = Slip("SALE", amount, null, "110");
            }
            else if (transaction == "00")
                Sell(amount, reply);
            else if (transaction == "10")
                Undo("REVERSAL", sales.FirstOrDefault(s => s.ReversalData == fields['F'] && s.Amount == amount), amount, reply);
            else if (transaction == "21")
                Undo("CANCELLATION", sales.FirstOrDefault(s => fields['d'].Split(';').ElementAtOrDefault(2) == s.SequenceNumber), amount, reply);
            else
                CloseDay(reply);
            return reply;
        }

        private void Sell(long amount, Dictionary<char, string> reply)
        {
            var sequence = sales.Count + 1;
            var sale = new Sale
            {
                Amount = amount,
                Card = "************" + (sequence * 7919 % 10000).ToString("D4"),
                SequenceNumber = sequence.ToString("D9"),
                ReversalData = "RV" + sequence.ToString("D9")
            };
            sales.Add(sale);
            Count("SALES", amount);
            reply['P'] = sale.Card;
            if (!NoSequence)
                reply['i'] = sale.SequenceNumber;
            reply['F'] = sale.ReversalData;
            reply['t'] = Slip("SALE", amount, sale, "000");
        }

        private void Undo(string name, Sale sale, long amount, Dictionary<char, string> reply)
        {
            if (sale == null || sale.Undone)
            {
                reply['R'] = "070";
            }
            else
            {
                sale.Undone = true;
                Count(name == "REVERSAL" ? "REVERSALS" : "CANCELLATIONS", amount);
            }
            reply['t'] = Slip(name, amount, sale, reply['R']);
        }

        /// <summary>
        /// Reports the totals since the last close of day and starts anew.
        /// </summary>
        private void CloseDay(Dictionary<char, string> reply)
        {
            var report = new List<string> { "TERMINAL " + TerminalId, "CLOSE OF DAY " + DateTime.Now.ToString("yy-MM-dd HH:mm") };
            long net = 0;
            foreach (var name in new[] { "SALES", "REVERSALS", "CANCELLATIONS" })
            {
                totals.TryGetValue(name, out var total);
                report.Add($"{name,-14}{total.Count,4}{Money(total.Sum),12}");
                net += name == "SALES" ? total.Sum : -total.Sum;
            }
            report.Add($"{"NET",-18}{Money(net),12}");
            totals.Clear();
            reply['t'] = string.Join("\r\n", report);
        }

        /// <summary>
        /// Repeats its reply to the last request it handled, with 'n', that request's header time.
        /// </summary>
        private Dictionary<char, string> LastTransaction()
        {
            var reply = new Dictionary<char, string>(lastReply ?? new Dictionary<char, string> { { 'T', "17" }, { 'R', "000" } });
            if (lastTime != null)
                reply['n'] = lastTime;
            return reply;
        }

        private void Count(string name, long amount)
        {
            totals.TryGetValue(name, out var total);
            totals[name] = (total.Count + 1, total.Sum + amount);
        }

        private static string Slip(string name, long amount, Sale sale, string result)
        {
            var lines = new List<string> { "TERMINAL " + TerminalId, name, "AMOUNT " + Money(amount) };
            if (sale != null)
                lines.AddRange(new[] { "CARD " + sale.Card, "SEQ NO " + sale.SequenceNumber });
            lines.AddRange(new[] { result == "000" ? "APPROVED" : "DECLINED " + result, "${SEPAR}", "KEEP THIS SLIP", "${PAGE}" });
            return string.Join("\r\n", lines);
        }

        private static string Money(long minorUnits)
        {
            return (minorUnits / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static byte[] Frame(Dictionary<char, string> fields)
        {
            var body = new List<byte>();
            foreach (var field in fields)
            {
                body.Add(Fs);
                body.Add((byte)field.Key);
                body.AddRange(Text.GetBytes(field.Value));
            }
            var header = "B001" + TerminalId + DateTime.Now.ToString("yyMMddHHmmss") + "0000" + body.Count.ToString("X4") + Checksum(body.ToArray());
            return new[] { Stx }.Concat(Text.GetBytes(header)).Concat(body).Concat(new[] { Etx }).ToArray();
        }

        /// <summary>
        /// CRC-16/CCITT (polynomial 0x1021, initial value 0, no reflection, no final XOR) as 4 hex
        /// digits, or "A5A5" for an empty body.
        /// </summary>
        private static string Checksum(byte[] body)
        {
            if (body.Length == 0)
                return "A5A5";
            var crc = 0;
            foreach (var b in body)
            {
                crc ^= b << 8;
                for (var bit = 0; bit < 8; bit++)
                    crc = ((crc << 1) ^ ((crc & 0x8000) != 0 ? 0x1021 : 0)) & 0xFFFF;
            }
            return crc.ToString("X4");
        }

        private static IEnumerable<byte[]> Split(byte[] body)
        {
            var start = 0;
            for (var i = 0; i <= body.Length; i++)
            {
                if (i < body.Length && body[i] != Fs)
                    continue;
                yield return body.Skip(start).Take(i - start).ToArray();
                start = i + 1;
            }
        }

        private static byte[] ReadFrame(Stream stream)
        {
            var frame = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                frame.Add((byte)b);
                if (b == Etx)
                    return frame.ToArray();
            }
            return null;
        }

        private static string Show(byte[] frame)
        {
            return Text.GetString(frame).Replace("\u0002", "<STX>").Replace("\u0003", "<ETX>").Replace("\u001c", "<FS>").Replace("\r\n", "<CR><LF>");
        }

        private sealed class Sale
        {
            public long Amount;
            public string Card, SequenceNumber, ReversalData;
            public bool Undone;
        }
    }
}
