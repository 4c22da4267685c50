/*
 * Request commands of a narrowband radio receiver, built on the PulsarM2 request/response channel.
 * Each method sends a command code with a BitConverter-encoded payload through Request and maps
 * link errors to a quality with ErrorToQuality. It then parses the reply, leaving QU_BFORM as soon
 * as the layout is wrong and setting QU_GOOD only after a full parse. Commands cover listing
 * stored message dates for a transmitter, downloading one message in offset-addressed chunks,
 * paging through heard transmitters with a sequence counter kept in the instance, reading a
 * counter, sending control commands and uploading firmware blocks. Variable-length device
 * identifiers in replies are decoded by ReadVDI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SerialTepl;
using DeviceWork;
using Logging;

namespace MelteRa
{
    public sealed partial class NarrowbandReceiver : PulsarM2
    {
        /// <summary>
        /// In a VDI byte the high bit means another byte follows, and the low seven bits carry the
        /// value.
        /// </summary>
        private const byte VDI_MASK = 0x80;
        /// <summary>
        /// Largest seven-bit value; TransmitterInfo treats a first identifier byte equal to this as
        /// a marker for a two-byte device type.
        /// </summary>
        private const byte VDI_MAX = 0x7F;

        /// <summary>
        /// Collects the low seven bits of each byte until one without the high bit, leaving index
        /// on that final byte so callers must step past it. For example, 0x85 0x02 gives {0x05,
        /// 0x02} with index on the 0x02. Returns null if a continuation byte is the last byte of
        /// data; starting at or past the end gives an empty array.
        /// </summary>
        public static byte[] ReadVDI(IList<byte> data, ref int index)
        {
            var result = new List<byte>();
            for (; index < data.Count; index++)
            {
                bool hasNext = (data[index] & VDI_MASK) > 0;
                result.Add((byte)(data[index] & ~VDI_MASK));
                if (!hasNext)
                    break;

                if (index >= data.Count - 1)  
                    return null;

            }
            return result.ToArray();
        }

        /// <summary>
        /// The reply is a run of 6-byte encoded dates, so 18 bytes give three dates. A length that
        /// is not a multiple of 6, or any undecodable date, yields QU_BFORM; an empty reply yields
        /// QU_GOOD with no dates. The dates are returned sorted ascending.
        /// </summary>
        public ParameterValue<DateTime[]> RequestMessageDates(uint transmitterAddress)
        {
            var result = new ParameterValue<DateTime[]>();
            byte[] buffer = Request(0x10, BitConverter.GetBytes(transmitterAddress));
            result.Qualit = ErrorToQuality();
            if (buffer == null)
                return result;
            result.Qualit = Param.QU_BFORM;
            if (buffer.Length % 6 != 0)
                return result;
            var dates = new List<DateTime>();
            for (int i = 0; i < buffer.Length / 6; i++)
            {
                DateTime? t = DecodeDateTime(buffer, i * 6);
                if (t == null)
                    return result;
                dates.Add(t.Value);
            }
            result.Qualit = Param.QU_GOOD;
            result.Value = dates.ToArray();
            Array.Sort(result.Value);
            return result;
        }

        /// <summary>
        /// Requests use 4 address bytes, 6 date bytes and a 2-byte offset. The first reply carries
        /// a header before the payload, and later replies carry payload only. The loop repeats
        /// while offset is below the size announced in that header.
        /// </summary>
        private ParameterValue<MessageInfo> RequestMessageData(TransmitterInfo transmitter, DateTime messageDate, bool checkVDI)
        {
            if (transmitter == null)
                throw new ArgumentNullException("transmitter");
            ValidateDateTime(messageDate);
            var buffer = new List<byte>();
            var result = new ParameterValue<MessageInfo>();
            var messageInfo = new MessageInfo(transmitter);
            // size stays 0 until the first reply is parsed, so the do-while always performs at
            // least one request.
            ushort offset = 0, size = 0;
            do
            {
                var outRequest = new byte[12];
                Array.Copy(BitConverter.GetBytes(transmitter.Address), outRequest, 4);
                Array.Copy(EncodeDateTime(messageDate), 0, outRequest, 4, 6);
                Array.Copy(BitConverter.GetBytes(offset), 0, outRequest, 10, 2);
                byte[] inRequest = Request(0x11, outRequest);
                result.Qualit = ErrorToQuality();
                if (inRequest == null)
                    return result;
                result.Qualit = Param.QU_BFORM;
                int startIndex = 0;
                if (offset == 0)
                {
                    // The header holds 17 bytes at minimum: 6 receive time, 6 transmit time, 2
                    // RSSI, 2 size and at least one identifier byte.
                    if (inRequest.Length < 17)
                        return result;
                    var t = DecodeDateTime(inRequest, startIndex);
                    if (t == null)
                        return result;
                    messageInfo.ReceiveTime = t.Value;
                    startIndex += 6;
                    {
                        // Six 0xFF bytes mean no transmit time was sent, and TransmitTime then
                        // stays null.
                        bool uidIsEmpty = true;
                        for (int i = startIndex; i < startIndex + 6; i++)
                            if (inRequest[i] != 0xFF)
                            {
                                uidIsEmpty = false;
                                break;
                            }
                        if (!uidIsEmpty)
                        {
                            t = DecodeDateTime(inRequest, 6);
                            if (t == null)
                                return result;
                            messageInfo.TransmitTime = t.Value;
                        }
                    }
                    startIndex += 6;
                    messageInfo.RSSI = BitConverter.ToInt16(inRequest, startIndex);
                    startIndex += 2;
                    size = BitConverter.ToUInt16(inRequest, startIndex);
                    startIndex += 2;
                    var deviceUid = ReadVDI(inRequest, ref startIndex);
                    if (deviceUid == null)
                        return result;
                    // Without checking, the received identifier is stored on the transmitter. With
                    // checking, it must equal the known DeviceInfo byte for byte, or the result
                    // stays QU_BFORM.
                    if (!checkVDI)
                        transmitter.DeviceInfo = deviceUid;
                    else if (transmitter.DeviceInfo.Length != deviceUid.Length || !Utils.Equals(deviceUid, 0, transmitter.DeviceInfo, 0, deviceUid.Length))
                        return result;
                    // Skips the final identifier byte, which ReadVDI leaves under the index.
                    startIndex++;
                }
                var data = new byte[inRequest.Length - startIndex];
                Array.Copy(inRequest, startIndex, data, 0, data.Length);
                buffer.AddRange(data);

                // offset grows by the whole reply length, header included. For example, with size
                // 100 and a first reply of 60 bytes, the next request asks from offset 60.
                offset += (ushort)inRequest.Length;
            }
            while (offset < size);
            result.Qualit = Param.QU_GOOD;
            messageInfo.Data = buffer.ToArray();
            result.Value = messageInfo;
            return result;
        }

        /// <summary>
        /// Builds a fresh TransmitterInfo and fills its DeviceInfo from the reply instead of
        /// verifying it.
        /// </summary>
        public ParameterValue<MessageInfo> RequestMessageData(uint transmitterAddress, DateTime messageDate)
        {
            return RequestMessageData(new TransmitterInfo(transmitterAddress), messageDate, false);
        }

        /// <summary>
        /// Verifies that the reply's identifier matches the DeviceInfo already held by transmitter.
        /// </summary>
        public ParameterValue<MessageInfo> RequestMessageData(TransmitterInfo transmitter, DateTime messageDate)
        {
            return RequestMessageData(transmitter, messageDate, true);
        }

        /// <summary>
        /// Page counter shared by calls on this instance: start=true resets it to 0, and every
        /// other call advances it before sending, even when the previous request failed.
        /// </summary>
        private ushort streamSeq = 0; 
        public ParameterValue<TransmitterInfo[]> RequestTransmitterStream(bool start = false)
        {
            var result = new ParameterValue<TransmitterInfo[]>();
            if (start)
                streamSeq = 0;
            else
                streamSeq++;
            var buf = Request(0x12, BitConverter.GetBytes(streamSeq));
            result.Qualit = ErrorToQuality();
            if (buf == null)
                return result;
            result.Qualit = Param.QU_BFORM;
            var transmitters = new List<TransmitterInfo>();
            // Each record is 4 address, 2 RSSI and 6 time bytes plus at least one identifier byte,
            // 13 in all. The loop's own increment steps past the last identifier byte, and fewer
            // than 13 remaining bytes gives QU_BFORM. An empty reply is QU_GOOD with no
            // transmitters.
            for (var i = 0; i < buf.Length; i++)
            {
                int remain = buf.Length - i;
                if (remain < 13)
                    return result;
                var transmitter = new TransmitterInfo();
                transmitter.Address = BitConverter.ToUInt32(buf, i);
                i += 4;
                transmitter.RSSI = BitConverter.ToInt16(buf, i);
                i += 2;
                DateTime? t = DecodeDateTime(buf, i);
                if (t == null)
                    return result;
                transmitter.ReceiveTime = t.Value;
                i += 6;
                var vdi = ReadVDI(buf, ref i);
                if (vdi == null)
                    return result;
                transmitter.DeviceInfo = vdi;
                transmitters.Add(transmitter);
            }
            result.Qualit = Param.QU_GOOD;
            result.Value = transmitters.ToArray();
            return result;
        }

        public ParameterValue<uint?> RequestTransmitterCount()
        {
            return ReadParameterValue<uint>(0x50);
        }

        public enum ControlCommand
        {
            Default = 0x44A13C08,
            ResetBase = 0x35672212,
            ResetMcu = 0x11223344,
            FirmvareActual = 0x08AD5512
        }

        public ParameterValue<uint?> RequestControlCommand(ControlCommand command)
        {
            // ResetMcu is written with code 0x51 and every other command with 0x60.
            return command == ControlCommand.ResetMcu ? WriteParameterParam<uint>(0x51, (uint)command) : WriteParameterParam<uint>(0x60, (uint)command);
        }
        
        public NarrowbandReceiver()
	{
	}

        #region Firm
        /// <summary>
        /// Sends the 4-byte offset followed by the block. A non-zero two-byte code at the start of
        /// the reply is returned as Value with QU_BFORM; otherwise the quality is QU_GOOD and Value
        /// is left unset.
        /// </summary>
        public ParametrValue BlockFirmVare(UInt32 offset, Byte[] block)
        {
            ParametrValue res = new ParametrValue();
            var request = new List<byte>();
            request.AddRange(BitConverter.GetBytes(offset));
            request.AddRange(block);

            byte[] response = Request(0x13, request.ToArray());
            res.Time = DateTime.Now;
            res.Qualit = ErrorToQuality();
            if (response == null)
                return res;

            UInt16 errCode;

            errCode = BitConverter.ToUInt16(response, 0);

            if (errCode > 0)
            {
                res.Value = errCode;
                res.Qualit = Param.QU_BFORM;
                return res;
            }

            res.Qualit = Param.QU_GOOD;

            return res;
        }
        #endregion
    }
}
