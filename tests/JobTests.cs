using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.GlobalPayEU.Resources;
using Resto.Front.Api.Host;
using Xunit;
using RollbackData = Resto.Front.Api.GlobalPayEU.GlobalPay.Models.Data;

namespace Resto.Front.Api.GlobalPayEU.Tests
{
    /// <summary>
    /// One test for each job of shared/jobs.md that runs here.
    /// </summary>
    public class JobTests : PluginHost
    {
        [Fact]
        public void StartRegistersThePaymentSystemTheSessionClosingAndTwoButtonsAndDisposeReleasesThem()
        {
            Assert.Equal("GlobalPayEU", Processor.PaymentSystemKey);
            Assert.True(Notifications.CafeSessionClosingSubject.HasObservers);
            Assert.Equal(new[] { "Global pay - close session", "Start the test program" }, Operations.PluginMenuButtons.Select(b => b.Caption));

            // Dispose must undo every registration made at start, leaving no payment system, no
            // session-closing observer and no menu button.
            Plugin.Dispose();

            Assert.Empty(Operations.PaymentSystems);
            Assert.False(Notifications.CafeSessionClosingSubject.HasObservers);
            Assert.Empty(Operations.PluginMenuButtons);
        }

        [Fact]
        public void PaySellsTheSumInMinorUnitsPrintsTheSlipAndKeepsTheRollbackData()
        {
            var data = Pay(12.50m).GetRollbackData<RollbackData>();

            // Reversal data is RV plus nine digits. Cancellation data joins the terminal id, four
            // digits, nine digits and today's yyMMdd with semicolons.
            Assert.Matches("^RV[0-9]{9}$", data.ReversalData);
            Assert.Matches($"^{GlobalPayTerminal.Terminal.TerminalId};[0-9]{{4}};[0-9]{{9}};{DateTime.Now:yyMMdd}$", data.CancellationData);
            Assert.Contains("AMOUNT 12.50", data.Receipt);
            var slip = Slips.ToString();
            Assert.Contains("SALE" + NewLine + "AMOUNT 12.50" + NewLine, slip);
            Assert.Contains("APPROVED" + NewLine + TextReceiptPrinter.Separator, slip);
            Assert.Contains(TextReceiptPrinter.CutMark, slip);
            Assert.DoesNotContain("${", slip);
        }

        [Fact]
        public void SilentPaymentIsAllowedByItsCustomDataAndSellsWithNoViewManager()
        {
            // Silent payment is allowed when the context's CustomData is JSON with SilentPay set
            // to true.
            var context = new PaymentDataContext { CustomData = "{\"SilentPay\":true}" };
            var order = new Order();

            Assert.True(Processor.CanPaySilently(3m, order.Id, Guid.NewGuid(), context));
            Processor.PaySilently(3m, order, new PaymentItem { IsExternal = true }, Guid.NewGuid(), Operations.PointOfSale, null, Printer, context);

            Assert.Contains("AMOUNT 3.00", context.GetRollbackData<RollbackData>().Receipt);
        }

        [Fact]
        public void EmergencyCancelReversesThePaymentAndFailsWithTheTerminalsTextWhenRefused()
        {
            var context = Pay(4m);
            Action cancel = () => Processor.EmergencyCancelPayment(4m, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Operations.PointOfSale, null, Printer, null, context);

            cancel();
            Assert.Contains("REVERSAL" + NewLine + "AMOUNT 4.00", Slips.ToString());

            // Cancelling the same payment a second time is refused by the terminal, and its
            // refusal text becomes the exception message.
            Assert.Equal("Transaction was not cancelled", Assert.Throws<PaymentActionFailedException>(cancel).Message);
        }

        [Fact]
        public void ReturnReversesTheLatestPaymentAndCancelsAnOlderOne()
        {
            var older = Pay(5m);
            var latest = Pay(6m);

            // The latest payment is reversed, while the older one is cancelled instead, as the
            // slip headings show.
            Return(6m, latest);
            Return(5m, older);

            Assert.Matches($"REVERSAL{NewLine}AMOUNT 6.00(.|\n)*APPROVED", Slips.ToString());
            Assert.Matches($"CANCELLATION{NewLine}AMOUNT 5.00(.|\n)*APPROVED", Slips.ToString());
        }

        [Fact]
        public void CloseOfDayPrintsTheTerminalsTotalsFromTheNotificationAndTheMenuButton()
        {
            // Closing first clears totals left by earlier tests on the shared terminal, so the
            // next report counts just the 2.00 sale.
            CloseDay();
            Pay(2m);

            Assert.Matches(@"SALES +1 +2\.00", CloseDay());

            // Menu button 0 closes the day again, and after the close just above the totals are
            // zero. Printed returns only the slip text added during the step.
            Assert.Matches(@"SALES +0 +0\.00", Printed(() => Operations.PluginMenuButtons[0].Callback((null, Printer))));
        }

        [Fact]
        public void TheConfiguredButtonStartsTheProgramAndLogsAFailure()
        {
            var mark = Path.Combine(Environment.CurrentDirectory, "start-program.started");
            File.Delete(mark);

            Operations.PluginMenuButtons[1].Callback((null, Printer));
            // The configured start-program.sh is expected to create the mark file; the wait allows
            // up to five seconds because the program runs on its own.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(mark), 5000));
            Assert.DoesNotContain("ERROR", Log.ToString());

            var directory = Environment.CurrentDirectory;
            // The relative program name is not found from the temp directory, so starting fails.
            // The plug-in logs the Win32Exception rather than throwing, and the finally block
            // restores the directory for later tests.
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                Operations.PluginMenuButtons[1].Callback((null, Printer));
            }
            finally
            {
                Environment.CurrentDirectory = directory;
            }
            Assert.Contains("ERROR System.ComponentModel.Win32Exception", Log.ToString());
        }

        [Fact]
        public void AnInterruptedSaleIsKeptAndCountedDoneOnTheRetryWithoutChargingAgain()
        {
            CloseDay();
            var order = new Order();
            Terminal.LoseReply = true;

            var waited = Stopwatch.StartNew();
            Assert.Equal("Timeout error", Assert.Throws<PaymentActionFailedException>(() => Pay(9.99m, order)).Message);
            // The dropped connection must be noticed at once rather than waited on for the
            // configured two-second timeout.
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(1), "the closed connection was waited on until the timeout");
            // The pending sale is saved with type 00, no terminal id and the order id, so a retry
            // for the same order can be recognised.
            Assert.Contains($"\"Type\":\"00\",\"TerminalId\":null,\"OrderId\":\"{order.Id}\"", Operations.CustomData["TransactionState"]);

            var data = Pay(9.99m, order).GetRollbackData<RollbackData>();

            // The retry finds the saved sale done, clears the state to JSON null and returns its
            // receipt. Totals of a single sale show the card was charged once.
            Assert.Equal("null", Operations.CustomData["TransactionState"]);
            Assert.Contains("AMOUNT 9.99", data.Receipt);
            Assert.Matches($"^{GlobalPayTerminal.Terminal.TerminalId};[0-9]{{4}};[0-9]{{9}};", data.CancellationData);
            Assert.NotNull(data.ReversalData);
            Assert.Matches(@"SALES +1 +9\.99", CloseDay());
        }

        [Fact]
        public void AShiftOpenForADayRefusesAPaymentAndSendsAReturnToCancellation()
        {
            var context = Pay(7m);
            Operations.CafeSession.OpenTime = DateTime.Now.AddHours(-24);

            Assert.Equal(Resource.TimeTillShiftExceededMessage, Assert.Throws<PaymentActionFailedException>(() => Pay(8m)).Message);
            Return(7m, context);

            // No 8.00 slip means the refused payment never reached the terminal, and the return
            // went straight to cancellation with no reversal attempt.
            Assert.DoesNotContain("AMOUNT 8.00", Slips.ToString());
            Assert.DoesNotContain("REVERSAL", Slips.ToString());
            Assert.Matches($"CANCELLATION{NewLine}AMOUNT 7.00(.|\n)*APPROVED", Slips.ToString());
        }
    }
}
