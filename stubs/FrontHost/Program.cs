// Stand-in for the host application, not the host itself: an example host that sets up the
// plug-in API's host services, creates the real GlobalPayPlugin and calls it as the host does,
// one command a line from standard input.
// Usage: FrontHost.exe [--shift-hours H]   (the cafe session was opened H hours ago; default 0)
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api;
using Resto.Front.Api.GlobalPayEU;
using Resto.Front.Api.Host;

namespace FrontHost
{
    internal static class Program
    {
        private const string Commands = "Commands: pay SUM, silent SUM, cancel N, return N, close, menu K, quit";

        private static void Main(string[] args)
        {
            var operations = new OperationService();
            var notifications = new NotificationService();
            var shiftOption = Array.IndexOf(args, "--shift-hours");
            if (shiftOption >= 0)
                operations.CafeSession.OpenTime = DateTime.Now.AddHours(-double.Parse(args[shiftOption + 1], CultureInfo.InvariantCulture));
            PluginContext.Log = new TextLog(Console.Out);
            PluginContext.Operations = operations;
            PluginContext.Notifications = notifications;
            PluginContext.Integration = new IntegrationService();
            var printer = new TextReceiptPrinter(Console.Out);
            var viewManager = new TextViewManager(Console.In, Console.Out);

            var plugin = new GlobalPayPlugin();
            var processor = operations.PaymentSystems[0];
            Console.WriteLine("Payment system registered: " + processor.PaymentSystemName);
            for (var k = 0; k < operations.PluginMenuButtons.Count; k++)
                Console.WriteLine($"Plug-in menu button {k + 1}: {operations.PluginMenuButtons[k].Caption}");
            Console.WriteLine(Commands);

            var paymentTypeId = Guid.NewGuid();
            var payments = new List<(decimal Sum, Guid OrderId, PaymentDataContext Context)>();
            var order = new Order();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                Console.WriteLine("> " + line);
                try
                {
                    switch (words[0])
                    {
                        case "pay":
                        case "silent":
                            var sum = decimal.Parse(words[1], CultureInfo.InvariantCulture);
                            var context = new PaymentDataContext();
                            if (words[0] == "pay")
                            {
                                processor.Pay(sum, order, new PaymentItem(), Guid.NewGuid(), operations.PointOfSale, null, operations, printer, viewManager, context);
                            }
                            else
                            {
                                context.CustomData = "{\"SilentPay\":true}";
                                if (!processor.CanPaySilently(sum, order.Id, paymentTypeId, context))
                                {
                                    Console.WriteLine("Silent payment is not allowed");
                                    break;
                                }
                                processor.PaySilently(sum, order, new PaymentItem { IsExternal = true }, Guid.NewGuid(), operations.PointOfSale, null, printer, context);
                            }
                            payments.Add((sum, order.Id, context));
                            Console.WriteLine($"Payment {payments.Count} of {sum} done; the order is closed and a new one opened");
                            order = new Order();
                            break;
                        case "cancel":
                        case "return":
                            var payment = payments[int.Parse(words[1]) - 1];
                            if (words[0] == "cancel")
                                processor.EmergencyCancelPayment(payment.Sum, payment.OrderId, paymentTypeId, Guid.NewGuid(), operations.PointOfSale, null, printer, viewManager, payment.Context);
                            else
                                processor.ReturnPayment(payment.Sum, payment.OrderId, paymentTypeId, Guid.NewGuid(), operations.PointOfSale, null, printer, viewManager, payment.Context);
                            Console.WriteLine($"Payment {words[1]}: {words[0]} done");
                            break;
                        case "close":
                            notifications.CafeSessionClosingSubject.OnNext((printer, viewManager));
                            Console.WriteLine("Cafe session closed");
                            break;
                        case "menu":
                            operations.PluginMenuButtons[int.Parse(words[1]) - 1].Callback((viewManager, printer));
                            break;
                        case "quit":
                            Stop(plugin, operations, notifications);
                            return;
                        default:
                            Console.WriteLine(Commands);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Operation failed: " + e.Message);
                }
            }
            Stop(plugin, operations, notifications);
        }

        private static void Stop(GlobalPayPlugin plugin, OperationService operations, NotificationService notifications)
        {
            plugin.Dispose();
            Console.WriteLine($"Plug-in stopped: {operations.PaymentSystems.Count} payment systems, {operations.PluginMenuButtons.Count} menu buttons, " +
                              $"session closing subscribed: {notifications.CafeSessionClosingSubject.HasObservers}");
        }
    }
}
