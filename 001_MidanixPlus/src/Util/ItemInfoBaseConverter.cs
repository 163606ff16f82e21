/*
 * Lets Json.NET deserialize an ItemInfoBase by reading the integer "type" property to choose a
 * FileItem or DirectoryItem, which the base converter then fills in.
 */
using System;
using Midanix.Plus.Models.Core;
using Newtonsoft.Json.Linq;

namespace Midanix.Plus.Util
{
    public class ItemInfoBaseConverter : AbstractJsonConverter<ItemInfoBase>
    {
        protected override ItemInfoBase Create(Type objectType, JObject jObject)
        {
            ItemInfoType type = (ItemInfoType)ItemInfoBaseConverter.GetType(jObject, "type", JTokenType.Integer);
            switch (type)
            {
                case ItemInfoType.File:
                    return new FileItem();
                case ItemInfoType.Directory:
                    return new DirectoryItem();
            }
            // Any value other than the two cases throws; a missing or non-integer "type" is read
            // as 0 before the switch.
            throw new InvalidOperationException();
        }
    }
}
