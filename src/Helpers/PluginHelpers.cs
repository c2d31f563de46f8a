/*
 * Extension helpers that turn objects into JSON and back with Newtonsoft.Json, logging any
 * failure.
 */
namespace Resto.Front.Api.GlobalPayEU.Helpers {
    using Newtonsoft.Json;
    using System;

    internal static class PluginHelpers {
        /// <summary>
        /// On failure it logs and returns an empty string, so callers cannot tell this apart from
        /// an empty result.
        /// </summary>
        internal static string TrySerialize<TRequest>(this TRequest cls) where TRequest : class {
            string reqstr = string.Empty;
            try {
                reqstr = JsonConvert.SerializeObject(cls);
            }
            catch (Exception e) {
                PluginContext.Log.Error("TrySerialize :: " + e.Message, e);
            }
            return reqstr;
        }
        /// <summary>
        /// Unlike TrySerialize, this logs and then rethrows.
        /// </summary>
        internal static TResponse TryDeserialize<TResponse>(this String jsonString) where TResponse : class {
            try {
                return JsonConvert.DeserializeObject<TResponse>(jsonString);
            }
            catch (Exception e) {
                PluginContext.Log.Error("TryDeserialize :: " + e.Message, e);
                throw;
            }
        }
    }
}
