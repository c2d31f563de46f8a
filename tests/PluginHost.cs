using System;
using System.IO;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.Properties;
using Resto.Front.Api.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.GlobalPayEU.Tests
{
    /// <summary>
    /// Starts the real plug-in on the host's stand-in services, as the host does, against one
    /// terminal stand-in on 127.0.0.1 at the tests' port.
    /// </summary>
    public abstract class PluginHost : IDisposable
    {
        protected static readonly GlobalPayTerminal.Terminal Terminal = StartTerminal();
        protected static readonly string NewLine = Environment.NewLine;

        protected readonly OperationService Operations = new OperationService();
        protected readonly NotificationService Notifications = new NotificationService();
        protected readonly StringWriter Log = new StringWriter();
        protected readonly StringWriter Slips = new StringWriter();
        protected readonly TextReceiptPrinter Printer;
        protected readonly GlobalPayPlugin Plugin;
        protected readonly IPaymentProcessor Processor;

        protected PluginHost()
        {
            PluginContext.Log = new TextLog(Log);
            PluginContext.Operations = Operations;
            PluginContext.Notifications = Notifications;
            PluginContext.Integration = new IntegrationService();
            Printer = new TextReceiptPrinter(Slips);
            Terminal.NoSequence = Terminal.LoseReply = false;
            TransactionStateHelpers.LastTransaction = null;
            Plugin = new GlobalPayPlugin();
            Processor = Operations.PaymentSystems[0];
        }

        /// <summary>
        /// The tests' own settings: the terminal stand-in on this machine at a port of their own, a
        /// short wait for a lost reply and a program of their own for the configured button.
        /// </summary>
        private static GlobalPayTerminal.Terminal StartTerminal()
        {
            Settings.Default["server"] = "127.0.0.1";
            Settings.Default["port"] = 20950;
            Settings.Default["timeOutSeconds"] = 2;
            Settings.Default["button_process"] = "start-program.sh";
            Settings.Default["button_text"] = "Start the test program";
            var terminal = new GlobalPayTerminal.Terminal(Settings.Default.port);
            terminal.Start();
            return terminal;
        }

        protected PaymentDataContext Pay(decimal sum, Order order = null, PaymentDataContext context = null)
        {
            context = context ?? new PaymentDataContext();
            Processor.Pay(sum, order ?? new Order(), new PaymentItem(), Guid.NewGuid(), Operations.PointOfSale, null, Operations, Printer, null, context);
            return context;
        }

        /// <summary>
        /// Returns a payment; the cashier answers a dialog with the given line, and an empty one
        /// cancels it.
        /// </summary>
        protected void Return(decimal sum, PaymentDataContext context, string cashierAnswer = "")
        {
            var viewManager = new TextViewManager(new StringReader(cashierAnswer), TextWriter.Null);
            Processor.ReturnPayment(sum, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Operations.PointOfSale, null, Printer, viewManager, context);
        }

        /// <summary>
        /// Closes the terminal's day through the host's notification and gives the printed report.
        /// </summary>
        protected string CloseDay()
        {
            return Printed(() => Notifications.CafeSessionClosingSubject.OnNext((Printer, null)));
        }

        protected string Printed(Action step)
        {
            var before = Slips.ToString().Length;
            step();
            return Slips.ToString().Substring(before);
        }

        public void Dispose()
        {
            Plugin.Dispose();
        }
    }
}
