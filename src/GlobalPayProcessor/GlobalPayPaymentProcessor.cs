/*
 * Handles card payments through the GlobalPayEU terminal for the front-office payment pipeline.
 * Pay converts the sum to minor units, calls GlobalPayMessageManager.Pay and prints the receipt.
 * It then stores the returned Data as rollback data in the payment context and records its
 * ReversalData in TransactionStateHelpers.LastTransaction. EmergencyCancelPayment and
 * ReturnPayment read that rollback data back. A return first tries a reversal when this order's
 * payment is the last one recorded, or when none is recorded, and otherwise sends a cancellation
 * built from CancellationData. Silent payment depends on a SilentPay flag in the context's custom
 * data.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.GlobalPayEU.GlobalPay;
using Resto.Front.Api.GlobalPayEU.GlobalPay.Models;
using Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.Resources;
using PaymentAdditionalData = Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models.PaymentAdditionalData;

namespace Resto.Front.Api.GlobalPayEU.GlobalPayProcessor
{
    public sealed class GlobalPayPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        #region Fields

        /// <summary>
        /// Used by IsTillShiftTimeExceeded with &gt;=, so a session open exactly 24 hours already
        /// counts as exceeded.
        /// </summary>
        private const int DurationInHours = 24;

        #endregion

        #region Methods

        // PAYMENT

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            Extentions.Debug(PluginContext.Log, "CanPaySilently :: started.");

            // Stays false on every failure path, so missing or unreadable custom data disables
            // silent payment instead of throwing.
            var canPaySilently = false;

            try
            {
                var additionalData = context.GetCustomData()?.TryDeserialize<PaymentAdditionalData>();
                if (additionalData == null)
                {
                    // Caught just below, so this only logs the reason and leads to a false result.
                    throw new Exception("PaymentAdditionalData doesn't exist.");
                }

                Extentions.Debug(PluginContext.Log, "CanPaySilently :: PaymentAdditionalData exist.");
                canPaySilently = additionalData.SilentPay;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("CanPaySilently :: " + ex.Message, ex);
            }

            Extentions.Debug(PluginContext.Log, $"CanPaySilently :: finished with result {canPaySilently}");
            return canPaySilently;
        }

        #endregion

        public string PaymentSystemKey => "GlobalPayEU";
        public string PaymentSystemName => "GlobalPayEU";

        /// <summary>
        /// Returning null gives the remoting proxy an unlimited lease, so the host is never
        /// disconnected from this object while it holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region API Methods

        // PAYMENT

        private void IsTillShiftTimeExceeded()
        {
            // Only the first point of sale of the host terminal is checked, and its cafe session's
            // OpenTime is compared to the local clock.
            var pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault();
            var cafeSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(pointOfSale.CashRegister);
            // Example: a session opened at 09:00 yesterday and checked at 09:00 today gives
            // exactly 24h, so the check throws.
            if (DateTime.Now - cafeSession.OpenTime >= new TimeSpan(DurationInHours, 0, 0))
            {
                PluginContext.Log.Info("CheckTillShiftTimeExceeded :: " + Resource.TimeTillShiftExceededMessage);
                // The method signals by throwing. Pay passes this exception on unchanged, while
                // ReturnPayment's reversal attempt swallows it and falls back to cancellation.
                throw new PaymentActionFailedException(Resource.TimeTillShiftExceededMessage);
            }
        }

        public void CollectData(
            Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotImplementedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Dispose()
        {
        }

        #endregion

        #region Methods

        // PAYMENT

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("Emergency Return sum " + sum);

                // The cast truncates toward zero, so 12.34 becomes 1234 and 12.345 also becomes
                // 1234.
                int sumint = (int)(sum * 100);
                // This is the Data that Pay stored with SetRollbackData, and the reversal needs
                // its ReversalData.
                var rollbackData = context.GetRollbackData<GlobalPay.Models.Data>();
                // For a null orderId, Nullable<Guid>.ToString yields an empty string, which is
                // passed as the reference.
                var result = GlobalPayMessageManager.Reversal(sumint, orderId.ToString(), rollbackData.ReversalData, out var receipt, out var errorMessage);

                // The receipt is printed before the result is checked, so a slip also comes out
                // for a failed reversal.
                if (receipt != null)
                {
                    PrintHelpers.PrintReceipt(printer, receipt);
                }

                if (!result)
                {
                    throw new PaymentActionFailedException(errorMessage);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Every exception, including the one thrown just above, is logged in full and
                // rewrapped with only its message kept.
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // This runs before any terminal call, so no charge is attempted in a session older
                // than DurationInHours.
                IsTillShiftTimeExceeded();

                PluginContext.Log.Info("Pay sum " + sum);
                int sumint = (int)(sum * 100);
                // order.Id is sent as the transaction reference, and the amount is truncated to
                // minor units just as in the reversal.
                var result = GlobalPayMessageManager.Pay(sumint, order.Id.ToString(), out var rollbackData, out var errorMessage);

                // The receipt is printed before the result check, so a failed transaction still
                // produces its slip.
                if (rollbackData?.Receipt != null)
                {
                    PrintHelpers.PrintReceipt(printer, rollbackData);
                }

                if (!result)
                {
                    throw new PaymentActionFailedException(errorMessage);
                }

                if (rollbackData != null)
                {
                    PluginContext.Log.InfoFormat(
                        "Reversal_data {0}, cancellation_data {1}, receipt {2} ", rollbackData.ReversalData,
                        rollbackData.CancellationData, rollbackData.Receipt);
                    // ReturnPayment compares against this value to decide whether a reversal can
                    // still be tried for an order.
                    TransactionStateHelpers.LastTransaction = rollbackData.ReversalData;
                    // Without this, a later return or emergency cancel would find no reversal or
                    // cancellation data.
                    context.SetRollbackData(rollbackData);
                }
            }
            catch (PaymentActionFailedException)
            {
                // This keeps the terminal's or the shift check's message, while any other
                // exception becomes the generic "Transaction failed".
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException("Transaction failed");
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            Extentions.Debug(PluginContext.Log, "PaySilently :: started.");

            try
            {
                var additionalData = context.GetCustomData()?.TryDeserialize<PaymentAdditionalData>();
                if (additionalData == null)
                {
                    throw new Exception("PaymentAdditionalData does't exist.");
                }
                Extentions.Debug(PluginContext.Log, additionalData);

                // External не нужно оплачивать по второму разу
                if (paymentItem.IsExternal && !paymentItem.IsProcessedExternally)
                {
                    // Pay does not use the operation service or view manager, so nulls are passed
                    // for them. Items that are not external return here without contacting the
                    // terminal.
                    Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, null, printer, null, context);
                }

                return;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, missing custom data among them, fails the silent payment too,
                // so it never counts as done without a charge.
                PluginContext.Log.Error("PaySilently :: " + ex.Message, ex);
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                Extentions.Debug(PluginContext.Log, "PaySilently :: finished.");
            }
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // This reads back the Data that Pay saved for this payment.
            var rollbackData = context.GetRollbackData<GlobalPay.Models.Data>();
            // The reversal is tried only when this payment's ReversalData equals the last recorded
            // one, or when nothing has been recorded.
            if (TransactionStateHelpers.LastTransaction == null || TransactionStateHelpers.LastTransaction == rollbackData.ReversalData)
            {
                try
                {
                    IsTillShiftTimeExceeded();
                    // On success the method returns here. Any failure, including the shift check,
                    // is swallowed and falls through to a cancellation, even though
                    // EmergencyCancelPayment may already have printed a receipt.
                    EmergencyCancelPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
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
                // The ";;" marks an empty field. The cashier's number is zero-padded to nine
                // digits and inserted into every such field; for example, "A;;B" with 123 becomes
                // "A;000000123;B".
                if (rollbackData.CancellationData.Contains(";;"))
                {
                    // Cancelling the dialog gives a result that is not a NumberInputDialogResult,
                    // so "Input cancelled" is thrown and then rewrapped below.
                    var cancellationNumber = (viewManager.ShowInputDialog("Input sequence number", InputDialogTypes.Number) as
                                                  NumberInputDialogResult)
                                              ?? throw new PaymentActionFailedException("Input cancelled");
                    rollbackData.CancellationData = rollbackData.CancellationData.Replace(";;", $";{cancellationNumber.Number.ToString().PadLeft(9, '0')};");
                }
                var result = GlobalPayMessageManager.Cancel(sumint, orderId.ToString(), rollbackData.CancellationData, out var receipt, out var errorMessage);

                if (receipt != null)
                {
                    PrintHelpers.PrintReceipt(printer, receipt);
                }

                if (!result)
                {
                    throw new PaymentActionFailedException(errorMessage);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Failures of the cancellation path, including the cancelled dialog, reach the
                // caller as PaymentActionFailedException carrying only the original message.
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        #endregion
    }
}
