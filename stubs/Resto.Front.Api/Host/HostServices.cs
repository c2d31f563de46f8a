// Stand-in for the host application's side of the plug-in API, not the host itself: the plainest
// working services that the example host (stubs/FrontHost) and the tests hand to the plug-in.
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// Keeps the registered payment systems, the plug-in menu buttons and the custom data. The
    /// host terminal has one point of sale whose cash register has an open cafe session.
    /// </summary>
    public sealed class OperationService : IOperationService
    {
        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();
        public List<(string Caption, Action<(IViewManager vm, IReceiptPrinter printer)> Callback)> PluginMenuButtons { get; } =
            new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        public Dictionary<string, string> CustomData { get; } = new Dictionary<string, string>();
        public CafeSession CafeSession { get; } = new CafeSession { OpenTime = DateTime.Now };
        public PointOfSale PointOfSale { get; } = new PointOfSale();

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            PaymentSystems.Add(paymentProcessor);
            return Disposable.Create(() => PaymentSystems.Remove(paymentProcessor));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            PluginMenuButtons.Add(button);
            return Disposable.Create(() => PluginMenuButtons.Remove(button));
        }

        public string TryGetCustomData(string key)
        {
            return CustomData.TryGetValue(key, out var value) ? value : null;
        }

        public void AddOrUpdateCustomData(string key, string value)
        {
            CustomData[key] = value;
        }

        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale()
        {
            return new IPointOfSale[] { PointOfSale };
        }

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister)
        {
            return cashRegister == PointOfSale.CashRegister ? CafeSession : null;
        }

        /// <summary>
        /// The stand-in knows no users, so no PIN authenticates.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin)
        {
            throw new Exceptions.AuthenticationException();
        }
    }

    public sealed class NotificationService : INotificationService
    {
        public Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosingSubject { get; } =
            new Subject<(IReceiptPrinter printer, IViewManager viewManager)>();

        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => CafeSessionClosingSubject;
    }

    public sealed class IntegrationService : IIntegrationService
    {
        public string GetApplicationVersion()
        {
            return typeof(IntegrationService).Assembly.GetName().Version.ToString();
        }
    }

    /// <summary>
    /// Keeps one payment's custom data, as the host hands it in, and the rollback data that the
    /// plug-in stores with the payment.
    /// </summary>
    public sealed class PaymentDataContext : IPaymentDataContext
    {
        private object rollbackData;

        public string CustomData { get; set; }

        public string GetCustomData()
        {
            return CustomData;
        }

        public T GetRollbackData<T>()
        {
            return (T)rollbackData;
        }

        public void SetRollbackData<T>(T data)
        {
            rollbackData = data;
        }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public bool IsExternal { get; set; }
        public bool IsProcessedExternally { get; set; }
    }

    public sealed class PointOfSale : IPointOfSale
    {
        public ICashRegister CashRegister { get; } = new CashRegister();
    }

    public sealed class CashRegister : ICashRegister
    {
    }

    public sealed class CafeSession : ICafeSession
    {
        public DateTime OpenTime { get; set; }
    }
}
