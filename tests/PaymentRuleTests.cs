using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.Properties;
using Resto.Front.Api.Host;
using Resto.Front.Api.UI;
using Xunit;
using RollbackData = Resto.Front.Api.GlobalPayEU.GlobalPay.Models.Data;

namespace Resto.Front.Api.GlobalPayEU.Tests
{
    /// <summary>
    /// The rules and branches that the payment jobs rest on.
    /// </summary>
    public class PaymentRuleTests : PluginHost
    {
        [Fact]
        public void ADeclinedSalePrintsItsSlipFailsWithTheTerminalsTextAndSavesNothing()
        {
            var context = new PaymentDataContext();

            Assert.Equal("The amount is not allowed", Assert.Throws<PaymentActionFailedException>(() => Pay(0m, context: context)).Message);

            Assert.Contains("DECLINED 110", Slips.ToString());
            Assert.Null(context.GetRollbackData<RollbackData>());
            Assert.Null(TransactionStateHelpers.LastTransaction);
            Assert.False(Operations.CustomData.ContainsKey("TransactionState"));
        }

        [Fact]
        public void AnInterruptedSaleOfAnotherOrderDoesNotCountAndTheNewSaleIsSent()
        {
            Terminal.LoseReply = true;
            // Each Pay call uses a new order, so the interrupted 1.00 sale belongs to a different
            // order than the 2.00 one and must not be taken as its result.
            Assert.Throws<PaymentActionFailedException>(() => Pay(1m));

            var context = Pay(2m);

            Assert.Contains("AMOUNT 2.00", context.GetRollbackData<RollbackData>().Receipt);
            Assert.Equal("null", Operations.CustomData["TransactionState"]);
        }

        [Fact]
        public void AnInterruptedSaleDoesNotCountForAReversalOfTheSameOrder()
        {
            var order = new Order();
            var first = Pay(2m, order);
            Terminal.LoseReply = true;
            Assert.Throws<PaymentActionFailedException>(() => Pay(1m, order));

            // The interrupted second sale of the order must not stand in for the first; the
            // reversal applies to the approved 2.00 payment.
            Processor.EmergencyCancelPayment(2m, order.Id, Guid.NewGuid(), Guid.NewGuid(), Operations.PointOfSale, null, Printer, null, first);

            Assert.Matches($"REVERSAL{NewLine}AMOUNT 2.00(.|\n)*APPROVED", Slips.ToString());
        }

        [Fact]
        public void ARequestThatTheTerminalNeverAnswersEndsAtTheTimeoutAndIsKept()
        {
            var silentTerminal = new TcpListener(IPAddress.Loopback, 0);
            silentTerminal.Start();
            var port = Settings.Default.port;
            Settings.Default["port"] = ((IPEndPoint)silentTerminal.LocalEndpoint).Port;
            try
            {
                var payment = Task.Run(() => Pay(1m));

                // The wait of up to ten seconds is longer than the two-second timeout set by the
                // host. The failure arrives wrapped in the task's AggregateException, hence
                // InnerException.
                Assert.True(SpinWait.SpinUntil(() => payment.IsCompleted, 10000), "the payment still waits for an answer");
                Assert.Equal("Timeout error", payment.Exception?.InnerException?.Message);
                Assert.Contains("\"Type\":\"00\"", Operations.CustomData["TransactionState"]);
            }
            finally
            {
                Settings.Default["port"] = port;
                silentTerminal.Stop();
            }
        }

        [Fact]
        public void AReturnWhoseReversalIsRefusedIsCancelledInstead()
        {
            var context = Pay(12.50m);

            Return(5m, context);

            Assert.Contains("REVERSAL" + NewLine + "AMOUNT 5.00" + NewLine + "DECLINED 070", Slips.ToString());
            Assert.Matches($"CANCELLATION{NewLine}AMOUNT 5.00(.|\n)*APPROVED", Slips.ToString());
        }

        [Fact]
        public void AMissingSequenceNumberIsAskedOfTheCashierAndACancelledDialogFails()
        {
            Terminal.NoSequence = true;
            var older = Pay(3m);
            Pay(4m);
            var data = older.GetRollbackData<RollbackData>();
            // Without a sequence number, the cancellation data has an empty part between two
            // semicolons.
            Assert.Contains(";;", data.CancellationData);

            // The older payment must be cancelled, which needs the sequence number; an empty
            // cashier answer cancels the dialog.
            Assert.Equal("Input cancelled", Assert.Throws<PaymentActionFailedException>(() => Return(3m, older)).Message);

            // The cashier types the number printed on the receipt after SEQ NO.
            var sequenceNumber = long.Parse(Regex.Match(data.Receipt, "SEQ NO ([0-9]+)").Groups[1].Value);
            Return(3m, older, sequenceNumber.ToString());
            Assert.Matches($"CANCELLATION{NewLine}AMOUNT 3.00(.|\n)*APPROVED", Slips.ToString());
        }

        [Fact]
        public void SilentPaymentIsRefusedWithoutReadableCustomData()
        {
            Assert.False(Processor.CanPaySilently(1m, null, Guid.NewGuid(), new PaymentDataContext()));
            Assert.False(Processor.CanPaySilently(1m, null, Guid.NewGuid(), new PaymentDataContext { CustomData = "not json" }));
            Assert.Throws<PaymentActionFailedException>(() => Processor.PaySilently(1m, new Order(), new PaymentItem { IsExternal = true }, Guid.NewGuid(), Operations.PointOfSale, null, Printer, new PaymentDataContext()));
        }

        [Fact]
        public void AFailureWhileClosingTheDayIsLoggedAndNeverBlocksTheSessionFromClosing()
        {
            // The broken printer throws while the close-of-day report prints; the exception is
            // logged and OnNext returns normally.
            Notifications.CafeSessionClosingSubject.OnNext((new BrokenPrinter(), null));

            Assert.Contains("ERROR System.InvalidOperationException: out of paper", Log.ToString());
        }

        private sealed class BrokenPrinter : IReceiptPrinter
        {
            public void Print(ReceiptSlip slip) => throw new InvalidOperationException("out of paper");
        }
    }
}
