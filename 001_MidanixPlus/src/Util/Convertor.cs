using System;
using Newtonsoft.Json;

namespace Midanix.Plus.Util
{
    /// <summary>
    /// JSON text to and from objects. Reading builds file list items through ItemInfoBaseConverter.
    /// </summary>
    public static class Convertor
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Null (the default) for empty or bad input.
        /// </summary>
        public static T FromJson<T>(this string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(json, new ItemInfoBaseConverter());
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                Logger.Warn(ex, "FromJson<{0}> failed", typeof(T).Name);
                return default(T);
            }
        }
    }
}
