/*
 * Builds and parses the terminal's framed messages. A frame holds STX, then a header (protocol
 * type, version, eight-character terminal id, yyMMddHHmmss time, extension tags), then the body
 * length in hex, a checksum, the FS-tagged body fields, and ETX. GetBytes writes this layout for
 * requests and acknowledgements, and FromBytes splits a received frame back into fields. Success,
 * ErrorCode and Transaction read the body tags R and T.
 */
using Resto.Front.Api.GlobalPayEU.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Resto.Front.Api.GlobalPayEU
{
    using Newtonsoft.Json;

    public class Message
    {
        public const Byte STX = 0x02;
        public const Byte ETX = 0x03;
        public const Byte SPC = 0x20;
        public const Byte FS = 0x1C;

        string[] success_codes = new string[] { "00","01","02","03","04","05","06","07","08","09","10" };
        /// <summary>
        /// Used only by FromBytes, which fills Header and Body itself.
        /// </summary>
        private Message() { }
        public Message(DateTime time, Dictionary<Char, String> fields) {
            this.Body = new BodyType(fields);
            this.Header = new HeaderType();
            this.Header.DateTime = time;
            // A null terminal id makes GetBytes write eight spaces.
            this.Header.TerminalId = null;
        }

        public HeaderType Header { get; set; }
        public BodyType Body { get; set; }


        /// <summary>
        /// R is parsed as a number and anything up to 10 counts as success; for example, "05" gives
        /// true and "050" gives false. A missing R reads as "00", which is success, while
        /// non-numeric text is logged and gives false.
        /// </summary>
        public Boolean Success {
            get {
                if (Int32.TryParse(ErrorCode, out Int32 res)) {
                    return res <= 10;
                }
                PluginContext.Log.Error("Can't parse ErrorCode is " + ErrorCode);
                return false;
            }
        }

        public String ErrorCode {
            get {
                // A null Body or a missing R both give "00".
                if (Body?.Fields.ContainsKey('R') ?? false) {
                    return Body.Fields['R'];
                }
                else {
                    return "00";
                }
            }
        }

        public String Transaction {
            get {
                if (Body?.Fields.ContainsKey('T') ?? false) {
                    return Body.Fields['T'];
                }
                else {
                    return "";
                }
            }
        }

        public Byte[] GetBytes() {
            List<Byte> list = new List<Byte>();
            // The body is built first because its length and checksum come before it in the frame.
            List<Byte> body = GetBody();
            list.Add(STX);
            //add protocol type
            list.AddRange(Encoding.GetEncoding(Settings.Default.encoding).GetBytes(Header.ProtocolType));
            //add protocol version
            list.AddRange(Encoding.GetEncoding(Settings.Default.encoding).GetBytes(Header.ProtocolVersion));
            //add TerminalId
            if (Header.TerminalId == null) {
                list.AddRange(new Byte[] { SPC, SPC, SPC, SPC, SPC, SPC, SPC, SPC });
            }
            else {
                list.AddRange(Encoding.GetEncoding(Settings.Default.encoding).GetBytes(Header.TerminalId));
            }
            //add datetime
            list.AddRange(Encoding.GetEncoding(Settings.Default.encoding).GetBytes(Header.DateTime.ToString("yyMMddHHmmss")));
            list.AddRange(Encoding.GetEncoding(Settings.Default.encoding).GetBytes(Header.Tags));            
            // The body byte count is written as uppercase hex padded to four digits; for example,
            // 26 bytes becomes "001A".
            list.AddRange(Encoding.GetEncoding(Settings.Default.encoding).GetBytes(body.Count.ToString("X").PadLeft(4, '0')));
            if (body.Count == 0) {
                // An empty body, as in an acknowledgement, gets this literal text in place of a
                // computed checksum.
                list.AddRange(Encoding.GetEncoding(Settings.Default.encoding).GetBytes("A5A5"));
            }
            else {
                // The checksum of the body bytes is written as uppercase hex padded to four
                // characters; for example, 0x3F becomes "003F".
                list.AddRange(Encoding.GetEncoding(Settings.Default.encoding).GetBytes(Crc16.ComputeChecksum(body.ToArray()).ToString("x2").ToUpper().PadLeft(4, '0')));
            }
            list.AddRange(body);
            list.Add(ETX);
            return list.ToArray();
        }

        /// <summary>
        /// Each field is written as FS, then the tag character as a single byte, then the encoded
        /// value, in the dictionary's enumeration order.
        /// </summary>
        private List<Byte> GetBody() {
            List<Byte> list = new List<Byte>();
            
            foreach (Char key in Body.Fields.Keys) {
                list.Add(FS);
                list.Add((Byte)key);
                list.AddRange(Encoding.GetEncoding(Settings.Default.encoding).GetBytes(Body.Fields[key]));
            }
            return list;
        }


        public static Message FromBytes(Byte[] data) {
            Message result = new Message();
            // JSON-escapes the text so STX, ETX and FS become literal escape sequences that can be
            // split on; each remaining piece begins with its tag character, and its value is read
            // back without the escapes.
            List<String> tags = JsonConvert.SerializeObject(Encoding.GetEncoding(Settings.Default.encoding).GetString(data))
                .Replace(@"\u0002", "<STR>")
                .Replace(@"\u0003", "<STR>")
                .Replace(@"\u001c", "<STR>")
                .Split(new String[] { "<STR>" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The JSON text's opening and closing quotes are left as one-character pieces by the
            // split, so they are removed here.
            tags.RemoveAll(item => item == @"""");

            // Only the terminal id is read from the received header; the protocol type, version
            // and tags keep their defaults.
            result.Header = new HeaderType();
            result.Body = new BodyType();
            // The terminal id sits after STX (1 byte), the protocol type (2) and the version (2),
            // so it is read at offset 5 for 8 bytes; this assumes a single-byte encoding.
            result.Header.TerminalId = Encoding.GetEncoding(Settings.Default.encoding).GetString(data.Skip(5).Take(8).ToArray());
            
            for (Int32 i = 0; i < tags.Count; i++) {
                // The header piece is also stored, keyed by its first character. For any key, the
                // first piece wins, and later pieces with that key are logged and skipped.
                if (result.Body.Fields.TryGetValue(tags[i][0], out _)) {
                    PluginContext.Log.Warn($"Function is FromBytes:: Key {tags[i][0]} had added");
                    continue;
                }
                result.Body.Fields.Add(tags[i][0], System.Text.RegularExpressions.Regex.Unescape(tags[i].Substring(1)));
            }
            return result;
        }

        public class HeaderType {
            /// <summary>
            /// идентификатор терминала
            /// </summary>
            public String TerminalId { get; set; }

            /// <summary>
            /// дата и время операции
            /// </summary>
            public DateTime DateTime { get; set; }

            /// <summary>
            /// тип протокола:
            /// протокол платежных операций "B0"
            /// </summary>
            public String ProtocolType = "B0";

            /// <summary>
            /// версия протокола платежных операций 
            /// актуальная версия "01"
            /// </summary>
            public String ProtocolVersion = "01";

            /// <summary>
            /// Расширенный заголовок "0000"
            /// </summary>
            public String Tags = "0000";
        }

        /// <summary>
        /// The parameterless constructor, used for parsed replies, adds no X field, while the
        /// fields constructor keeps the caller's own dictionary and adds X to it.
        /// </summary>
        public class BodyType {
            public BodyType() {
                Fields = new Dictionary<char, string>();
            }
            public BodyType(Dictionary<Char, String> fields) {
                this.Fields = fields ?? new Dictionary<char, string>();
                SetIdentifiers();
            }

            /// <summary>
            /// Структура (каждый тег отделен через &lt;GS&gt;)
            /// [1] Номер кассира
            /// [2] Наименование точки обслуживания   | 256д макс
            /// [3] Наименование Торгового предприятия| 256д макс
            /// [4] Версия ПО ЭКЛ                     / 16д макс
            /// [5] Номер электронного замка          / 8д макс 
            /// </summary>
            private void SetIdentifiers() {
                // Each of the four identifier values is preceded by the literal text "<GS>", and a
                // caller-supplied X is left unchanged.
                if (!Fields.ContainsKey('X'))
                    Fields['X'] = "<GS>" + Properties.Settings.Default.ecrId + "<GS>" + GlobalPayPlugin.EcrName + "<GS>" + GlobalPayPlugin.EcrVersion + "<GS>" + GlobalPayPlugin.GpeEcrProtocolRevision;
            }

            public Dictionary<Char, String> Fields { get; set; }
        }
    }
}
