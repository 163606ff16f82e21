/*
 * Holds reassembly state for one SMS image: PackageMonitorList for the package indexes seen and
 * Content for the rebuilt bytes. Both start null, and callers set them.
 */
using System.Collections.Generic;

namespace Midanix.Plus.Models.Protocol
{
    /// <summary>
    /// 短信图片解包数据存储类，此类的构造实例由宿主程序创建。
    /// </summary>
    public class SMSImageMessageTracker
    {
        /// <summary>
        /// 接收到的短信图片包存在这个集合里。
        /// </summary>
        public List<int> PackageMonitorList
        {
            get;
            set;
        }
        /// <summary>
        /// 拆包还原之后的短信图片二进制数据
        /// </summary>
        public byte[] Content
        {
            get;
            set;
        }
    }
}
