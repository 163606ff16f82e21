/*
 * Builds the text of a version 2 QR payload: one "key:value" line per field, each ending in a
 * newline, after which every character is XORed with 43.
 */
using Midanix.Plus.Foundation.Util;
using System;
using System.Linq;
using System.Text;

namespace Midanix.Plus.Models.QR.v2
{
    /// <summary>
    /// QRCode 显示内容格式
    /// </summary>
    public class QRInfo
    {
        private readonly string random;
        private readonly string name;
        private readonly string hotspotName;
        private readonly string ipAddresses;
        private readonly string seed1;
        private readonly string seed2;

        public QRInfo(string random, string name, string hotspotName, string ipAddresses, string seed1, string seed2)
        {
            Conditions.CheckString(random);
            Conditions.CheckString(name);
            Conditions.CheckNotNull(ipAddresses);
            Conditions.CheckNotNull(seed2);
            this.random = random;
            this.name = name;
            this.hotspotName = hotspotName;
            this.ipAddresses = ipAddresses;
            this.seed1 = seed1;
            this.seed2 = seed2;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("v:2").Append('\n');
            builder.Append(String.Format("r:{0}", random)).Append('\n');
            builder.Append(String.Format("n:{0}", name)).Append('\n');
            // hotspotName and seed1 are optional; when null, their "hn:" and "s1:" lines are left
            // out entirely.
            if (hotspotName != null)
            {
                builder.Append(String.Format("hn:{0}", hotspotName)).Append('\n');
            }
            builder.Append(String.Format("ip:{0}", ipAddresses)).Append('\n');
            if (seed1 != null)
            {
                // Each seed is turned into bytes with ISO-8859-1, one byte per char for chars up
                // to U+00FF, and then Base64-encoded.
                builder.Append(String.Format("s1:{0}", Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(seed1)))).Append('\n');
            }
            builder.Append(String.Format("s2:{0}", Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(seed2)))).Append('\n');
            // XOR with 43 works per char and undoes itself, so applying it again restores the
            // lines. For example, 'v' becomes ']' and '\n' becomes '!'.
            return new string(builder.ToString().Select(c => (char)(c ^ 43)).ToArray());
        }
    }
}
