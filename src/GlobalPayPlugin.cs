/*
 * Plugin entry point. It registers the payment processor and subscribes to cafe session closing so
 * the terminal's day is closed with it. It also adds two plugins-menu buttons: one closes the
 * terminal session by hand, the other starts a configured program. Each registration's disposable
 * is pushed onto a stack, and Dispose pops them in reverse order. Closing prints the terminal's
 * totals receipt line by line on the printer the host supplies.
 */
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Attributes;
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
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using OrderChange = Resto.Front.Api.Data.Orders.OrderChange;
using Resto.Front.Api.Attributes.JetBrains;
using Microsoft.Win32;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models;

namespace Resto.Front.Api.GlobalPayEU
{
    [PluginLicenseModuleId(21024008)]
    public class GlobalPayPlugin : IFrontPlugin
    {

        /// <summary>
        /// Identifies this cash register to the terminal; BodyType writes it into the 'X' field.
        /// </summary>
        public const string EcrName = "Talrodex"; //екр назва
        /// <summary>
        /// Read once from the host application when the class is initialized.
        /// </summary>
        public static readonly string EcrVersion = PluginContext.Integration.GetApplicationVersion();//екр версія
        public const string GpeEcrProtocolRevision = "13.14";

        public GlobalPayPlugin()
        {
            var processor = new GlobalPayProcessor.GlobalPayPaymentProcessor();

            _subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info("GlobalPayPlugin Payment Type Initialization started.");
            // An exception stops the remaining registrations. Those already pushed stay on the
            // stack and are released by Dispose.
            try
            {
                _subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(processor));
                _subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));
                _subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Global pay - close session",
                    p => CafeSessionClosing((p.Item2, p.Item1))));
                _subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(Resto.Front.Api.GlobalPayEU.Properties.Settings.Default.button_text, p => Start()));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void Dispose()
        {
            while (_subscriptions.Count > 0)
                _subscriptions.Pop().Dispose();
        }

        private void Start()
        {
            try
            {
                var startInfo = new ProcessStartInfo(Resto.Front.Api.GlobalPayEU.Properties.Settings.Default.button_process);
                // Disposing the Process object releases only its handle; the started program keeps
                // running.
                using (var process = new Process { StartInfo = startInfo })
                    process.Start();
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(exc.ToString());
            }
        }

        private void CafeSessionClosing((IReceiptPrinter printer, IViewManager viewManager) p)
        {
            try
            {

                // The error message is discarded, and nothing is printed on failure.
                if (GlobalPayMessageManager.CloseSession(out var receipt, out _))
                {
                    if (receipt != null)
                    {
                        PluginContext.Log.Info(receipt);

                        var e = new XElement("doc");
                        // RemoveEmptyEntries drops blank lines, including the empty piece between
                        // '\r' and '\n'. Unlike PrintHelpers, marker lines are printed as plain
                        // text.
                        var lines = receipt.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var line in lines)
                            e.Add(new XElement("left", line));

                        p.printer.Print(new ReceiptSlip
                        {
                            Doc = e
                        });

                    }
                }
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(exc.ToString());
            }
        }

        private readonly Stack<IDisposable> _subscriptions;
    }
}
