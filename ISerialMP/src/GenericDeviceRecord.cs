/*
 * Abstract base for platform device records: it stamps UTC creation time, holds the port type and
 * an optional caller-attached object, and makes each subclass build its own ISerial port; Update
 * only refreshes the timestamp.
 */
using System;
using System.Runtime.CompilerServices;

namespace ISerialMP
{
    public abstract class GenericDeviceRecord
    {
        public DateTime TimeStamp { get; protected set; } = DateTime.UtcNow;
        public object? SpecialObject { get; set; }
        public IType IType { get; protected set; } //This is the mapping to the Port enumeration

        protected GenericDeviceRecord(IType type)
        {
            IType = type;
        }

        public virtual void Update()
        {
            TimeStamp = DateTime.UtcNow;
        }
        public abstract ISerial MakePort();
    }
}
