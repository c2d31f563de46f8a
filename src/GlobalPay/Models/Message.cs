using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.GlobalPayEU.Properties;

namespace Resto.Front.Api.GlobalPayEU.GlobalPay.Models
{
    /// <summary>
    /// Описывает сообщение системы GlobalPay.
    /// </summary>
    public class Message
    {
        #region Fields

        /// <summary>
        /// Начало сообщения.
        /// </summary>
        public const byte STX = 0x02;

        /// <summary>
        /// Конец сообщения.
        /// </summary>
        public const byte ETX = 0x03;

        /// <summary>
        /// Обозначает пустое поле.
        /// </summary>
        public const byte SPC = 0x20;

        /// <summary>
        /// Разделитель тегов.
        /// </summary>
        public const byte FS = 0x1c;

        #endregion

        /// <summary>
        /// Used only by FromBytes, which fills Header and Body itself; any other caller would get
        /// null Header and Body.
        /// </summary>
        private Message()
        {
        }

        /// <summary>
        /// Конструктор сообщения.
        /// </summary>
        /// <param name="time">Время сообщения.</param>
        /// <param name="fields">Поля сообщения.</param>
        public Message(System.DateTime time, Dictionary<char, string> fields)
        {
            // The field dictionary is handed to BodyType as is, and GetBody later writes the
            // fields in that dictionary's key order.
            Body = new BodyType(fields);
            // A null TerminalId makes GetBytes write eight spaces in its place, so a request
            // leaves the terminal ID blank.
            Header = new HeaderType
            {
                DateTime = time,
                TerminalId = null
            };
        }

        /// <summary>
        /// Заголовок сообщения.
        /// </summary>
        public HeaderType Header { get; set; }

        /// <summary>
        /// Тело сообщения.
        /// </summary>
        public BodyType Body { get; set; }

        /// <summary>
        /// Успешно ли прошла операция.
        /// </summary>
        public bool Success
        {
            get
            {
                // Any code that parses to 10 or less counts as success, so "00" through "010" and
                // also negatives pass; codes from the error table, such as "050", fail.
                if (int.TryParse(ErrorCode, out var result))
                {
                    return result <= 10;
                }

                // A non-numeric or empty R field is logged and treated as failure rather than
                // thrown.
                PluginContext.Log.Error("Can't parse ErrorCode is " + ErrorCode);
                return false;
            }
        }

        /// <summary>
        /// Код ошибки.
        /// </summary>
        public string ErrorCode
        {
            // With no body or no R field the message reads as "00", which Success counts as
            // success.
            get => Body?.Fields.ContainsKey('R') ?? false ? Body.Fields['R'] : "00";
        }

        /// <summary>
        /// Номер транзакции.
        /// </summary>
        public string Transaction
        {
            // An empty string stands for no T field or no body.
            get => Body?.Fields.ContainsKey('T') ?? false ? Body.Fields['T'] : "";
        }


        /// <summary>
        /// Возвращает массив байт, описывающих данное сообщение.
        /// </summary>
        /// <returns>Массив байт, описывающих данное сообщение.</returns>
        public byte[] GetBytes()
        {
            var encoding = Settings.Default.encoding;
            var byteList = new List<byte>();
            // The body is built first because both its length and its checksum go into the header
            // ahead of it.
            var bodyBytes = GetBody();

            byteList.Add(STX);
            byteList.AddRange(System.Text.Encoding.GetEncoding(encoding).GetBytes(Header.ProtocolType));
            byteList.AddRange(System.Text.Encoding.GetEncoding(encoding).GetBytes(Header.ProtocolVersion));

            // The terminal ID is written as given with no padding, so a non-null ID of other than
            // eight bytes shifts every field after it.
            if (Header.TerminalId == null)
            {
                byteList.AddRange(new[] { SPC, SPC, SPC, SPC, SPC, SPC, SPC, SPC });
            }
            else
            {
                byteList.AddRange(System.Text.Encoding.GetEncoding(encoding).GetBytes(Header.TerminalId));
            }

            byteList.AddRange(System.Text.Encoding.GetEncoding(encoding).GetBytes(Header.DateTime.ToString("yyMMddHHmmss")));
            byteList.AddRange(System.Text.Encoding.GetEncoding(encoding).GetBytes(Header.Tags));


            // The body length is written in uppercase hex, padded to four digits; for example, 26
            // body bytes give "001A". Past 0xFFFF it grows beyond four characters.
            byteList.AddRange(System.Text.Encoding.GetEncoding(encoding).GetBytes(bodyBytes.Count.ToString("X").PadLeft(4, '0')));

            // An empty body gets the fixed value "A5A5" in place of a computed checksum.
            if (bodyBytes.Count == 0)
            {
                byteList.AddRange(System.Text.Encoding.GetEncoding(encoding).GetBytes("A5A5"));
            }
            else
            {
                // The checksum is written as uppercase hex, padded to four digits; for example,
                // 0x3F gives "003F".
                byteList.AddRange(System.Text.Encoding.GetEncoding(encoding).GetBytes(Crc16.ComputeChecksum(bodyBytes.ToArray()).ToString("x2").ToUpper().PadLeft(4, '0')));
            }

            byteList.AddRange(bodyBytes);
            byteList.Add(ETX);

            return byteList.ToArray();
        }

        private List<byte> GetBody()
        {
            var encoding = Settings.Default.encoding;
            var byteList = new List<byte>();

            // Each field is FS, then the key char cast to one byte, then the value; a key above
            // 0xFF loses its high byte.
            foreach (var key in Body.Fields.Keys)
            {
                byteList.Add(FS);
                byteList.Add((byte)key);
                byteList.AddRange(System.Text.Encoding.GetEncoding(encoding).GetBytes(Body.Fields[key]));
            }

            return byteList;
        }

        /// <summary>
        /// Конструктор из массива байт.
        /// </summary>
        /// <param name="data">Массив байт, описывающих объект.</param>
        public static Message FromBytes(byte[] data)
        {
            var message = new Message();
            var pieces = JsonConvert.SerializeObject(System.Text.Encoding.GetEncoding(Settings.Default.encoding).GetString(data))
                .Replace("\\u0002", "<STR>")
                .Replace("\\u0003", "<STR>")
                .Replace("\\u001c", "<STR>")
                .Split(new string[] { "<STR>" }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            // Serializing wraps the text in quotes, and pieces that hold only a quote are dropped;
            // a quote attached to a field stays part of its value.
            pieces.RemoveAll(item => item == "\"");

            message.Header = new HeaderType();
            message.Body = new BodyType();

            // Skipping STX and the four bytes of protocol type and version leaves the eight-byte
            // terminal ID at the front.
            message.Header.TerminalId = System.Text.Encoding.GetEncoding(Settings.Default.encoding).GetString(data.Skip(5).Take(8).ToArray());

            // The first piece is the header text, which is stored too, keyed by its first char.
            // Each value is read back without the JSON escapes added above, so CR LF, quotes and
            // backslashes arrive as the terminal sent them.
            for (var i = 0; i < pieces.Count; i++)
            {
                // When a key repeats, the first value is kept and the later ones are only logged.
                if (message.Body.Fields.TryGetValue(pieces[i][0], out _))
                {
                    PluginContext.Log.Warn($"Function is FromBytes:: Key {pieces[i][0]} had added");
                }
                else
                {
                    message.Body.Fields.Add(pieces[i][0], System.Text.RegularExpressions.Regex.Unescape(pieces[i].Substring(1)));
                }
            }

            return message;
        }
    }
}
