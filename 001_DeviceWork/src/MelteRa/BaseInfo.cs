/*
 * Abstract base for records received from the radio receiver, holding a signal strength and a
 * receive time. Its binary format is extended by subclasses, which call the base load or save
 * first and then handle their own fields, so reading must follow the same order as writing.
 */
using System;
using System.IO;

namespace MelteRa
{
    partial class NarrowbandReceiver
    {
        public abstract class BaseInfo
        {
            private int rssi;

            public int RSSI
            {
                get
                {
                    return rssi;
                }
                set
                {
                    // Only the Int16 range (-32768..32767) is accepted, matching the two-byte RSSI
                    // the receiver sends, although the value is kept and serialized as a 32-bit
                    // int.
                    if ((value < Int16.MinValue) || (value > Int16.MaxValue))
                        throw new ArgumentOutOfRangeException("value");
                    rssi = value;
                }
            }

            public DateTime ReceiveTime { get; set; }

            protected BaseInfo()
            {
                ReceiveTime = DateTime.Now;
            }

            public virtual void LoadFromStream(BinaryReader reader)
            {
                RSSI = reader.ReadInt32();
                ReceiveTime = DeviceWork.Utils.ReadDateTimeFromStream(reader);
            }

            public virtual void SaveToStream(BinaryWriter writer)
            {
                writer.Write(RSSI);
                DeviceWork.Utils.WriteDateTimeToStream(writer, ReceiveTime);
            }
        }
    }
}
