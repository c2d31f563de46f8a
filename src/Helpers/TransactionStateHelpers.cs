/*
 * Persists one record of a terminal transaction whose outcome is unknown, in the host's custom
 * data under a fixed key. A save overwrites any earlier record, so at most one exists.
 * ExecuteSafeTransaction reads it before a payment, reversal or cancellation to decide whether to
 * ask the terminal for its last transaction.
 */
using Newtonsoft.Json;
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
using System.IO.Ports;
using System.Net.Sockets;
using OrderChange = Resto.Front.Api.Data.Orders.OrderChange;
using Resto.Front.Api.Attributes.JetBrains;
using Microsoft.Win32;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models;

namespace Resto.Front.Api.GlobalPayEU.Helpers
{
    class TransactionStateHelpers
    {
        private const string TransactionStateDbKey = "TransactionState";
        internal static string LastTransaction { get; set; }

        internal static TransactionState GetTransactionFromDB()
        {
            // A missing key gives null and so no record.
            var transaction = PluginContext.Operations.TryGetCustomData(TransactionStateDbKey);
            if (transaction == null)
                return null;

            // After DeleteTransactionFromDB the stored text is "null", which deserializes to null;
            // a corrupt value throws out of TryDeserialize.
            return transaction.TryDeserialize<TransactionState>();

        }
        internal static void SaveTransactionToDB(string terminalId, DateTime operationDT, string transactionCode, string orderId)
        {
            var state = new TransactionState()
            {
                DateTime = operationDT.ToString("yyMMddHHmmss"),
                TerminalId = terminalId,
                Type = transactionCode,
                OrderId = orderId
            };
            PluginContext.Operations.AddOrUpdateCustomData(TransactionStateDbKey, state.TrySerialize());
        }
        internal static void DeleteTransactionFromDB()
        {
            TransactionState transactionState = null;

            // Clears the record by storing the serialized null, the text "null", rather than
            // removing the key.
            PluginContext.Operations.AddOrUpdateCustomData(TransactionStateDbKey, transactionState.TrySerialize());

        }
    }
}
