/*
 * Exchanges single-character-keyed field maps with a card payment terminal over TCP or a serial
 * port, chosen by the ethernet setting. Send opens a new connection for each call, writes the
 * framed request, and gathers reply bytes until a frame ends in ETX or timeOutSeconds pass. When a
 * reply is accepted, Send writes back the reply's header with an empty body. Pay, Reversal and
 * Cancel go through ExecuteSafeTransaction. It keeps a record of a transaction whose outcome is
 * unknown in TransactionStateHelpers. On the next attempt of that type, it asks the terminal to
 * repeat its last transaction before charging again.
 */
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Terminal;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Labels;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.GlobalPayEU.GlobalPay;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using OrderChange = Resto.Front.Api.Data.Orders.OrderChange;
using Resto.Front.Api.Attributes.JetBrains;
using Microsoft.Win32;
using System.Text;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models;

namespace Resto.Front.Api.GlobalPayEU.GlobalPay
{
    internal static class GlobalPayMessageManager
    {
        /// <summary>
        /// Transaction codes go into field 'T'. ExecuteSafeTransaction also compares them with the
        /// stored record's Type and with the 'T' the terminal repeats.
        /// </summary>
        private const string PayTransaction = "00";
        /// <summary>
        /// ReversalTransaction undoes one sale; CloseSessionTransaction is the totals request that
        /// closes the terminal's day.
        /// </summary>
        private const string ReversalTransaction = "10";
        private const string CloseSessionTransaction = "60";
        private const string CancelTransaction = "21";
        /// <summary>
        /// Send treats replies to this code differently: it skips the error check and accepts any
        /// complete frame.
        /// </summary>
        private const string RepeatLastTransaction = "17";


        /// <summary>
        /// The sum goes in 'B' and cancellation_data in 'd'; cancellation_data has the form Pay
        /// builds in Data.CancellationData. The receipt comes from reply field 't'.
        /// </summary>
        internal static bool Cancel(int sum, string orderId, string cancellation_data, out string receipt, out string error_msg)
        {
            var fields = new Dictionary<char, string>
            {
                {'B', sum.ToString()},
                {'T', CancelTransaction},
                {'d', cancellation_data}
            };

            // A cancel goes through the recovery path. If an interrupted cancel for the same order
            // is found to have succeeded on the terminal, this returns true with no new request,
            // and the receipt is the one the terminal repeats.
            var isSuccess = ExecuteSafeTransaction(CancelTransaction, orderId, fields, out var outFields, out _,
                out error_msg);

            // Send fills the reply fields before its protocol and error checks, so a declined
            // reply can still yield a receipt while false is returned.
            if (outFields != null)
            {
                receipt = outFields.ContainsKey('t') ? outFields['t'] : null;
                return isSuccess;
            }

            receipt = null;
            return isSuccess;
        }
        /// <summary>
        /// Calls Send directly, so an interrupted close is neither recorded nor checked against the
        /// terminal's last transaction.
        /// </summary>
        internal static bool CloseSession(out string receipt, out string error_msg)
        {
            var fields = new Dictionary<char, string>
            {
                {'T', CloseSessionTransaction}
            };
            var isSuccess = Send(CloseSessionTransaction, fields, out var outFields, out _, out error_msg, DateTime.Now);

            if (outFields != null)
            {
                receipt = outFields.ContainsKey('t') ? outFields['t'] : null;
                return isSuccess;
            }

            receipt = null;
            return isSuccess;
        }

        /// <summary>
        /// Sends the sum in 'B'. From the reply it builds the receipt, the reversal data and the
        /// cancellation data. data is null only when no reply fields came back.
        /// </summary>
        internal static bool Pay(int sum, string orderId, out Models.Data data, out string error_msg)
        {
            var operationDateTime = DateTime.Now;
            var fields = new Dictionary<char, string>
            {
                {'B', sum.ToString()},
                {'T', PayTransaction}
            };

            var isSuccess = ExecuteSafeTransaction(PayTransaction, orderId, fields, out var responseFields, out var tid,
                out error_msg);

            if (responseFields != null)
            {
                data = new Models.Data
                {
                    Receipt = responseFields.ContainsKey('t') ? responseFields['t'] : null
                };

                // Keeps only the last four characters of the card number field 'P'.
                var maskedCardNumber = responseFields.ContainsKey('P') ? responseFields['P'].Substring(responseFields['P'].Length - 4) : "";
                var rrn = responseFields.ContainsKey('i') ? responseFields['i'] : "";
                data.ReversalData = responseFields.ContainsKey('F') ? responseFields['F'] : null;
                var operationDateTimeString = operationDateTime.ToString("yyMMdd");
                // Example: tid " T1 ", 'P' "XXXXXXXXXXXX4321" and 'i' "R9" give "T1;4321;R9;"
                // followed by six yyMMdd digits. The date is taken when Pay starts, even when an
                // earlier transaction is recovered.
                data.CancellationData = $"{tid.Trim()};{maskedCardNumber};{rrn};{operationDateTimeString}";

                return isSuccess;
            }

            data = null;
            return isSuccess;
        }

        /// <summary>
        /// reversal_data is the 'F' value that Pay stored in Data.ReversalData, sent back unchanged
        /// in 'F'.
        /// </summary>
        internal static bool Reversal(int sum, string orderId, string reversal_data, out string receipt, out string error_msg)
        {
            var fields = new Dictionary<char, string> {{'B', sum.ToString()}, {'T', ReversalTransaction}, {'F', reversal_data}};

            var isSuccess = ExecuteSafeTransaction(ReversalTransaction, orderId, fields, out var outFields, out _,
                out error_msg);

            if (outFields != null)
            {
                receipt = outFields.ContainsKey('t') ? outFields['t'] : null;
                return isSuccess;
            }

            receipt = null;
            return isSuccess;
        }

        /// <summary>
        /// Returns true in two cases: a successful reply whose transaction code matches, or any
        /// reply to a repeat request. Other complete frames are discarded and waiting continues. A
        /// timeout or exception gives false with null out_fields and tid.
        /// </summary>
        private static bool Send(string transaction, Dictionary<char, string> fields, out Dictionary<char, string> out_fields,
            out string tid, out string error_msg, DateTime operationDateTime)
        {
            Socket socket = null;
            SerialPort serialPort = null;
            try
            {
                // operationDateTime becomes the request's header time; ExecuteSafeTransaction
                // passes the same value so a saved record can match the terminal's reply later.
                var message = new Models.Message(operationDateTime, fields);

                var bytes = message.GetBytes();
                // Logs the frame with control bytes shown as tags; see GetString.
                PluginContext.Log.Info(GetString(bytes));
                if (Properties.Settings.Default.ethernet)
                {
                    socket = new Socket(SocketType.Stream, ProtocolType.Tcp);//Создаем сокет
                    socket.Connect(IPAddress.Parse(Properties.Settings.Default.server), Properties.Settings.Default.port);
                    PluginContext.Log.Info("Connected to " + Properties.Settings.Default.server);
                    socket.Send(bytes);
                }
                else
                {
                    serialPort = new SerialPort
                    {
                        DataBits = 8,
                        BaudRate = 9600,
                        Parity = Parity.None, //EPARITY_NONE,
                        StopBits = StopBits.One, //0
                        PortName = Properties.Settings.Default.com
                    };

                    serialPort.Open();
                    // Clears bytes left from an earlier exchange, so they aren't read as this
                    // reply.
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    PluginContext.Log.Info("Connected to " + Properties.Settings.Default.com);
                    serialPort.Write(bytes, 0, bytes.Length);
                }
                // The timeout counts from after the request is written.
                var datetime = DateTime.Now;
                var responseBytes = new List<byte>();
                while (DateTime.Now.Subtract(datetime).TotalSeconds < Properties.Settings.Default.timeOutSeconds)
                {
                    //ищем в буфере ответ
                    var bytesReceived = new byte[10000];
                    var count = 0;
                    if (Properties.Settings.Default.ethernet)
                    {
                        // Waits for an answer a second at a time, so a silent terminal can't hold
                        // this call beyond timeOutSeconds.
                        if (!socket.Poll(1000000, SelectMode.SelectRead)) continue;
                        count = socket.Receive(bytesReceived);
                        // Nothing read means the terminal closed the connection: no answer can come.
                        if (count == 0) break;
                    }
                    else
                    {
                        // Reads only what is already buffered. When nothing has arrived, count
                        // stays 0 and the outer loop checks again.
                        while (serialPort.BytesToRead > 0)
                        {
                            // Each read lands after the bytes already read in this pass, so
                            // nothing of the frame is dropped or overwritten.
                            count += serialPort.Read(bytesReceived, count, bytesReceived.Length - count);
                        }
                    }

                    if (count <= 0) continue;
                    // Bytes accumulate across passes because a frame can arrive in several pieces.
                    responseBytes.AddRange(bytesReceived.Take(count));
                    // A frame counts as complete only when the last byte received is ETX.
                    if (responseBytes.Last() != Models.Message.ETX) continue;
                    PluginContext.Log.Info(GetString(responseBytes.ToArray()));
                    var response = Models.Message.FromBytes(responseBytes.ToArray());
                    // Overwrites the reply's time with the request's, so the acknowledgement built
                    // from this header carries it.
                    response.Header.DateTime = operationDateTime;
                    // Set before the checks below, so callers see the reply fields even when false
                    // is returned.
                    out_fields = response.Body.Fields.ToDictionary(a => a.Key, b => b.Value);
                    tid = response.Header.TerminalId;

                    PluginContext.Log.InfoFormat("Terminal id {0}, Success {1}, ErrorCode {2}", response.Header.TerminalId,
                        response.Success, response.ErrorCode);

                    // Rejects any reply whose protocol type isn't "B0", whatever its result.
                    if (response.Header.ProtocolType != "B0")
                    {
                        error_msg = "Protocol error. Please contact with GPE.";
                        return false;
                    }

                    // A repeat request skips this check, because the repeated reply carries the
                    // earlier transaction's result, which RepeatLastMessage reads from 'R'.
                    if (message.Transaction != RepeatLastTransaction && !response.Success)
                    {
                        error_msg = Models.ErrorsDictionary.GetErrorMessageByCode(response.ErrorCode);

                        // For these three codes the call blocks 30 seconds before returning, which
                        // delays any retry by the caller.
                        if (response.ErrorCode == "056" || response.ErrorCode == "061" || response.ErrorCode == "062")
                            Thread.Sleep(30000);
                        return false;
                    }

                    // && binds tighter than ||: a repeat request is accepted outright; otherwise
                    // the reply must succeed and carry the same transaction code.
                    if (message.Transaction == RepeatLastTransaction || response.Success && response.Transaction == transaction)
                    {
                        // The acknowledgement is the reply's header with its body emptied.
                        response.Body.Fields.Clear();
                        var ackBody = response.GetBytes();
                        PluginContext.Log.Info(GetString(ackBody));

                        if (Properties.Settings.Default.ethernet)
                        {
                            socket.Send(ackBody);
                        }
                        else
                        {
                            serialPort.Write(ackBody, 0, ackBody.Length);
                        }
                        error_msg = "";
                        return true;
                    }
                    // A frame for another transaction is dropped and the wait goes on for the
                    // matching one.
                    responseBytes.Clear();
                }
                PluginContext.Log.Info("Timeout");
                out_fields = null;
                tid = null;
                error_msg = "Timeout error";
                return false;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GlobalPayMessageManager.Send() :: Error : " + ex.Message);
                tid = null;
                out_fields = null;
                error_msg = ex.Message;
                return false;
            }
            finally
            {
                if (Properties.Settings.Default.ethernet)
                {
                    socket?.Close();
                }
                else
                {

                    if (serialPort != null && serialPort.IsOpen)
                    {
                        serialPort.DiscardInBuffer();
                        serialPort.DiscardOutBuffer();
                        serialPort.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Decodes with the configured encoding for logging. STX, ETX and FS become tags and SPC
        /// becomes a space. Example: STX 'A' FS 'B' ETX gives "&lt;STX&gt;A&lt;FS&gt;B&lt;ETX&gt;".
        /// </summary>
        private static string GetString(byte[] res)
        {
            var str = Encoding.GetEncoding(Properties.Settings.Default.encoding).GetString(res);
            var retStr = string.Empty;
            foreach (var c in str)
            {
                switch (c)
                {
                    case (char)Models.Message.STX:
                        retStr += "<STX>";
                        break;
                    case (char)Models.Message.ETX:
                        retStr += "<ETX>";
                        break;
                    case (char)Models.Message.FS:
                        retStr += "<FS>";
                        break;
                    case (char)Models.Message.SPC:
                        retStr += " ";
                        break;
                    default:
                        retStr += c;
                        break;
                }
            }
            return retStr;
        }

        /// <summary>
        /// Queries the terminal's last transaction, whose reply the terminal repeats in outFields.
        /// transactionSuccess is true only when 'R' parses as an integer of 10 or less. A missing or
        /// non-numeric 'R' gives false.
        /// </summary>
        internal static bool RepeatLastMessage(out string transactionType, out string transactionTime,
            out bool transactionSuccess, out string error_msg, DateTime operationDateTime,
            out Dictionary<char, string> outFields, out string tid)
        {
            var fields = new Dictionary<char, string>
            {
                {'T', RepeatLastTransaction}
            };
            var isSuccess = Send(RepeatLastTransaction, fields, out outFields, out tid,
                out error_msg, operationDateTime);

            if (outFields != null)
            {
                // 'n' is compared as text with the stored record's yyMMddHHmmss time, so both must
                // use the same format.
                transactionTime = outFields.ContainsKey('n') ? outFields['n'] : null;
                transactionType = outFields.ContainsKey('T') ? outFields['T'] : null;
                var responseCodefields = outFields.ContainsKey('R') ? outFields['R'] : null;
                transactionSuccess = false;
                if (int.TryParse(responseCodefields, out var responseCode))
                {
                    transactionSuccess = responseCode <= 10;
                    return isSuccess;
                }
            }
            else
            {
                transactionTime = null;
                transactionType = null;
                transactionSuccess = false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Before sending, checks whether a transaction of the same type that was interrupted earlier
        /// already went through. It does, only when type, time and order id all match the terminal's
        /// last transaction and that transaction succeeded. In that case no new request is sent and
        /// outFields holds the terminal's repeated reply to that transaction.
        /// </summary>
        internal static bool ExecuteSafeTransaction(string transactionType, string orderId,
            Dictionary<char, string> fields, out Dictionary<char, string> outFields, out string tid,
            out string error_msg, DateTime? operationDateTime = null)
        {
            // Callers use outFields and tid even when the check below fails before anything is
            // sent.
            outFields = null;
            tid = "";
            bool isOperationSuccess;

            if (operationDateTime == null)
            {
                operationDateTime = DateTime.Now;
            }

            // At most one stored record exists, written by SaveTransactionToDB below.
            var transactionState = TransactionStateHelpers.GetTransactionFromDB();

            // Conditions run left to right. The repeat request is sent only when a record of the
            // same type exists. A failed query, or a mismatch in type, time or order, falls
            // through to a fresh Send.
            if (transactionState != null
                && transactionState.Type == transactionType
                && RepeatLastMessage(out var lastTransactionType, out var lastTransactionTime, out var lastTransactionSuccess, out error_msg, operationDateTime.Value, out var lastFields, out var lastTid)
                && transactionState.Type == lastTransactionType
                && transactionState.DateTime == lastTransactionTime
                && transactionState.OrderId == orderId
                && lastTransactionSuccess)
            {
                isOperationSuccess = true;
                outFields = lastFields;
                tid = lastTid;
                operationDateTime = DateTime.ParseExact(transactionState.DateTime, "yyMMddHHmmss", CultureInfo.InvariantCulture);
            }
            else
            {
                isOperationSuccess = Send(transactionType, fields, out outFields,
                    out tid, out error_msg, operationDateTime.Value);
            }

            // Any success, recovered or new, clears the record so a later call won't match it.
            if (isOperationSuccess)
            {
                TransactionStateHelpers.DeleteTransactionFromDB();
            }
            else if (outFields == null)
            {
                TransactionStateHelpers.SaveTransactionToDB(tid, operationDateTime.Value, transactionType, orderId);
            }

            return isOperationSuccess;
        }
    }
}
