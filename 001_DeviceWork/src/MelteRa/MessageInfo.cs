/*
 * Represents a received message: raw payload bytes tied to the transmitter that sent them, plus an
 * optional transmit time. Payload decoding goes to the prototype that the transmitter picks from
 * its device type and version. The static overload decodes a batch and orders the results by time.
 * Serialization writes the base fields, then a presence flag and optional transmit time, then the
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using DeviceWork;

namespace MelteRa
{
    partial class NarrowbandReceiver
    {
        public sealed class MessageInfo : BaseInfo
        {
            /// <summary>
            /// Starts as an empty array and the setter rejects null, so Data is never null for
            /// CheckEmptyData or the prototype.
            /// </summary>
            private byte[] data = new byte[0];

            public MessageInfo(TransmitterInfo transmitter)
            {
                if (transmitter == null)
                    throw new ArgumentNullException("transmitter");
                Transmitter = transmitter;
            }

            public DateTime? TransmitTime { get; set; }

            public byte[] Data
            {
                get
                {
                    return data;
                }
                set
                {
                    if (value == null)
                        throw new ArgumentNullException("value");
                    data = value;
                }
            }

            public TransmitterInfo Transmitter { get; private set; }

            public static int SortByReceiveTime(MessageInfo a, MessageInfo b)
            {
                return a.ReceiveTime.CompareTo(b.ReceiveTime);
            }

            /// <summary>
            /// Returns true when every byte in the range is 0xFF, which this code treats as an
            /// unfilled area. The range must be non-empty and inside Data: offset 2 with size 3 on
            /// a 4-byte payload throws because 2+3 exceeds 4, and size 0 also throws.
            /// </summary>
            public bool CheckEmptyData(int offset, int size)
            {
                if ((offset < 0) || (size <= 0) || (offset + size > Data.Length))
                    throw new ArgumentOutOfRangeException();
                for (int i = offset; i < offset + size; i++)
                    if (Data[i] != 0xFF)
                        return false;
                return true;
            }

            public ParametrValue ReadData(NarrowbandTransmitter.DataGroup group, int index)
            {
                var prot = Transmitter.MessagePrototype;
                // Null when no known message format matches the transmitter's device type and
                // version, so such a payload cannot be decoded.
                if (prot == null)
                    throw new InvalidOperationException("prototype is empty");
                return prot.ReadData(this, group, index);
            }

            public static ParametrValue[] ReadData(IEnumerable<MessageInfo> messages, NarrowbandTransmitter.DataGroup group, int index)
            {
                if (messages == null)
                    throw new ArgumentNullException("messages");
                var result = (from m in messages select m.ReadData(@group, index)).ToList();
                // The output is ordered by each decoded value's Time, not by the order of the
                // input messages.
                result.Sort(delegate(ParametrValue a, ParametrValue b)
                {
                    return a.Time.CompareTo(b.Time);
                });
                return result.ToArray();
            }

            public override void LoadFromStream(BinaryReader reader)
            {
                base.LoadFromStream(reader);
                // The flag written by SaveToStream says whether a transmit time follows; without
                // it a null TransmitTime could not be told apart from the next field.
                if (reader.ReadBoolean())
                    TransmitTime = Utils.ReadDateTimeFromStream(reader);
                else
                    TransmitTime = null;
                Data = Utils.ReadBytesFromStream(reader);
            }

            public override void SaveToStream(BinaryWriter writer)
            {
                base.SaveToStream(writer);
                writer.Write(TransmitTime != null);
                if (TransmitTime != null)
                    Utils.WriteDateTimeToStream(writer, TransmitTime.Value);
                Utils.WriteBytesToStream(writer, Data);
            }
        }
    }
}
