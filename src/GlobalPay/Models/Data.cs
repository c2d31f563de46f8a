/*
 * Carries what Pay extracts from the terminal's reply, holding the values a later reversal or
 * cancellation needs along with the printable receipt.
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
using System.IO.Ports;
using System.Net.Sockets;
using OrderChange = Resto.Front.Api.Data.Orders.OrderChange;
using Resto.Front.Api.Attributes.JetBrains;
using Microsoft.Win32;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models;

namespace Resto.Front.Api.GlobalPayEU.GlobalPay.Models
{
    class Data
    {

        /// <summary>
        /// Reply field 'F', passed back unchanged to Reversal; null when the reply lacks 'F'.
        /// </summary>
        public string ReversalData { get; set; }

        /// <summary>
        /// Text of the form "tid;last four card digits;'i' value;yyMMdd", passed to Cancel as field
        /// 'd'.
        /// </summary>
        public string CancellationData { get; set; }

        /// <summary>
        /// Reply field 't'; null when absent.
        /// </summary>
        public string Receipt { get; set; }
    }
}
