/*
 * Connects the host's payment pipeline to the GlobalPayEU terminal through
 * GlobalPayMessageManager, sending decimal sums as integer hundredths. Pay charges the card,
 * prints any slip the terminal returns and stores the returned Data as rollback data on the
 * payment context. The refund paths read that data back. ReturnPayment first tries a reversal
 * through EmergencyCancelPayment when the payment matches the last recorded transaction; otherwise
 * it sends a cancellation, asking the cashier for a sequence number when one is missing. Payments
 * and reversal-first returns are refused once the current cash session has been open for a full
 * day, and silent payment depends on a flag in the context's custom data.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.Resources;

namespace Resto.Front.Api.GlobalPayEU.PaymentProcessor
{
    [PublicAPI]
    public sealed class GlobalPayPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Maximum age, in hours, of the open cash session; IsTillShiftTimeExceeded blocks
        /// operations at or beyond it.
        /// </summary>
        private const int DurationInHours = 24;
        /// <summary>
        /// Key and name both return the same fixed text that identifies this payment system to the
        /// host.
        /// </summary>
        public string PaymentSystemKey
        {
            get { return "GlobalPayEU"; }
        }

        public string PaymentSystemName
        {
            get { return "GlobalPayEU"; }
        }

        /// <summary>
        /// A null lease makes this remoted object live as long as its domain, so the host's proxy
        /// to it does not expire between payments.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Throws PaymentActionFailedException when the cash session is a day old, before
                // the terminal is contacted.
                IsTillShiftTimeExceeded();

                PluginContext.Log.Info("Pay sum " + sum);
                // The sum is sent in hundredths, and the cast truncates toward zero, so 12.345
                // becomes 1234.
                var res = GlobalPayMessageManager.Pay((int)(sum * 100), out var data, out var error);
                // The slip is printed before the result is checked, so a declined transaction
                // still leaves a printed receipt.
                if (data?.receipt != null)
                {
                    PrintReceipt(printer, data);
                }
                if (!res)
                {
                    throw new PaymentActionFailedException(error);
                }

                if (data != null)
                {
                    PluginContext.Log.InfoFormat("Reversal_data {0}, cancellation_data {1}, receipt {2} ",
                        data.reversal_data, data.cancellation_data, data.receipt);
                    // Records this payment's reversal data as the most recent transaction;
                    // ReturnPayment compares against it to decide whether to try a reversal first.
                    GlobalPayMessageManager.LastTransaction = data.reversal_data;
                    // Stored on the context so EmergencyCancelPayment and ReturnPayment can read
                    // the same Data back with GetRollbackData.
                    context.SetRollbackData(data);
                }
            }
            catch (PaymentActionFailedException)
            {
                // Failures that already carry a terminal message pass through unchanged; any other
                // exception is logged and replaced with a generic message.
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException("Transaction failed");
            }
        }

        /// <summary>
        /// Turns terminal slip text into the printer's XML document: lines are split on CR and LF
        /// with blank lines dropped, the ${SEPAR} marker becomes a line of asterisks, ${PAGE}
        /// becomes a page cut, and every other line is printed left-aligned.
        /// </summary>
        private static void PrintReceipt(IReceiptPrinter printer, string receipt)
        {
            PluginContext.Log.Info(receipt);
            var slip = new XElement("doc");
            foreach (var line in receipt.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line == "${SEPAR}")
                {
                    slip.Add(new XElement("line", "*"));
                    continue;
                }
                if (line == "${PAGE}")
                {
                    slip.Add(new XElement("pagecut"));
                    continue;
                }
                slip.Add(new XElement("left", line));
            }
            printer.Print(new ReceiptSlip
            {
                Doc = slip
            });
        }

        private static void PrintReceipt(IReceiptPrinter printer, Data data)
        {
            PrintReceipt(printer, data.receipt);
        }

        /// <summary>
        /// Reverses a payment using the reversal data stored by Pay and prints any slip the
        /// terminal returns.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("Emergency Return sum " + sum);
                var sumint = (int)(sum * 100);
                var data = context.GetRollbackData<Data>();
                var res = GlobalPayMessageManager.Reversal(sumint, data.reversal_data, out var receipt, out var error);
                if (receipt != null)
                {
                    PrintReceipt(printer, receipt);
                }
                if (!res)
                {
                    throw new PaymentActionFailedException(error);
                }
            }
            catch (Exception exception)
            {
                // Every exception, including a PaymentActionFailedException from the terminal, is
                // logged and rethrown as a new PaymentActionFailedException with the same message.
                PluginContext.Log.Error(exception.ToString());
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var data = context.GetRollbackData<Data>();
            // A reversal is tried only when no transaction is recorded or when this payment is the
            // latest one recorded by Pay; otherwise the code goes straight to a cancellation.
            if (GlobalPayMessageManager.LastTransaction == null || GlobalPayMessageManager.LastTransaction == data.reversal_data)
            {
                try
                {
                    // Both the day-old session check and the reversal can throw; any such failure
                    // is swallowed below, and the return falls through to a cancellation.
                    IsTillShiftTimeExceeded();
                    EmergencyCancelPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
                    // Returning here skips the cancellation after a successful reversal.
                    return;
                }
                catch (Exception)
                {
                }
            }

            try
            {
                PluginContext.Log.Info("Return sum " + sum);
                var sumint = (int)(sum * 100);
                // A doubled separator marks a missing sequence number, which the cashier must type
                // in; cancelling the dialog fails the return.
                if (data.cancellation_data.Contains(";;"))
                {
                    var result = viewManager.ShowInputDialog("Input sequence number", InputDialogTypes.Integer) as
                        NumberInputDialogResult;
                    if (result == null)
                    {
                        throw new PaymentActionFailedException("Input cancelled");
                    }

                    // The number is zero-padded to nine digits and every ;; is replaced, so
                    // entering 42 turns a;;b into a;000000042;b.
                    data.cancellation_data = data.cancellation_data.Replace(";;", $";{result.Number.ToString().PadLeft(9, '0')};");
                }

                // Sends the cancellation in hundredths, truncated as in Pay, and prints any slip
                // before checking the result.
                var res = GlobalPayMessageManager.Cancel(sumint, data.cancellation_data, out var receipt, out var error);
                if (receipt != null)
                {
                    PrintReceipt(printer, receipt);
                }

                if (!res)
                {
                    throw new PaymentActionFailedException(error);
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Dispose()
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotImplementedException();
        }

        // Silent Payment
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            Extentions.Debug(PluginContext.Log, "PaySilently :: started.");
            try
            {
                // Silent payment needs custom data on the context; missing or undeserializable
                // data is logged below and fails the payment.
                var paymentAdditionalData = context.GetCustomData()?.TryDeserialize<PaymentAdditionalData>();
                if (paymentAdditionalData == null)
                {
                    throw new Exception("PaymentAdditionalData does't exist.");
                }
                Extentions.Debug(PluginContext.Log, paymentAdditionalData);

                // The terminal is charged only for an external item that has not yet been
                // processed externally; otherwise the method just validates the custom data and
                // returns.
                if (paymentItem.IsExternal && !paymentItem.IsProcessedExternally)
                {
                    // Null is passed for the operation service and the view manager; Pay uses
                    // neither.
                    Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, null,
                                printer, null, context);
                }
            }
            catch (PaymentActionFailedException)
            {
                // Failures raised by Pay keep their own message.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is logged and fails the silent payment too, so the host never
                // sees it as finished without a charge.
                PluginContext.Log.Error("PaySilently :: " + exception.Message, exception);
                throw new PaymentActionFailedException(exception.Message);
            }
            finally
            {
                Extentions.Debug(PluginContext.Log, "PaySilently :: finished.");
            }
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Silent payment is allowed exactly when the custom data deserializes and its SilentPay
        /// flag is true; missing data or any exception is logged and yields false.
        /// </summary>
        public Boolean CanPaySilently(Decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            Extentions.Debug(PluginContext.Log, "CanPaySilently :: started.");
            var result = false;
            try
            {
                var paymentAdditionalData = context.GetCustomData()?.TryDeserialize<PaymentAdditionalData>();
                if (paymentAdditionalData == null)
                {
                    throw new Exception("PaymentAdditionalData doesn't exist.");
                }
                Extentions.Debug(PluginContext.Log, "CanPaySilently :: PaymentAdditionalData exist.");
                result = paymentAdditionalData.SilentPay;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("CanPaySilently :: " + exception.Message, exception);
            }

            Extentions.Debug(PluginContext.Log, $"CanPaySilently :: finished with result {result}");
            return result;
        }

        public void ReturnPaymentSilently(Decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Throws PaymentActionFailedException when the cash session of the terminal's first point
        /// of sale has been open 24 hours or more; because the comparison uses &gt;=, a session
        /// opened at 09:00 the previous day is refused from 09:00 today.
        /// </summary>
        private void IsTillShiftTimeExceeded()
        {
            var pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault();
            var session = PluginContext.Operations.TryGetCafeSessionByCashRegister(pointOfSale.CashRegister);
            if ((DateTime.Now - session.OpenTime) >= new TimeSpan(DurationInHours, 0, 0))
            {
                PluginContext.Log.Info("CheckTillShiftTimeExceeded :: " + Resource.TimeTillShiftExceededMessage);
                throw new PaymentActionFailedException(Resource.TimeTillShiftExceededMessage);
            }
        }
    }
}
