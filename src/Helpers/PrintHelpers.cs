/*
 * Turns terminal receipt text into a receipt slip document and prints it. Each non-empty line
 * becomes a left-aligned element, except two marker lines: one becomes a separator line of '*' and
 * the other a page cut.
 */
using Newtonsoft.Json.Linq;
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
using System.Xml.Linq;
using OrderChange = Resto.Front.Api.Data.Orders.OrderChange;
using Resto.Front.Api.Attributes.JetBrains;
using Microsoft.Win32;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models;

namespace Resto.Front.Api.GlobalPayEU.Helpers
{
    class PrintHelpers
    {
        internal static void PrintReceipt(IReceiptPrinter printer, string receipt)
        {
            PluginContext.Log.Info(receipt);
            var e = new XElement("doc");
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles either line ending
            // and drops blank lines.
            var lines = receipt.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // A marker is recognized only when it is the whole line; text around it makes it
                // print as plain text.
                if (line == "${SEPAR}")
                    e.Add(new XElement("line", "*"));
                else if (line == "${PAGE}")
                    e.Add(new XElement("pagecut"));
                else
                    e.Add(new XElement("left", line));
            }


            printer.Print(new ReceiptSlip()
            {
                Doc = e
            });
        }
        /// <summary>
        /// Prints only the Receipt text of Pay's result.
        /// </summary>
        internal static void PrintReceipt(IReceiptPrinter printer, Resto.Front.Api.GlobalPayEU.GlobalPay.Models.Data data)
        {
            PrintReceipt(printer, data.Receipt);
        }
    }
}
