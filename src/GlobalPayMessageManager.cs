/*
 * Runs card operations on a payment terminal over TCP or a serial port, chosen by a setting. Pay,
 * CloseSession, Reversal and Cancel each build a tag-to-value field map, with an operation code in
 * tag T, and hand it to Send. Send frames the map as a Message and writes it, then waits up to
 * three minutes for a reply ending in ETX. When the reply succeeds with the same operation code,
 * Send writes back an empty-bodied acknowledgement. The callers take the receipt (tag t) and other
 * values out of the returned fields, and Pay's F value and composite string go back to the
 * terminal as the F and d fields of Reversal and Cancel.
 */
namespace Resto.Front.Api.GlobalPayEU {
    using Resto.Front.Api.GlobalPayEU.Properties;
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public static class GlobalPayMessageManager {
        public static String LastTransaction { get; set; }

        /// <summary>
        /// Sends operation "00" with the amount in B. Data is filled whenever any reply was parsed,
        /// so it can be non-null even when the result is false, as for a decline or a protocol
        /// mismatch.
        /// </summary>
        public static Boolean Pay(Int32 sum, out Data data, out String error_msg) {
            // The time is taken once, so the message header and the yyMMdd date kept in
            // cancellation_data describe the same moment.
            DateTime time = DateTime.Now;
            String date = time.ToString("yyMMdd");
            Dictionary<Char, String> fields = new Dictionary<Char, String>();
            
            fields.Add('B', sum.ToString());
            fields.Add('T', "00");
            Boolean result = Send("00", fields, out Dictionary<Char, String> out_fields, out String tid, out error_msg, time);
            if (out_fields != null) {
                data = new Data();
                data.receipt = (out_fields.ContainsKey('t') ? out_fields['t'] : null);
                // Keeps only the last four characters of P; for example, a 16-character card value
                // yields its final 4.
                String maskedCardNumber = out_fields.ContainsKey('P') ? out_fields['P'].Substring(out_fields['P'].Length - 4) : "";
                String rrn = out_fields.ContainsKey('i') ? out_fields['i'] : "";
                data.reversal_data = out_fields.ContainsKey('F') ? out_fields['F'] : null;
                // Semicolon-separated tuple "tid;last4;rrn;yyMMdd", later passed back unchanged as
                // the 'd' field of Cancel.
                data.cancellation_data = tid.Trim() + ";" + maskedCardNumber + ";" + rrn + ";" + date;
            } else {
                // Only reached when Send got no reply at all, which is the timeout path where
                // out_fields is null.
                data = null;
            }
            return result;
        }

        /// <summary>
        /// Сложить итоги
        /// </summary>
        public static Boolean CloseSession(out String receipt, out String error_msg) {
            // Sends operation "60" with no amount. As in Pay, the receipt is taken from t even
            // when the result is false.
            Dictionary<Char, String> fields = new Dictionary<Char, String>();
            fields.Add('T', "60");
            Boolean result = Send("60", fields, out Dictionary<Char, String> out_fields, out String tid, out error_msg);
            if (out_fields != null) {
                receipt = (out_fields.ContainsKey('t') ? out_fields['t'] : null);
                return result;
            }
            receipt = null;
            return result;

        }

        /// <summary>
        /// Отправка сообщения
        /// </summary>
        /// <param name="transaction">Транзакция</param>
        /// <param name="fields">Тэги для отправки</param>
        /// <param name="out_fields">Тэги которые получили</param>
        /// <param name="tid">идентификатор терминала</param>
        /// <param name="error_msg">Сообщение об ошибке</param>
        /// <param name="operationDateTime">ДатаВремя</param>
        private static Boolean Send(String transaction, Dictionary<Char, String> fields, out Dictionary<Char, String> out_fields, out String tid, out String error_msg, DateTime? operationDateTime = null) {
            // Callers other than Pay omit the time, so the request header gets the current time.
            operationDateTime = operationDateTime ?? DateTime.Now;
            Socket socket = null;
            SerialPort port = null;
            // There is no catch, so connection, port and parse exceptions reach the caller after
            // the finally block has closed the channel.
            try {
                // The constructor also adds the X identifier field to this same dictionary unless
                // the caller already set one.
                Message message = new Message(operationDateTime.Value, fields);
                Byte[] message_bytes = message.GetBytes();

                PluginContext.Log.Info(GetString(message_bytes));

                // The ethernet setting is read again in the loop and in finally, so it has to stay
                // the same for the whole call.
                if (Settings.Default.ethernet) {
                    socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    // IPAddress.Parse accepts only a literal IP address, not a host name.
                    socket.Connect(IPAddress.Parse(Settings.Default.server), Settings.Default.port);
                    PluginContext.Log.Info("Connected to " + Settings.Default.server);
                    socket.Send(message_bytes);
                } else { 
                    port = new SerialPort();
                    // The serial line is fixed at 9600 baud, 8 data bits, no parity and 1 stop
                    // bit; only the port name comes from settings.
                    port.DataBits = 8;
                    port.BaudRate = 9600;
                    port.Parity = Parity.None;
                    port.StopBits = StopBits.One;
                    port.PortName = Settings.Default.com;

                    port.Open();
                    // Stale bytes left from an earlier exchange are dropped so they cannot be
                    // mixed into this reply.
                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();
                    PluginContext.Log.Info("Connected to " + Settings.Default.com);
                    port.Write(message_bytes, 0, message_bytes.Length);
                }


                // The three-minute window covers the whole exchange, including replies skipped for
                // a different operation code.
                DateTime start = DateTime.Now;
                List<Byte> list = new List<Byte>();
                // Polling loop: the socket is checked for an answer a second at a time, while the
                // serial branch spins without sleeping until bytes arrive.
                while (DateTime.Now.Subtract(start).TotalMinutes < 3) {
                    Byte[] buffer = new Byte[10000];
                    Int32 bytesRead = 0;
                    if (Settings.Default.ethernet) {
                        // Poll waits 1,000,000 microseconds, which is one second, before the loop
                        // checks the deadline again.
                        if (!socket.Poll(1000000, SelectMode.SelectRead)) continue;
                        bytesRead = socket.Receive(buffer);
                        // Nothing read means the terminal closed the connection: no answer can come.
                        if (bytesRead == 0) break;
                    } else {
                        while (port.BytesToRead > 0) {
                            // Each read lands after the bytes already read in this pass, so
                            // nothing of the reply is dropped or overwritten.
                            bytesRead += port.Read(buffer, bytesRead, buffer.Length - bytesRead);
                        }
                    }

                    // Chunks build up in list across passes, and a reply counts as complete only
                    // when the last byte received is ETX.
                    if (bytesRead > 0) {
                        list.AddRange(buffer.Take(bytesRead));
                        if (list.Last() == Message.ETX) {
                            PluginContext.Log.Info(GetString(list.ToArray()));

                            Message answer_message = Message.FromBytes(list.ToArray());
                            // The request's time replaces the header time, so the acknowledgement
                            // built from this message carries the original operation time.
                            answer_message.Header.DateTime = operationDateTime.Value;

                            // The fields and terminal id are set before the success checks, so
                            // callers get them even on failure.
                            out_fields = answer_message.Body.Fields.ToDictionary(a => a.Key, b => b.Value);
                            tid = answer_message.Header.TerminalId;
                            PluginContext.Log.InfoFormat("Terminal id {0}, Success {1}, ErrorCode {2}",
                                answer_message.Header.TerminalId, answer_message.Success, answer_message.ErrorCode);
                            //протокол платежных операций B0
                            if (answer_message.Header.ProtocolType != "B0") {
                                error_msg = "Protocol error. Please contact with GPE."; return false;
                            }

                            if (!answer_message.Success) {
                                // Maps the R code to readable text; any code not listed gives
                                // "Error".
                                switch (answer_message.ErrorCode) {
                                    case "050": error_msg = "General processing error"; break;
                                    case "051": error_msg = "Unable to connect with Central Systems"; break;
                                    case "053": error_msg = "A response from the Central System was not delivered"; break;
                                    case "055": error_msg = "Declined by chip card without authorization"; break;
                                    case "056": error_msg = "Declined by authorization host (online transaction)"; break;
                                    case "060": error_msg = "Transaction was cancelled by the operator"; break;
                                    case "061": error_msg = "Transaction was cancelled by the customer"; break;
                                    case "062": error_msg = "Customer rejected transaction due to amount"; break;
                                    case "063": error_msg = "Processing exceeded the designated time limit"; break;
                                    case "070": error_msg = "Transaction was not cancelled"; break;
                                    case "071": error_msg = "Currency not supported (Multicurrency)"; break;
                                    case "080": error_msg = "No paper in the internal printer"; break;
                                    case "100": error_msg = "Transaction not supported or not allowed"; break;
                                    case "101": error_msg = "Invalid card"; break;
                                    case "103": error_msg = "Error in message format (protocol error) *"; break;
                                    case "106": error_msg = "Error in message CRC (protocol error) *"; break;
                                    case "107": error_msg = "Error in MAC (protocol error) *"; break;
                                    case "108": error_msg = "Terminal Busy (protocol error) *"; break;
                                    case "110": error_msg = "The amount is not allowed"; break;
                                    case "160": error_msg = "Totals on ECR, POST are equal, on AC finished with error"; break;
                                    case "161": error_msg = "Totals on ECR, POST are not equal, on AC finished with error"; break;
                                    case "200": error_msg = "Mandatory field missing in request message"; break;
                                    case "500": error_msg = "Internal application Error"; break;
                                    default: error_msg = "Error"; break;
                                }
                                // For codes 056, 061 and 062 the call blocks for a further 30
                                // seconds before returning false.
                                if (answer_message.ErrorCode == "056" || answer_message.ErrorCode == "061" || answer_message.ErrorCode == "062") {
                                    Thread.Sleep(30 * 1000);
                                }
                                return false;
                            } else if (answer_message.Success && answer_message.Transaction == transaction) {
                                answer_message.Body.Fields.Clear();
                                Byte[] fin_message_bytes = answer_message.GetBytes();
                                PluginContext.Log.Info(GetString(fin_message_bytes));
                                if (Settings.Default.ethernet) {
                                    socket.Send(fin_message_bytes);
                                } else {
                                    port.Write(fin_message_bytes, 0, fin_message_bytes.Length);
                                }
                                error_msg = "";
                                return true;
                            } else {
                                // A successful reply for another operation code is discarded, and
                                // waiting continues inside the same window.
                                list.Clear();
                            }
                        }
                    }
                }
                // Reached when no acceptable reply arrived within three minutes, or the terminal
                // closed the connection without one.
                PluginContext.Log.Info("Timeout");
                // All out parameters must be set on this path; callers test out_fields for null to
                // tell a timeout from a parsed reply.
                out_fields = null;
                tid = null;
                error_msg = "Timeout error";
                return false;
            } finally {
                if (Settings.Default.ethernet) {
                    if (socket != null) socket.Close();
                } else { 
                    // The port is flushed and closed only if Open succeeded, so a failed Open does
                    // not trigger a second exception.
                    if (port != null && port.IsOpen) {
                        port.DiscardInBuffer();
                        port.DiscardOutBuffer();
                        port.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the bytes with the configured encoding and spells out the STX, ETX and FS
        /// control characters so they can be read in logs.
        /// </summary>
        private static String GetString(Byte[] res) {
            String str = Encoding.GetEncoding(Settings.Default.encoding).GetString(res);
            String fin_str = String.Empty;
            foreach (Char c in str) {
                switch (c) {
                    case (Char)Message.STX: fin_str += "<STX>"; break;
                    case (Char)Message.ETX: fin_str += "<ETX>"; break;
                    case (Char)Message.FS: fin_str += "<FS>"; break;
                    case (Char)Message.SPC: fin_str += " "; break;
                    default: fin_str += c; break;
                }
            }
            return fin_str;
        }
    
        /// <summary>
        /// Сторнирования
        /// </summary>
        internal static Boolean Reversal(Int32 sum, String reversal_data, out String receipt, out String error_msg) {
            // Sends operation "10" with the amount and the F value that Pay got from the terminal.
            Dictionary<Char, String> fields = new Dictionary<Char, String>();
            fields.Add('B', sum.ToString());
            fields.Add('T', "10");
            fields.Add('F', reversal_data);
            Boolean result = Send("10", fields, out Dictionary<Char, String> out_fields, out String tid, out error_msg);
            if (out_fields != null) {
                receipt = (out_fields.ContainsKey('t') ? out_fields['t'] : null);
                return result;
            }
            receipt = null;
            return result;


        }

        /// <summary>
        /// Отмена
        /// </summary>
        internal static Boolean Cancel(Int32 sum, String cancellation_data, out String receipt, out String error_msg) {
            
            // Sends operation "21" with the amount and Pay's "tid;last4;rrn;yyMMdd" string as d.
            Dictionary<Char, String> fields = new Dictionary<Char, String>();
            fields.Add('B', sum.ToString());
            fields.Add('T', "21");
            fields.Add('d', cancellation_data);
            Boolean result = Send("21", fields, out Dictionary<Char, String> out_fields, out String tid, out error_msg);
            if (out_fields != null) {
                receipt = (out_fields.ContainsKey('t') ? out_fields['t'] : null);
                return result;
            }
            receipt = null;
            return result;
        }
    }
}
