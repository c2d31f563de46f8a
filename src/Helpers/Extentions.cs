/*
 * Logging and JSON helpers. Both Debug overloads write at Info level only while the DebugMode
 * setting is on. The object overload adds the caller's name, file and line. TrySerialize logs a
 * failure and returns an empty string, while TryDeserialize logs and rethrows.
 */
using Newtonsoft.Json;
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
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using OrderChange = Resto.Front.Api.Data.Orders.OrderChange;
using Resto.Front.Api.Attributes.JetBrains;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using Resto.Front.Api.GlobalPayEU.Helpers;
using Resto.Front.Api.GlobalPayEU.GlobalPayProcessor.Models;

namespace Resto.Front.Api.GlobalPayEU.Helpers
{
    static class Extentions
    {
        /// <summary>
        /// The compiler fills the three caller parameters at each call site; callers pass only
        /// data.
        /// </summary>
        internal static void Debug(this ILog log, object data,
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] long lineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            if (!Resto.Front.Api.GlobalPayEU.Properties.Settings.Default.DebugMode)
                return;

            // Ignores reference loops, so objects that point back to their parents serialize
            // instead of throwing.
            var jsonSettings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
            var serializedData = JsonConvert.SerializeObject(data, jsonSettings);
            log.Info($"(DEBUG) {memberName} (file:{Path.GetFileName(filename)} , line {lineNumber}) ::\n{serializedData}");
        }

        internal static void Debug(this ILog log, string text)
        {
            if(Resto.Front.Api.GlobalPayEU.Properties.Settings.Default.DebugMode)
                log.Info("(DEBUG) " + text);
        }

        internal static string TrySerialize<TRequest>(this TRequest cls)
            where TRequest : class
        {
            // Stays empty when serialization throws. A null argument serializes to the text
            // "null", which DeleteTransactionFromDB relies on.
            var result = string.Empty;
            try
            {
                result = JsonConvert.SerializeObject(cls);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("TrySerialize :: " + ex.Message, ex);
            }
            return result;
        }
        internal static TResponse TryDeserialize<TResponse>(this string jsonString)
            where TResponse : class
        {
            try
            {
                return JsonConvert.DeserializeObject<TResponse>(jsonString);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("TryDeserialize :: " + ex.Message, ex);
                // Rethrows with the original stack, so a corrupt stored value reaches the caller,
                // such as GetTransactionFromDB.
                throw;
            }
        }
    }
}
