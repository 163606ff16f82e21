/*
 * Lets Json.NET read a JSON object into a concrete subclass of T. ReadJson loads the object, a
 * subclass's Create picks the instance from the loaded JSON, and the serializer then fills in that
 * instance's properties. Writing is not supported.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Midanix.Plus.Util
{
    public abstract class AbstractJsonConverter<T> : JsonConverter
    {
        protected abstract T Create(Type objectType, JObject jObject);
        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);
            T target = Create(objectType, jObject);
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Only deserialization is supported.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the named property as an int only when it exists with the expected token type; a
        /// missing or differently typed property yields 0.
        /// </summary>
        protected static int GetType(JObject jObject, string name, JTokenType type)
        {
            JToken token;
            if (jObject.TryGetValue(name, out token)
                && token.Type == type)
            {
                return (int)jObject.Property(name).Value;
            }
            return default(int);
        }
    }
}
