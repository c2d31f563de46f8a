using System;
using System.Text.RegularExpressions;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.GlobalPayEU.Helpers;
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
            Assert.Throws<PaymentActionFailedException>(() => Pay(1m));

            var context = Pay(2m);

            Assert.Contains("AMOUNT 2.00", context.GetRollbackData<RollbackData>().Receipt);
            Assert.Equal("null", Operations.CustomData["TransactionState"]);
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
            Assert.Contains(";;", data.CancellationData);

            Assert.Equal("Input cancelled", Assert.Throws<PaymentActionFailedException>(() => Return(3m, older)).Message);

            var sequenceNumber = long.Parse(Regex.Match(data.Receipt, "SEQ NO ([0-9]+)").Groups[1].Value);
            Return(3m, older, sequenceNumber.ToString());
            Assert.Matches($"CANCELLATION{NewLine}AMOUNT 3.00(.|\n)*APPROVED", Slips.ToString());
        }

        [Fact]
        public void SilentPaymentIsRefusedWithoutReadableCustomData()
        {
            Assert.False(Processor.CanPaySilently(1m, null, Guid.NewGuid(), new PaymentDataContext()));
            Assert.False(Processor.CanPaySilently(1m, null, Guid.NewGuid(), new PaymentDataContext { CustomData = "not json" }));
        }

        [Fact]
        public void AFailureWhileClosingTheDayIsLoggedAndNeverBlocksTheSessionFromClosing()
        {
            Notifications.CafeSessionClosingSubject.OnNext((new BrokenPrinter(), null));

            Assert.Contains("ERROR System.InvalidOperationException: out of paper", Log.ToString());
        }

        private sealed class BrokenPrinter : IReceiptPrinter
        {
            public void Print(ReceiptSlip slip) => throw new InvalidOperationException("out of paper");
        }
    }
}
