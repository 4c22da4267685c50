/*
 * Models a transmitter heard by the receiver: its address, the inherited signal data and a VDI
 * device identifier from which device type and version are derived. Type and version select a
 * format key and message prototype from NarrowbandTransmitter.MESSAGE_FORMATS; MessageInfo uses
 * the prototype to decode payloads, and the format key also gives the display name. Serialization
 * appends the address and identifier after the base fields.
 */
using System;
using System.Text;
using System.IO;

namespace MelteRa
{
    partial class NarrowbandReceiver
    {
        public sealed class TransmitterInfo : BaseInfo
        {
            private byte[] deviceInfo;

            public TransmitterInfo()
            {
                // An empty identifier makes DeviceType return -1 and DeviceVersion return 0
                // instead of failing.
                deviceInfo = new byte[0];
            }

            public TransmitterInfo(uint address) : this()
            {
                Address = address;
            }

            public uint Address { get; set; }

            public byte[] DeviceInfo
            {
                get
                {
                    return deviceInfo;
                }
                set
                {
                    if (value == null)
                        throw new ArgumentNullException("value");
                    deviceInfo = value;
                }
            }

            /// <summary>
            /// The first identifier byte is the type; if it equals VDI_MAX, the second byte is
            /// added as the high byte. For example, {0x7F, 0x02, 0x05} gives 0x27F (639) and {0x03,
            /// 0x01} gives 3. Missing bytes give -1.
            /// </summary>
            public int DeviceType
            {
                get
                {
                    if (DeviceInfo.Length <= 0)
                        return -1;
                    int b = DeviceInfo[0];
                    if (b == VDI_MAX)
                    {
                        if (DeviceInfo.Length <= 1)
                            return -1;
                        b |= DeviceInfo[1] << 8;
                    }
                    return b;
                }
            }

            /// <summary>
            /// Returns the first key, in the collection's enumeration order, whose format has this
            /// device type and contains this version, or -1 when none does.
            /// </summary>
            public int ModelType
            {
                get
                {
                    foreach (var m in NarrowbandTransmitter.MESSAGE_FORMATS.Keys)
                    {
                        NarrowbandTransmitter.MessageFormat f = NarrowbandTransmitter.MESSAGE_FORMATS[m];
                        if (f.DeviceType == DeviceType)
                            if (f.ContainsKey(DeviceVersion))
                                return m;   // найден подходящий формат
                    }
                    return -1;  // не найден
                }
            }

            /// <summary>
            /// Uses the same search as ModelType but returns the matching prototype, which is null
            /// when no entry matches both type and version.
            /// </summary>
            public NarrowbandTransmitter.MessagePrototype MessagePrototype
            {
                get
                {
                    NarrowbandTransmitter.MessagePrototype result = null;
                    foreach (var m in NarrowbandTransmitter.MESSAGE_FORMATS.Keys)
                    {
                        NarrowbandTransmitter.MessageFormat f = NarrowbandTransmitter.MESSAGE_FORMATS[m];
                        if (f.DeviceType == DeviceType)
                            if (f.TryGetValue(DeviceVersion, out result))
                                break;
                    }
                    return result;
                }
            }

            /// <summary>
            /// An unknown model gets type and version appended, as " [639.5]"; a known model shows
            /// the version only when it is above 0.
            /// </summary>
            public string DeviceFriendlyName
            {
                get
                {
                    StringBuilder builder = new StringBuilder();
                    int t = ModelType;
                    builder.Append(DeviceWork.ModelDevice.DevName(t));
                    if (t < 0)
                        builder.AppendFormat(" [{0}.{1}]", DeviceType, DeviceVersion);
                    else
                        if (DeviceVersion > 0)
                            builder.AppendFormat(" [{0}]", DeviceVersion);
                    return builder.ToString();
                }
            }

            /// <summary>
            /// The version is the byte after the type, at index 2 after a VDI_MAX marker and at
            /// index 1 otherwise. It is 0 when that byte is missing, so {0x7F, 0x02, 0x05} gives 5.
            /// </summary>
            public int DeviceVersion
            {
                get
                {
                    if (DeviceInfo.Length <= 0)
                        return 0;
                    int i = (DeviceInfo[0] == VDI_MAX) ? 2 : 1;
                    if (i < DeviceInfo.Length)
                        return DeviceInfo[i];
                    return 0;
                }
            }

            public override void LoadFromStream(BinaryReader reader)
            {
                base.LoadFromStream(reader);
                Address = reader.ReadUInt32();
                DeviceInfo = DeviceWork.Utils.ReadBytesFromStream(reader);
            }

            public override void SaveToStream(BinaryWriter writer)
            {
                base.SaveToStream(writer);
                writer.Write(Address);
                DeviceWork.Utils.WriteBytesToStream(writer, DeviceInfo);
            }
        }
    }
}
