/*
 * Base for binary messages: subclasses override ToBytes to produce their payload, and the base
 * version throws NotSupportedException.
 */
using System;

namespace Midanix.Plus.Models.Protocol
{
    public class DataMessage : Message
    {
        protected DataMessage(MessageType msgType)
            : base(msgType)
        {
        }

        public virtual byte[] ToBytes()
        {
            throw new NotSupportedException();
        }
    }
}
