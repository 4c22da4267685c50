/*
 * Reads current and archived measurements from a metering device over a serial Modbus link and
 * turns them into ParametrValue results with OPC-style quality codes. The reading entry points
 * first run a setup sequence: start a session, read a version byte into server_version, switch the
 * device to property memory and read the fraction-digit properties into properties. After that
 * each one selects a memory type, reads or writes the active-element list and reads the data
 * block. Low-level requests build frames with crc16, go through ModbusRead or ModbusWrite, and
 * return 0, a device exception code or -1. Value_qualification scales raw integers by the fraction
 * digits read earlier, so the property read must come before any value conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceWork;
namespace vkt7Work
{
    /// <summary>
    /// Device driver built on DeviceBase. Per-session state lives in fields: server_version,
    /// active_element_list and properties. Each public read refreshes these fields before it uses
    /// them. Because they are shared and unguarded, calls on one instance overwrite each other's
    /// state.
    /// </summary>
    public class vkt7 : DeviceBase
    {
        /// <summary>
        /// Version byte taken from the first-time Request_read_data call, and 0xff until then.
        /// Request_read_data compares it with 1 to decide whether property values carry a 2-byte
        /// length prefix or have a fixed size of 7.
        /// </summary>
        private byte server_version = 0xff;

        /********************************** ОБЪЕКТЫ **************************************************/

        private Element_struct[] active_element_list;
        /// <summary>
        /// Positions inside the properties array, not device addresses. Each member's ordinal must
        /// equal the index of the matching entry in property_list, which is why MTypeFractDigNum2
        /// (address 70) comes before VTypeFractDigNum2 (address 69) in both. Reordering either one
        /// makes Value_qualification read the wrong fraction-digit count.
        /// </summary>
        private enum property_indx
        {
            tTypeM,
            GTypeM,
            VTypeM,
            MTypeM,
            PTypeM,
            QoTypeM,
            QntTypeHIM,
            QntTypeM,
            tTypeFractDigNum,
            VTypeFractDigNum1,
            MTypeFractDigNum1,
            PTypeFractDigNum1,
            QoTypeFractDigNum1,
            MTypeFractDigNum2,
            VTypeFractDigNum2,
            QoTypeFractDigNum2,
        };

        /// <summary>
        /// Decoded property block, filled by Request_read_data from property_list during every
        /// public read. Value_qualification reads value[0] of its fraction-digit entries as the
        /// decimal exponent, so the field is null until that read succeeds.
        /// </summary>
        private Data[] properties;

        /********************************** МЕТОДЫ ***************************************************/

        // получить значение типа VKT7_values из названия 
        private VKT7_values GetValueByName(string name)
        {
            // Linear search of VKT7_values_names; the index of the first equal string is cast to
            // VKT7_values, which relies on the array order matching the enum's numeric values. An
            // unknown or null name returns None (83), an address no active element carries, so
            // callers report a configuration error for it. The comparison is exact and
            // case-sensitive.
            for (int i = 0; i < VKT7_values_names.Length; i++)
                if (VKT7_values_names[i] == name)
                    return (VKT7_values)i;
            return VKT7_values.None;
        }

        // вычисление ошибки
        private ushort crc16(byte[] Buffer, int length)
        {
            // Modbus CRC-16: start at 0xFFFF, XOR each byte into the low end, then for each of 8
            // bits shift right and XOR 0xA001 whenever the bit shifted out was 1. Only the first
            // length bytes are used. Callers store the result low byte first. A frame checked
            // together with its own CRC then yields 0, which FindE relies on.
            ushort CRCSumm = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                byte Cell = Buffer[i];
                CRCSumm ^= Cell;
                for (int ij = 0; ij < 8; ij++)
                {
                    bool yes = ((CRCSumm & 0x0001) == 0x0001);
                    // Dividing the unsigned sum by 2 is a logical right shift; the low bit was
                    // saved in yes first because the shift discards it.
                    CRCSumm /= 2;
                    if (yes)
                    {
                        CRCSumm ^= 0xA001;
                    }
                }
            }
            return CRCSumm;
        }

        // запрос на чтение
        private byte[] ModbusRead(byte dev_addr, ushort addr, ushort reg_num)
        {
            // Builds a function-3 read request and returns the reply without its first byte and
            // its last two (CRC) bytes. Index 0 of the result is therefore the function code
            // (0x03, or 0x83 for an exception), index 1 the byte count, and the data starts at
            // index 2. Callers pass reg_num 0 for the special registers near 0x3FFF. Any failure
            // while trimming, such as a null reply, returns null, which makes every caller's
            // indexing throw and report -1.
            System.Collections.ArrayList response_data_bytes = new System.Collections.ArrayList();
            byte[] response;

            byte[] command_array = new byte[8]
            {
                dev_addr,
                0x03,
                (byte)(addr >> 8),
                (byte)(addr),
                (byte)(reg_num >> 8),
                (byte)(reg_num),
                0x00, 0x00
            };
            // The CRC covers the six header bytes and is stored low byte first in the last two
            // slots, the Modbus byte order.
            ushort check_crc = crc16(command_array, 6);
            command_array[6] = (byte)(check_crc);
            command_array[7] = (byte)(check_crc >> 8);
            // Two 0xFF bytes are sent ahead of the frame; the CRC was computed before they are
            // prepended, so they lie outside the checked frame.
            byte[] send_array = new byte[command_array.Length + 2];
            send_array[0] = 0xff;
            send_array[1] = 0xff;
            command_array.CopyTo(send_array, 2);
            // DTR and RTS are raised for the exchange and dropped once the reply has been handled,
            // on both the success path and the failure path.
            ComPort.DTR = true;
            ComPort.RTS = true;
            response = ComPort.SendArray(send_array);
            try
            {
                // Starting at 1 and stopping two short of the end drops the echoed device address
                // and the CRC. For a 9-byte reply with byte count 4, the result has 6 bytes:
                // function, count and four data bytes.
                for (int i = 1; i < (response.Length - 2); i++)
                    response_data_bytes.Add(response[i]);
                ComPort.DTR = false;
                ComPort.RTS = false;
                return (byte[])(response_data_bytes.ToArray(typeof(byte)));
            }
            catch
            {
                ComPort.DTR = false;
                ComPort.RTS = false;
                return null;
            }
        }

        // запрос на запись
        private int ModbusWrite(byte dev_addr, short addr, byte data_len, byte[] data)
        {
            // Sends a function-16 write and reports the outcome. It returns the device's exception
            // code when the reply's function byte is 0x90, -1 when the reply cannot be indexed
            // (for example null), and otherwise 0. Unlike ModbusRead it inspects the untrimmed
            // reply, so index 1 is the function code and index 2 the exception code. Callers treat
            // the code as a result: 3 from a date write means no archive record at that date.
            byte[] send_data;
            byte[] response;
            // data_len 0 selects the fixed session-start frame used by Request_start_session; addr
            // and data are ignored then, so data may be null.
            if (data_len == 0)
            {
                // The last two zero bytes are placeholders that the CRC overwrites below.
                send_data = new byte[13]
                {
                    dev_addr,
                    0x10,
                    0x3F,
                    0xFF,
                    0x00, 0x00,
                    0xCC, 0x80,
                    0x00, 0x00, 0x00, 0x00, 0x00
                };
            }
            else
            {
                // Frame layout: address, function 16, register address big-endian, register count
                // 0, byte count, payload, then two CRC placeholders. data must hold at least
                // data_len bytes, or the copy loop throws before anything is sent.
                System.Collections.ArrayList buff = new System.Collections.ArrayList();
                buff.Add(dev_addr);
                buff.Add((byte)16);
                buff.Add((byte)(addr >> 8));
                buff.Add((byte)addr);
                buff.Add((byte)0);
                buff.Add((byte)0);
                buff.Add(data_len);
                for (int i = 0; i < data_len; i++)
                    buff.Add(data[i]);
                buff.Add((byte)0);
                buff.Add((byte)0);
                send_data = (byte[])buff.ToArray(typeof(byte));
            }
            // The CRC covers everything except the two placeholders and is stored low byte first.
            // For a 4-byte payload the frame is 13 bytes and the CRC spans the first 11.
            ushort check_crc = crc16(send_data, (send_data.Length - 2));
            send_data[send_data.Length - 2] = (byte)(check_crc);
            send_data[send_data.Length - 1] = (byte)(check_crc >> 8);
            byte[] send_array = new byte[send_data.Length + 2];
            send_array[0] = 0xff;
            send_array[1] = 0xff;
            send_data.CopyTo(send_array, 2);
            ComPort.DTR = true;
            ComPort.RTS = true;
            response = ComPort.SendArray(send_array);
            try
            {
                // 0x90 is function 16 with the exception bit set, as in Modbus. Any other function
                // byte, including the normal 0x10 echo, counts as success and returns 0 below.
                if (response[1] == 0x90)
                    return Convert.ToInt32(response[2]);
            }
            catch (Exception ex)
            {
                ComPort.DTR = false;
                ComPort.RTS = false;
                return -1;
            }
            ComPort.DTR = false;
            ComPort.RTS = false;
            return 0;
        }

        // запрос чтения активных элементов
        private int Request_read_active_elements(byte dev_addr)
        {
            // Reads the active-element list from register 0x3FFC into active_element_list. Each
            // 6-byte entry holds a 4-byte address and a 2-byte size, read with BitConverter in the
            // machine's byte order. A byte count of 12 gives two entries, at offsets 2 and 8; a
            // remainder that is not a multiple of 6 is ignored. A null or short reply returns -1,
            // possibly after the new, partly filled list has already replaced the old one.
            byte[] response = ModbusRead(dev_addr, 0x3FFC, 0);
            try
            {
                int pack_read = response[1] / 6;
                active_element_list = new Element_struct[pack_read];
                for (int i = 0; i < pack_read; i++)
                {
                    active_element_list[i] = new Element_struct();
                    active_element_list[i].address = BitConverter.ToInt32(response, i * 6 + 2);
                    // Clears bit 30, the flag Request_write_active_elements sets on addresses it
                    // sends. The stored address then equals a VKT7_values number and can be
                    // compared with one.
                    active_element_list[i].address &= ~0x40000000;
                    active_element_list[i].size = BitConverter.ToUInt16(response, i * 6 + 6);
                }
                return 0;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        // запрос запись активных элементов
        private int Request_write_active_elements(byte dev_addr, Element_struct[] elements)
        {
            // Sets bit 30 on each element's address, then sends the address (4 bytes) and the size
            // (2 bytes) of each element to register 0x3FFF. The flag is set on the caller's own
            // objects because Element_struct is a class; Request_read_data later clears it on the
            // same objects, or on copies for property_list. The byte length is cast to byte, so it
            // is exact only for up to 42 elements (42 × 6 = 252).
            byte[] send_data;
            System.Collections.ArrayList buff = new System.Collections.ArrayList();
            // OR-ing is idempotent, so sending the same property_list objects on every read leaves
            // their addresses unchanged after the first time.
            for (int i = 0; i < elements.Length; i++)
                elements[i].address |= 0x40000000;
            foreach (Element_struct el in elements)
            {
                byte[] b_adr = BitConverter.GetBytes(el.address);
                foreach (byte b in b_adr)
                    buff.Add(b);
                b_adr = BitConverter.GetBytes(el.size);
                foreach (byte b in b_adr)
                    buff.Add(b);
            }
            send_data = (byte[])buff.ToArray(typeof(byte));
            // An empty array gives data_len 0, so ModbusWrite sends its fixed session-start frame
            // rather than an empty element list.
            return ModbusWrite(dev_addr, 0x3FFF, (byte)(elements.Length * 6), send_data);
        }

        // запрос в какой памяти читать
        private int Request_write_data_type(byte dev_addr, data_types_t type)
        {
            // Selects which memory the next data read comes from by writing two bytes to 0x3FFD:
            // the data_types_t ordinal, then zero. For example days_archive sends 1, 0 and
            // property sends 6, 0.
            byte[] send_data;
            byte[] data = new byte[2];
            data[0] = (byte)type;
            send_data = data;
            return ModbusWrite(dev_addr, 0x3FFD, 2, send_data);
        }

        // запрос на запись даты
        private int Request_write_datetime(byte dev_addr, DateTime dtval)
        {
            // Positions the archive by writing day, month, year minus 2000 and hour to 0x3FFB, one
            // byte each; minutes and seconds are not sent. The result is ModbusWrite's code, and
            // both archive readers check it for 3 before reading a record.
            byte[] data = new byte[4];
            data[0] = (byte)dtval.Day;
            data[1] = (byte)dtval.Month;
            data[2] = (byte)(dtval.Year - 2000);
            data[3] = (byte)dtval.Hour;
            return ModbusWrite(dev_addr, 0x3FFB, 4, data);
        }

        // запрос на чтение
        private int Request_read_data(byte dev_addr, out Data[] data, Element_struct[] ref_elements, bool first_time)
        {
            // Reads the data block from 0x3FFE and splits it by ref_elements, which must list the
            // same elements, in the same order, as the last active-element write. Each element's
            // value bytes are followed by a quality byte and an NS byte, starting at index 2.
            // Returns 0 with data filled, the exception code for an 0x83 reply, or -1 if indexing
            // fails. Any other function code returns 0 with data still null.
            byte[] response = ModbusRead(dev_addr, 0x3FFE, 0);
            data = null;
            try
            {
                // With first_time the element list is ignored, so null is allowed. Only the byte
                // at index 63 is returned, as a one-element array, and the callers store it in
                // server_version.
                if (first_time)
                {
                    data = new Data[1];
                    data[0] = new Data();
                    data[0].description = null;
                    data[0].value = new byte[1] { response[63] };
                    data[0].quality = quality_t.OPC_QUALITY_GOOD;
                    data[0].NS = 0;
                    return 0;
                }
                switch (response[0])
                {
                    case 0x03:
                        data = new Data[ref_elements.Length];
                        int temp = 2;
                        // This is a reference comparison: only the property_list array itself
                        // takes this path, not an array with equal contents.
                        if (ref_elements == property_list) // для Property битовые знаки кодируются в разных форматах - необходимо запрашивать их длину
                        {
                            for (int i = 0; i < ref_elements.Length; i++)
                            {
                                data[i] = new Data();
                                data[i].description = new Element_struct(ref_elements[i].address, ref_elements[i].size); // копия: размеры ниже не должны менять property_list
                                data[i].description.address &= ~0x40000000;
                                // Addresses 57 to 76 (from tTypeFractDigNum up to but not
                                // including NSPrintTypeM_1) are one-byte fraction-digit counts.
                                // For the other properties, version 1 prefixes each value with its
                                // own 2-byte length and temp moves past it; any other version
                                // assumes 7 bytes.
                                if (data[i].description.address >= (int)VKT7_values.tTypeFractDigNum && data[i].description.address < (int)VKT7_values.NSPrintTypeM_1)
                                    data[i].description.size = 1;
                                else
                                    if (server_version == 1)
                                    {
                                        data[i].description.size = BitConverter.ToUInt16(response, temp);
                                        temp += 2;
                                    }
                                    else
                                        data[i].description.size = 7;
                                data[i].value = new byte[data[i].description.size];
                                for (int j = 0; j < data[i].description.size; j++)
                                    data[i].value[j] = response[temp + j];
                                // The quality byte is cast straight to quality_t, so a device
                                // value outside the enum is kept as a number, and
                                // Value_qualification's switch then leaves the result untouched.
                                data[i].quality = (quality_t)response[temp + data[i].description.size];
                                data[i].NS = response[temp + data[i].description.size + 1];
                                // Walk example with two one-byte values: the first value is at
                                // index 2, its quality at 3 and its NS at 4; temp becomes 5, and
                                // the second element occupies indexes 5 to 7.
                                temp += data[i].description.size + 2;
                            }
                        }
                        else
                        {
                            for (int i = 0; i < ref_elements.Length; i++)
                            {
                                data[i] = new Data();
                                // The description is the caller's own object, not a copy, and the
                                // next line clears bit 30 on it. GetArhPars relies on this
                                // identity to find each result in its Hashtable by description.
                                data[i].description = ref_elements[i];
                                data[i].description.address &= ~0x40000000;
                                data[i].value = new byte[data[i].description.size];
                                for (int j = 0; j < data[i].description.size; j++)
                                    data[i].value[j] = response[temp + j];
                                data[i].quality = (quality_t)response[temp + data[i].description.size];
                                data[i].NS = response[temp + data[i].description.size + 1];
                                temp += data[i].description.size + 2;
                            }
                        }
                        break;
                    // An exception reply returns its code, not -1. Both archive readers read again
                    // once when that code is 5.
                    case 0x83:
                        return response[1];
                }
            }
            catch (Exception ex)
            {
                return -1;
            }
            return 0;
        }

        // запрос информации об устройстве
        private class service_info_t
        {
            /// <summary>
            /// Device information parsed from register 0x3FF9. The shown code uses only
            /// report_date, as the day of month on which month-archive records are positioned.
            /// </summary>
            public byte sw_version;
            public ushort TV1_measure_schem;
            public ushort TV2_measure_schem;
            public string customer_ID;
            public byte net_addr;
            public byte report_date;
            public byte model_number;
        }

        /// <summary>
        /// Reads register 0x3FF9. A byte count of 1 fills only report_date; otherwise the fixed
        /// layout below is read, which needs at least 18 bytes in the trimmed reply. An 0x83 reply
        /// or a short one returns -1. A reply with any other function code returns 0 with info
        /// still null.
        /// </summary>
        private int Request_read_service_information(byte dev_addr, out service_info_t info)
        {
            byte[] response = ModbusRead(dev_addr, 0x3FF9, 0);
            info = null;
            try
            {
                switch (response[0])
                {
                    case 0x03:
                        info = new service_info_t();
                        if (response[1] == 1)
                        {
                            info.report_date = response[2];
                            break;
                        }
                        info.sw_version = response[2];
                        // The two-byte fields at offsets 3 and 5 are read in BitConverter's
                        // machine byte order.
                        info.TV1_measure_schem = BitConverter.ToUInt16(response, 3);
                        info.TV2_measure_schem = BitConverter.ToUInt16(response, 5);
                        // The eight ID bytes are appended one by one as chars. customer_ID starts
                        // null, and concatenating null with a string yields the string, so the
                        // result has exactly eight characters, zero bytes included.
                        for (int i = 0; i < 8; i++)
                            info.customer_ID += ((char)response[7 + i]).ToString();
                        info.net_addr = response[15];
                        info.report_date = response[16];
                        info.model_number = response[17];
                        break;
                    case 0x83:
                        return -1;
                }
            }
            catch (Exception ex)
            {
                return -1;
            }
            return 0;
        }

        // запрос начала сессии
        private int Request_start_session(byte dev_addr)
        {
            // Passing length 0 makes ModbusWrite send its fixed 13-byte frame, so the register
            // address given here does not reach the device. Returns 0 unless the reply is an
            // exception or cannot be read.
            return ModbusWrite(dev_addr, 0x0000, 0, null);
        }

        // запрос интервала архивных значений
        private struct datetime
        {
            /// <summary>
            /// Raw record from the date-interval reply; year is an offset from 2000, and the
            /// callers add 2000 back when building a DateTime.
            /// </summary>
            public byte day;
            public byte month;
            public byte year;
            public byte hour;
        }

        /// <summary>
        /// The ordinals are what Request_write_data_type sends: hours 0, days 1, month 2, summary
        /// 3, current values 4, current summary 5, property 6. Reordering the members changes which
        /// memory the device is asked for.
        /// </summary>
        private enum data_types_t
        {
            hours_archive,
            days_archive,
            month_archive,
            summary_archive,
            curr_value,
            curr_summary,
            property
        };

        /// <summary>
        /// Reads 0x3FF6 and splits the data into four-byte records of day, month, year offset and
        /// hour; a byte count of 8 gives two records. Callers build their end date from record 1,
        /// so a reply with fewer than two records makes their indexing throw.
        /// </summary>
        private int Request_read_date_interval(byte dev_addr, out datetime[] date)
        {
            byte[] response = ModbusRead(dev_addr, 0x3FF6, 0);
            date = null;
            try
            {
                switch (response[0])
                {
                    case 0x03:
                        int max_record = response[1] / 4;
                        date = new datetime[max_record];
                        for (int i = 0; i < max_record; i++)
                        {
                            date[i].day = response[2 + i * 4];
                            date[i].month = response[3 + i * 4];
                            date[i].year = response[4 + i * 4];
                            date[i].hour = response[5 + i * 4];
                        }
                        break;
                    case 0x83:
                        return -1;
                }
            }
            catch (Exception ex)
            {
                return -1;
            }
            return 0;
        }

        // запрос номер схемы вычислений
        private int Request_read_number_measure_schem(byte dev_addr, byte TV, out Data sch)
        {
            // Reads one register for TV 1 (0x3ECD) or TV 2 (0x3F5B); any other TV returns -1
            // without sending anything. The value, quality and NS bytes are taken from indexes 2,
            // 3 and 4 of the trimmed reply.
            ushort addr = 0x0000;
            sch = null;
            if ((TV != 1) && (TV != 2))
                return -1;
            if (TV == 1) addr = 0x3ECD;
            else if (TV == 2) addr = 0x3F5B;
            byte[] response = ModbusRead(dev_addr, addr, 1);
            try
            {
                switch (response[0])
                {
                    case 0x03:
                        sch = new Data();
                        sch.description = null;
                        sch.value = new byte[1] { response[2] };
                        sch.quality = (quality_t)response[3];
                        sch.NS = response[4];
                        break;
                    case 0x83:
                        return -1;
                }
            }
            catch (Exception ex)
            {
                return -1;
            }
            return 0;
        }

        // запрос номера активной базы
        private int Request_read_active_database_number(byte dev_addr, out Data act_base)
        {
            // Same reply layout as the TV register read: one register from 0x3FE9 gives value,
            // quality and NS at indexes 2 to 4. description stays null because the result is not
            // tied to an element.
            act_base = null;
            byte[] response = ModbusRead(dev_addr, 0x3FE9, 1);
            try
            {
                switch (response[0])
                {
                    case 0x03:
                        act_base = new Data();
                        act_base.description = null;
                        act_base.value = new byte[1] { response[2] };
                        act_base.quality = (quality_t)response[3];
                        act_base.NS = response[4];
                        break;
                    case 0x83:
                        return -1;
                }
            }
            catch (Exception ex)
            {
                return -1;
            }
            return 0;
        }

        // запрос номер счетчика
        private int Request_read_customer_ID(byte dev_addr, out Data id)
        {
            // Reads eight registers from 0x3EA6. The data starts with a two-byte length, followed
            // by that many ID bytes, then quality and NS. A length larger than the reply makes the
            // copy throw, and the method returns -1.
            id = null;
            byte[] response = ModbusRead(dev_addr, 0x3EA6, 8);
            try
            {
                switch (response[0])
                {
                    case 0x03:
                        ushort length = BitConverter.ToUInt16(response, 2);
                        id = new Data();
                        id.description = null;
                        id.value = new byte[length];
                        for (int i = 0; i < length; i++)
                            id.value[i] = response[4 + i];
                        id.quality = (quality_t)response[4 + length];
                        id.NS = response[5 + length];
                        break;
                    case 0x83:
                        return -1;
                }
            }
            catch (Exception ex)
            {
                return -1;
            }
            return 0;
        }

        // запрос состояния дискретных выходов
        private int Request_read_discrete_output_state(byte dev_addr, out byte[] output)
        {
            // Reads 0x3FEE and returns the first two data bytes. Like Request_read_data, an 0x83
            // reply returns its exception code rather than -1.
            output = null;
            byte[] response = ModbusRead(dev_addr, 0x3FEE, 0);
            try
            {
                switch (response[0])
                {
                    case 0x03:
                        output = new byte[2] { response[2], response[3] };
                        break;
                    case 0x83:
                        return response[1];
                }
            }
            catch (Exception ex)
            {
                return -1;
            }
            return 0;
        }

        // записать состояния дискретных выходов
        private int Request_write_discrete_output_state(byte dev_addr, byte[] output)
        {
            // Writes exactly two bytes to 0x3FEE, the register the read above uses; output must
            // hold at least two bytes.
            return ModbusWrite(dev_addr, 0x3FEE, 2, output);
        }

        // запрос даты ВКТ
        private int Request_read_current_datetime(byte dev_addr, out DateTime date, service_info_t service_info)
        {
            // Reads the device clock from 0x3FFB: day, month, year offset and hour at indexes 2 to
            // 5. When service_info.sw_version is at least 39, hour, minutes and seconds (indexes 5
            // to 7) are used; for lower versions the time is midnight. An impossible date, a short
            // reply or a null service_info throws inside the try, and the method returns -1 with
            // date set to default.
            byte[] response = ModbusRead(dev_addr, 0x3FFB, 0);
            try
            {
                if (service_info.sw_version >= (5 + 30 + 4))
                    date = new DateTime(response[4] + 2000, response[3], response[2], response[5], response[6], response[7]);
                else
                    date = new DateTime(response[4] + 2000, response[3], response[2], 0, 0, 0);
            }
            catch (Exception ex)
            {
                date = default(DateTime);
                return -1;
            }
            return 0;
        }

        /********************************** РЕАЛИЗАЦИЯ ИНТЕРФЕЙСА ***************************************/

        public override int FindE(string sbIn, string sbOut)
        {
            // Decides whether the bytes received so far, one char per byte, form a complete reply,
            // and checks its CRC. Index 1 is the function code: 0x03 replies are 5 + byte-count
            // bytes long, 0x83 and 0x90 exception replies are 5 bytes, and 0x10 write
            // confirmations are 8. Fewer than five chars always give NoEnd. An unrecognised
            // function code returns NoError without any CRC check.
            if (sbOut.Length < 5)
                return SerialTepl.ErrorFindEnd.NoEnd;
            int length; // длина ответа
            byte[] response;
            switch (sbOut[1])
            {
                case (char)0x03:
                    // Example: a byte count of 4 gives 5 + 4 = 9 bytes: address, function, count,
                    // four data bytes and two CRC bytes. Chars beyond that length are not
                    // examined.
                    length = 5 + Convert.ToInt32(sbOut[2]);
                    if (sbOut.Length < length)
                        return SerialTepl.ErrorFindEnd.NoEnd;
                    response = new byte[length];
                    for (int i = 0; i < length; i++)
                    {
                        // Convert.ToByte throws OverflowException for a char above 255, so the
                        // string must carry raw byte values.
                        response[i] = Convert.ToByte(sbOut[i]);
                    }
                    // проверка crc
                    ushort crc = crc16(response, length);
                    // Running the CRC over a frame that includes its own low-byte-first CRC gives
                    // 0 when the frame is intact, so any nonzero result means a corrupted or
                    // misaligned reply.
                    if (crc != 0)
                        return SerialTepl.ErrorFindEnd.CrcError;
                    return SerialTepl.ErrorFindEnd.NoError;
                case (char)0x83:
                case (char)0x90:
                    if (sbOut.Length < 5)
                        return SerialTepl.ErrorFindEnd.NoEnd;
                    response = new byte[5];
                    for (int i = 0; i < 5; i++)
                    {
                        response[i] = Convert.ToByte(sbOut[i]);
                    }
                    // проверка crc
                    ushort crc_exp = crc16(response, 5);
                    if (crc_exp != 0)
                        return SerialTepl.ErrorFindEnd.CrcError;
                    return SerialTepl.ErrorFindEnd.NoError;
                // A write confirmation is address, function, register address and register count
                // (6 bytes) plus the CRC.
                case (char)0x10:
                    if (sbOut.Length < 8)
                        return SerialTepl.ErrorFindEnd.NoEnd;
                    response = new byte[8];
                    for (int i = 0; i < 8; i++)
                    {
                        response[i] = Convert.ToByte(sbOut[i]);
                    }
                    // проверка crc
                    ushort crc_wr = crc16(response, 8);
                    if (crc_wr != 0)
                        return SerialTepl.ErrorFindEnd.CrcError;
                    return SerialTepl.ErrorFindEnd.NoError;
            }
            return SerialTepl.ErrorFindEnd.NoError;
        }

        /// <summary>
        /// Single-parameter wrapper: packs the five name parts into a one-element ParamVal array,
        /// lets GetCurrPars fill it, and returns the val it set.
        /// </summary>
        public override ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5)
        {
            ParamVal[] ch = new ParamVal[1];
            ch[0] = new ParamVal();

            ch[0].NameP1 = NameP1;
            ch[0].NameP2 = NameP2;
            ch[0].NameP3 = NameP3;
            ch[0].NameP4 = NameP4;
            ch[0].NameP5 = NameP5;

            GetCurrPars(ch);

            return ch[0].val;
        }

        /// <summary>
        /// Returns a new, empty ParametrValue without contacting the device; NewValue is not read.
        /// </summary>
        public override ParametrValue NewCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, object NewValue)
        {
            ParametrValue pv = new ParametrValue();
            return pv;
        }

        /// <summary>
        /// Archive read for many parameters at once. GroupParamArh returns lists indexed 0 to 4 by
        /// iy: groups 1, 2 and 3 are read from the hour, day and month archives, and groups 0 and 4
        /// end with a configuration error. For each non-empty group the setup sequence runs, the
        /// archive memory is selected and requested names are matched to active elements. The
        /// period is then aligned to the archive's record boundaries, and records are read one date
        /// at a time into an ArrayList in each matched parameter's vals.
        /// </summary>
        public override void GetArhPars(ParamValArh[] PVs)
        {
            DateTime start;
            bool first = false;
            // The hours_archive default is replaced in the switch below for groups 1 to 3; other
            // groups throw before the value is used.
            data_types_t arhive = data_types_t.hours_archive; // начальное значение массива
            byte dev_addr = 0;
            int reqr;
            Data[] response;
            service_info_t service_info = null;
            ParamValArh[] pvas;
            List<ParamValArh>[] PVs1 = GroupParamArh(PVs);
            for (int iy = 0; iy < 5; iy++) // цикл по всем архивам
            {
                if (PVs1[iy].Count > 0)
                {
                    // Setup order: session start, version byte, property memory, property list,
                    // properties, service information. properties must exist before
                    // Value_qualification runs, and service_info supplies the report day for the
                    // month archive.
                    if (first == false)
                    {
                        try
                        {
                            // The device address is taken from the group's first parameter; NameP1
                            // of the other parameters is not read.
                            dev_addr = Convert.ToByte(PVs1[iy][0].NameP1);

                            // начать сессию
                            reqr = Request_start_session(dev_addr);
                            if (reqr != 0)
                                throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                            // узнать версию ПО
                            reqr = Request_read_data(dev_addr, out response, null, true);
                            if (reqr != 0)
                                throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                            // server_version must be set before the property read, because the
                            // property branch of Request_read_data decides value lengths from it.
                            server_version = response[0].value[0];

                            // записать тип памяти
                            reqr = Request_write_data_type(dev_addr, data_types_t.property);
                            if (reqr != 0)
                                throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                            // записать запросы на параметры для свойств
                            reqr = Request_write_active_elements(dev_addr, property_list);
                            if (reqr != 0)
                                throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                            // считать свойства
                            reqr = Request_read_data(dev_addr, out properties, property_list, false);
                            if (reqr != 0)
                                throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                            // запрос по информации об устройстве
                            reqr = Request_read_service_information(dev_addr, out service_info);
                            if (reqr != 0)
                                throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                        }
                        catch (Exception ex)
                        {
                            // A setup failure marks every parameter in PVs as a device failure,
                            // not only this group's, and the break leaves the loop over archives,
                            // so later groups are not read.
                            if (ex.Message == "OPC_QUALITY_DEVICE_FAILURE")
                            {
                                //для всех параметро записать ошибку
                                first = false;
                                foreach (ParamValArh pv in PVs)
                                {
                                    ParamValArh pva = pv;
                                    ParametrValue val = new ParametrValue();
                                    val.Time = DateTime.Now;
                                    val.Qualit = (int)quality_t.OPC_QUALITY_DEVICE_FAILURE;
                                    pva.vals = val;
                                }
                                break;
                            }
                        }
                    }
                    #region запрос архивных параметров
                    try
                    {
                        // Only groups 1 to 3 map to an archive. Any other index throws INVALID
                        // ARHIV, which the catch below turns into a configuration error for that
                        // group.
                        switch (iy)
                        {
                            case 1: // часовой
                                arhive = data_types_t.hours_archive;
                                break;
                            case 2: // суточный
                                arhive = data_types_t.days_archive;
                                break;
                            case 3: // месячный
                                arhive = data_types_t.month_archive;
                                break;
                            default:
                                throw new Exception("INVALID ARHIV");
                        }
                        // записать тип памяти для чтения
                        reqr = Request_write_data_type(dev_addr, arhive);
                        if (reqr != 0)
                            throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                        // определить какие записи активны
                        reqr = Request_read_active_elements(dev_addr);
                        if (reqr != 0)
                            throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                        // проверить параметры на наличие в active_el
                        Hashtable El = new Hashtable();
                        // El maps each matched element object to its request. Element_struct does
                        // not override equality, so keys compare by reference, and the same
                        // objects come back as Data.description from Request_read_data. Two
                        // requests naming the same element make Add throw ArgumentException.
                        List<Element_struct> active_for_read = new List<Element_struct>();
                        foreach (ParamValArh vv in PVs1[iy])
                        {
                            // Matching is by address: GetValueByName gives the enum number, and
                            // active_element_list holds addresses with bit 30 already cleared. A
                            // name that is not active gets a configuration error here and is left
                            // out of the read.
                            VKT7_values dd = GetValueByName(vv.NameP2);
                            bool flag = false;
                            foreach (Element_struct element in active_element_list)
                            {
                                if (element.address == (int)dd)
                                {
                                    flag = true;
                                    active_for_read.Add(element);
                                    El.Add(element, vv);
                                    break;
                                }
                            }
                            if (flag == false)
                            {
                                ParametrValue Val = new ParametrValue();
                                Val.Time = DateTime.Now;
                                Val.Qualit = (int)quality_t.OPC_QUALITY_CONFIG_ERROR;
                                vv.vals = Val;
                            }
                        }

                        // преобразовать в массив ParamValArh[]
                        ArrayList la3 = new System.Collections.ArrayList(El.Values);
                        // pvas holds only the matched requests, in the Hashtable's enumeration
                        // order, which is unrelated to the order of the requests.
                        pvas = (ParamValArh[])(la3.ToArray(typeof(ParamValArh)));


                        // определить интервал запрошенных значений
                        DateTime End_time;
                        DateTime Start_time;
                        // FindMinMaxInterval, from the base class, gives one start and one end for
                        // all matched requests, and the whole group is read over that single
                        // period.
                        FindMinMaxInterval(pvas, out Start_time, out End_time);
                        // Each matched request's vals is replaced with an empty ArrayList for the
                        // record loop to append to; unmatched requests keep their single error
                        // value.
                        foreach (ParamValArh pva in pvas)
                        {
                            ParamValArh pv1 = pva;
                            pv1.vals = new ArrayList();
                        }


                        // запис. в МЭЕСУ актив. параметр.
                        reqr = Request_write_active_elements(dev_addr, active_for_read.ToArray());
                        if (reqr != 0)
                            throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                        // This value is overwritten by the archive-specific alignment below; it
                        // only stands if arhive falls outside the three handled cases.
                        start = Start_time;

                        // дата в ВКТ
                        datetime[] interval;
                        // The archive's end date is built from record 1 of the interval reply at
                        // whole-hour precision. If the requested end reaches past it, the end is
                        // clipped to it below.
                        reqr = Request_read_date_interval(dev_addr, out interval);
                        if (reqr != 0)
                            throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                        DateTime end_date = new DateTime(interval[1].year + 2000, interval[1].month, interval[1].day, interval[1].hour, 0, 0);


                        // преобразование дат для работы 
                        switch (arhive)
                        {
                            // Hour archive: the first value is stamped at the first whole hour not
                            // earlier than Start_time. A start of 10:30 truncates to 10:00, is
                            // below 10:30 so becomes 11:00, then steps back to 10:00, whose record
                            // is stamped 11:00. An exact 10:00 becomes 09:00, whose record is
                            // stamped 10:00.
                            case data_types_t.hours_archive:
                                start = new DateTime(Start_time.Year, Start_time.Month, Start_time.Day, Start_time.Hour, 0, 0);
                                if (start < Start_time) start = start.AddHours(1);
                                start = start.AddHours(-1);
                                break;

                            // Day archive: records are positioned at 23:00 of a day and stamped
                            // one hour later, at the next midnight. A start exactly at midnight
                            // steps back to the previous day's 23:00, so that midnight itself is
                            // returned. Any later time on the same day starts at that day's 23:00.
                            // An end at hour 23 is moved back one hour.
                            case data_types_t.days_archive:
                                start = new DateTime(Start_time.Year, Start_time.Month, Start_time.Day, 23, 0, 0);
                                DateTime m1 = new DateTime(Start_time.Year, Start_time.Month, Start_time.Day, 0, 0, 0);
                                if (m1 == Start_time) start = start.AddDays(-1);
                                if (End_time.Hour == 23) End_time = End_time.AddHours(-1);
                                break;

                            // Month archive: records are positioned at 23:00 on the report day and
                            // stamped at 00:00 on the 1st of the following month. With report day
                            // 20, a start at 00:00 on the 1st steps back to the 20th of the
                            // previous month, whose record is stamped on that same 1st. An end on
                            // or after the report day is pulled back to 00:00:01 on the 1st of its
                            // month. report_date must be a valid day of that month, or the
                            // DateTime constructor throws.
                            case data_types_t.month_archive:
                                start = new DateTime(Start_time.Year, Start_time.Month, service_info.report_date, 23, 0, 0);
                                DateTime mm1 = new DateTime(Start_time.Year, Start_time.Month, 1, 0, 0, 0);
                                if (mm1 == Start_time) start = start.AddMonths(-1);
                                if (End_time.Day >= service_info.report_date) End_time = new DateTime(End_time.Year, End_time.Month, 1, 0, 0, 1);
                                break;
                        }
                        // Clips to the device's end date. For the hour archive one more hour is
                        // taken off, because each record is stamped an hour after its position.
                        if (end_date <= End_time)
                        {
                            End_time = end_date;
                            if (arhive == data_types_t.hours_archive) End_time = End_time.AddHours(-1);
                        }
                        // This is a do-while, so one record is requested even when start already
                        // lies past End_time.
                        do // цикл для считывания архивной информации
                        {
                            // Positions the archive at start. -1 means no usable reply. 3 means
                            // the device has no record for that date, and every matched request
                            // gets an UNCERTAIN placeholder. Any other code goes on to read the
                            // record.
                            reqr = Request_write_datetime(dev_addr, start);
                            if (reqr == -1)
                                throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                            if (reqr == 3)
                            {
                                foreach (ParamValArh vv in pvas)
                                {
                                    ParamValArh pv1 = vv;
                                    ParametrValue val = new ParametrValue();
                                    if (arhive == data_types_t.hours_archive || arhive == data_types_t.days_archive)
                                        val.Time = start.AddHours(1);
                                    if (arhive == data_types_t.month_archive)
                                    {
                                        val.Time = start.AddMonths(1);
                                        val.Time = new DateTime(val.Time.Year, val.Time.Month, 1, 0, 0, 0);
                                    }
                                    val.Qualit = (int)quality_t.OPC_QUALITY_UNCERTAIN; // записать данные не обрабатываются
                                    ((ArrayList)pv1.vals).Add(val);
                                }
                            }
                            else
                            {
                                // A read that returns exception code 5 is retried once; a second
                                // failure, or any other nonzero code, aborts the group as a device
                                // failure.
                                reqr = Request_read_data(dev_addr, out response, active_for_read.ToArray(), false);
                                if (reqr == 5)
                                {
                                    reqr = Request_read_data(dev_addr, out response, active_for_read.ToArray(), false);
                                }
                                if (reqr != 0)
                                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                                // Each Data's description is the same object as the El key from
                                // active_for_read (see Request_read_data), so the lookup finds the
                                // request the value belongs to.
                                foreach (Data resp in response)
                                {
                                    ParametrValue val = new ParametrValue();
                                    if (arhive == data_types_t.hours_archive || arhive == data_types_t.days_archive)
                                        val.Time = start.AddHours(1);
                                    if (arhive == data_types_t.month_archive)
                                    {
                                        val.Time = start.AddMonths(1);
                                        val.Time = new DateTime(val.Time.Year, val.Time.Month, 1, 0, 0, 0);
                                    }
                                    Value_qualification(ref val, resp);
                                    // записать в массив выходных параметров запись
                                    ParamValArh pv1 = (ParamValArh)El[resp.description];
                                    ((ArrayList)pv1.vals).Add(val);
                                }
                            }
                            // Advances by one archive step. AddMonths keeps the report day but
                            // clamps it to the month's last day when the month is shorter (day 31
                            // in a 30-day month gives 30), and later steps keep the clamped day.
                            switch (arhive)
                            {
                                case data_types_t.hours_archive:
                                    start = start.AddHours(1);
                                    break;
                                case data_types_t.days_archive:
                                    start = start.AddDays(1);
                                    break;
                                case data_types_t.month_archive:
                                    start = start.AddMonths(1);
                                    break;
                            }
                        }
                        while (start <= End_time);
                    }
                    catch (Exception ex)
                    {
                        // A device failure replaces each group member's vals with a single
                        // ParametrValue and discards records already collected. vals therefore
                        // ends up as either an ArrayList of records or one ParametrValue.
                        if (ex.Message == "OPC_QUALITY_DEVICE_FAILURE")
                        {
                            foreach (ParamValArh pv in PVs1[iy])
                            {
                                ParametrValue val = new ParametrValue();
                                val.Time = DateTime.Now;
                                val.Qualit = (int)quality_t.OPC_QUALITY_DEVICE_FAILURE;
                                pv.vals = val;
                            }
                        }
                        // INVALID ARHIV marks the group with a configuration error and moves on to
                        // the next group.
                        if (ex.Message == "INVALID ARHIV")
                        {
                            foreach (ParamValArh pv in PVs1[iy])
                            {
                                ParamValArh pva = pv;
                                ParametrValue val = new ParametrValue();
                                val.Time = DateTime.Now;
                                val.Qualit = (int)quality_t.OPC_QUALITY_CONFIG_ERROR;
                                pva.vals = val;
                            }
                            continue;
                        }
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// Single-parameter archive read. It returns an ArrayList of ParametrValue records on
        /// success, or one ParametrValue that carries the failure quality. NameP3 chooses the
        /// archive: 1 hours, 2 days, 3 months; any other value keeps the hour archive. Unlike
        /// GetArhPars, it reads the service information after the active element is written,
        /// rejects an empty period before reading anything, and stores a missing record (code 3) as
        /// a configuration error.
        /// </summary>
        public override object GetArhPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, DateTime DateStart, DateTime DateEnd)
        {
            ArrayList pvs = new ArrayList();
            DateTime start;
            data_types_t arhive = data_types_t.hours_archive; // начальное значение массива
            switch (NameP3)
            {
                case "1":
                    arhive = data_types_t.hours_archive;
                    break;
                case "2":
                    arhive = data_types_t.days_archive;
                    break;
                case "3":
                    arhive = data_types_t.month_archive;
                    break;
            }
            try
            {
                byte dev_addr = Convert.ToByte(NameP1);

                // начать сессию
                int reqr = Request_start_session(dev_addr);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                // узнать версию ПО
                Data[] resp;
                reqr = Request_read_data(dev_addr, out resp, null, true);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                server_version = resp[0].value[0];

                // записать тип памяти
                reqr = Request_write_data_type(dev_addr, data_types_t.property);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                // записать запросы на параметры для свойств
                reqr = Request_write_active_elements(dev_addr, property_list);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                // считать свойства
                reqr = Request_read_data(dev_addr, out properties, property_list, false);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                // записать тип памяти для чтения
                reqr = Request_write_data_type(dev_addr, arhive);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                // определить какие записии активны
                reqr = Request_read_active_elements(dev_addr);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                // One-slot array, so a single element is made active. The slot holds the object
                // from active_element_list itself, so the write below sets bit 30 on it and the
                // data read clears the bit again.
                Element_struct[] active_for_read = new Element_struct[1];
                // проверить параметр на наличие в active_el
                VKT7_values dd = GetValueByName(NameP2);
                bool flag = false;
                foreach (Element_struct element in active_element_list)
                {
                    if (element.address == (int)dd)
                    {
                        active_for_read[0] = new Element_struct();
                        active_for_read[0] = element;
                        flag = true;
                        break;
                    }
                }
                // A name the device does not list as active returns a configuration error without
                // positioning or reading the archive.
                if (flag == false)
                {
                    ParametrValue Val = new ParametrValue();
                    Val.Time = DateTime.Now;
                    Val.Qualit = (int)quality_t.OPC_QUALITY_CONFIG_ERROR;
                    Val.Value = null;
                    return Val;
                }

                // запис. в МЭЕСУ актив. параметр.
                reqr = Request_write_active_elements(dev_addr, active_for_read); // запросили один параметр
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                // запрос по информации об устройстве
                service_info_t service_info;
                reqr = Request_read_service_information(dev_addr, out service_info);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                start = DateStart;

                // дата в ВКТ
                datetime[] interval;
                reqr = Request_read_date_interval(dev_addr, out interval);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                DateTime end_date = new DateTime(interval[1].year + 2000, interval[1].month, interval[1].day, interval[1].hour, 0, 0);

                // преобразование дат для работы 
                switch (arhive)
                {
                    // Same alignment as in GetArhPars: a DateStart of 10:30 gives a first record
                    // stamped 11:00, and an exact 10:00 gives one stamped 10:00.
                    case data_types_t.hours_archive:
                        start = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, DateStart.Hour, 0, 0);
                        if (start < DateStart) start = start.AddHours(1);
                        start = start.AddHours(-1);
                        break;

                    case data_types_t.days_archive:
                        start = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, 23, 0, 0);
                        DateTime m1 = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, 0, 0, 0);
                        if (m1 == DateStart) start = start.AddDays(-1);
                        if (DateEnd.Hour == 23) DateEnd = DateEnd.AddHours(-1);
                        break;

                    case data_types_t.month_archive:
                        // The constructor throws if report_date is not a valid day of DateStart's
                        // month. That exception reaches the generic handler and returns a
                        // configuration error.
                        start = new DateTime(DateStart.Year, DateStart.Month, service_info.report_date, 23, 0, 0);
                        DateTime mm1 = new DateTime(DateStart.Year, DateStart.Month, 1, 0, 0, 0);
                        if (mm1 == DateStart) start = start.AddMonths(-1);
                        if (DateEnd.Day >= service_info.report_date) DateEnd = new DateTime(DateEnd.Year, DateEnd.Month, 1, 0, 0, 1);
                        break;
                }
                if (end_date <= DateEnd)
                {
                    DateEnd = end_date;
                    if (arhive == data_types_t.hours_archive) DateEnd = DateEnd.AddHours(-1);
                }

                // After alignment and clipping, an empty period, such as a start beyond the
                // device's last record, returns a configuration error instead of an empty list.
                if (start > DateEnd)
                {
                    ParametrValue Val = new ParametrValue();
                    Val.Time = DateTime.Now;
                    Val.Qualit = (int)quality_t.OPC_QUALITY_CONFIG_ERROR;
                    return Val;
                }
                do
                {
                    int result = Request_write_datetime(dev_addr, start);
                    // Code 3 from positioning means no record at that date. It is stored as a
                    // configuration error, with the timestamp the record would have had.
                    if (result == 3)
                    {
                        ParametrValue val = new ParametrValue();
                        if (arhive == data_types_t.hours_archive || arhive == data_types_t.days_archive) val.Time = start.AddHours(1);
                        if (arhive == data_types_t.month_archive)
                        {
                            val.Time = start.AddMonths(1);
                            val.Time = new DateTime(val.Time.Year, val.Time.Month, 1, 0, 0, 0);
                        }
                        val.Qualit = (int)quality_t.OPC_QUALITY_CONFIG_ERROR;
                        pvs.Add(val);
                    }
                    else
                    {
                        // Retries once on exception code 5. resp[0] is the only element because
                        // only one element was made active.
                        result = Request_read_data(dev_addr, out resp, active_for_read, false);
                        if (result == 5)
                        {
                            result = Request_read_data(dev_addr, out resp, active_for_read, false);
                        }
                        if (result != 0)
                            throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                        ParametrValue val = new ParametrValue();
                        if (arhive == data_types_t.hours_archive || arhive == data_types_t.days_archive) val.Time = start.AddHours(1);
                        if (arhive == data_types_t.month_archive)
                        {
                            val.Time = start.AddMonths(1);
                            val.Time = new DateTime(val.Time.Year, val.Time.Month, 1, 0, 0, 0);
                        }
                        Value_qualification(ref val, resp[0]);
                        pvs.Add(val);
                    }
                    switch (arhive)
                    {
                        case data_types_t.hours_archive:
                            start = start.AddHours(1);
                            break;
                        case data_types_t.days_archive:
                            start = start.AddDays(1);
                            break;
                        case data_types_t.month_archive:
                            start = start.AddMonths(1);
                            break;
                    }
                }
                while (start <= DateEnd);
            }
            catch (Exception ex)
            {
                // A device failure, and any other exception such as a non-numeric NameP1, returns
                // a single value in place of the list; records gathered before the failure are
                // dropped.
                if (ex.Message == "OPC_QUALITY_DEVICE_FAILURE")
                {
                    ParametrValue Val = new ParametrValue();
                    Val.Time = DateTime.Now;
                    Val.Qualit = (int)quality_t.OPC_QUALITY_DEVICE_FAILURE;
                    return Val;
                }
                ParametrValue Err = new ParametrValue();
                Err.Time = DateTime.Now;
                Err.Qualit = (int)quality_t.OPC_QUALITY_CONFIG_ERROR;
                return Err;
            }
            return pvs;
        }

        /// <summary>
        /// Returns null without contacting the device; aaa is not read.
        /// </summary>
        public override ParametrValue[] NewCurrPars(ParamVal[] aaa)
        {
            return null;
        }

        /// <summary>
        /// Reads current values for a batch of parameters that use the device address of the first
        /// entry. A lone request named "D" only reads the archive interval and returns its end
        /// date. Otherwise it runs the setup sequence and reads the active-element list. It then
        /// handles current-value and summary elements in two separate rounds (write elements,
        /// select memory, read data) and stores each decoded value in the ParamVal whose NameP2
        /// maps to that address.
        /// </summary>
        public override void GetCurrPars(ParamVal[] PVs)
        {
            byte dev_addr;
            try
            {
                // NameP1 of the first entry must parse as a byte from 0 to 255. Otherwise Convert
                // throws, and the generic catch gives every entry still without a value a
                // configuration error.
                dev_addr = Convert.ToByte(PVs[0].NameP1);

                #region запрос интервала действительности 
                // The "D" request skips the session start. It reads the interval registers
                // directly and reports record 1's date, at whole-hour precision, as both Value and
                // Time.
                if (PVs.Length == 1 && PVs[0].NameP2 == "D")
                {
                    datetime[] date;
                    int request = Request_read_date_interval(dev_addr, out date);
                    if (request != 0)
                        throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                    DateTime end = new DateTime(date[1].year + 2000, date[1].month, date[1].day, date[1].hour, 0, 0);
                    PVs[0].val = new ParametrValue();
                    PVs[0].val.Qualit = (int)quality_t.OPC_QUALITY_GOOD;
                    PVs[0].val.Time = end;
                    PVs[0].val.Value = end;
                    return;
                }
                #endregion
                #region  начать сессию
                int reqr = Request_start_session(dev_addr);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                #endregion
                #region узнать версию ПО
                Data[] resp;
                reqr = Request_read_data(dev_addr, out resp, null, true);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                // server_version is refreshed on every call, before the property read that depends
                // on it.
                server_version = resp[0].value[0];
                #endregion
                #region записать тип памяти
                reqr = Request_write_data_type(dev_addr, data_types_t.property);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                #endregion
                #region записать запросы на параметры для свойств
                // The property_list objects keep bit 30 set after this write; Request_read_data
                // decodes them through copies, so the list itself is never cleared.
                reqr = Request_write_active_elements(dev_addr, property_list);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                #endregion
                #region считать свойства
                // properties has to be loaded here, because Value_qualification below scales the
                // values by its fraction-digit entries.
                reqr = Request_read_data(dev_addr, out properties, property_list, false);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                #endregion
                #region определить какие записии активны
                // The active list is read while property memory is still selected. The current and
                // summary rounds below write their own element lists before they select their
                // memory.
                reqr = Request_read_active_elements(dev_addr);
                if (reqr != 0)
                    throw new Exception("OPC_QUALITY_DEVICE_FAILURE");
                #endregion
                #region проверить параметры на наличие в active_el
                // active_for_read1 has one slot per request, but only the first i_active_for_read
                // slots are filled, packed in request order. Names not found get their
                // configuration error at once and take no slot.
                Element_struct[] active_for_read1 = new Element_struct[PVs.Length];
                int i_active_for_read = 0;
                for (int i = 0; i < active_for_read1.Length; i++)
                {
                    VKT7_values dd = GetValueByName(PVs[i].NameP2);
                    bool flag = false;
                    foreach (Element_struct element in active_element_list)
                    {
                        if (element.address == (int)dd)
                        {
                            active_for_read1[i_active_for_read] = new Element_struct();
                            active_for_read1[i_active_for_read] = element;
                            i_active_for_read++;
                            flag = true;
                            break;
                        }
                    }
                    if (flag == false)
                    {
                        PVs[i].val = new ParametrValue();
                        PVs[i].val.Qualit = (int)quality_t.OPC_QUALITY_CONFIG_ERROR;
                        PVs[i].val.Time = DateTime.Now;
                        PVs[i].val.Value = null;
                    }
                }

                // Copies into new Element_struct objects, so the bit-30 flag set by
                // Request_write_active_elements and cleared by Request_read_data touches only
                // these copies and not the entries of active_element_list.
                Element_struct[] active_for_read = new Element_struct[i_active_for_read];
                for (int i = 0; i < i_active_for_read; i++)
                    active_for_read[i] = new Element_struct(active_for_read1[i].address, active_for_read1[i].size);
                #endregion
                #region разбить на параметры по запросам
                ArrayList cur_ar = new ArrayList();
                ArrayList sum_ar = new ArrayList();
                // An element goes to the summary list when its name, looked up by address in
                // VKT7_values_names, appears in VKT7_summ_values_names, and to the current list
                // otherwise. The address indexes the 83-entry names array, so it must be below 83.
                foreach (Element_struct element in active_for_read)
                {
                    bool flag = false;
                    foreach (string summ in VKT7_summ_values_names)
                    {
                        if (VKT7_values_names[element.address] == summ)
                        {
                            sum_ar.Add(element);
                            flag = true;
                            break;
                        }
                    }
                    if (flag == false)
                        cur_ar.Add(element);
                }
                // получить адреса текущих значений
                Element_struct[] active_current = new Element_struct[cur_ar.Count];
                for (int i = 0; i < cur_ar.Count; i++)
                    active_current[i] = (Element_struct)cur_ar[i];
                // получить адреса суммарных значений
                Element_struct[] active_summary = new Element_struct[sum_ar.Count];
                for (int i = 0; i < sum_ar.Count; i++)
                    active_summary[i] = (Element_struct)sum_ar[i];
                #endregion

                #region запрос текущих значений
                // In this round the element list is written before the memory type, the reverse of
                // the archive path. The read must use the same active_current array, so that the
                // block is split in the order it was sent.
                if (active_current.Length > 0)
                {
                    // запись в МЭЕСУ активных параметров
                    reqr = Request_write_active_elements(dev_addr, active_current);
                    if (reqr != 0)
                        throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                    // записать тип памяти для чтения
                    reqr = Request_write_data_type(dev_addr, data_types_t.curr_value);
                    if (reqr != 0)
                        throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                    // считать интересующие параметры
                    Data[] dat;
                    reqr = Request_read_data(dev_addr, out dat, active_current, false);
                    if (reqr != 0)
                        throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                    // Results are matched to requests by address. The break gives each result to
                    // the first request with that name only, so a name requested twice leaves the
                    // later duplicate without a value.
                    foreach (Data dd in dat)
                    {
                        foreach (ParamVal pv in PVs)
                        {
                            VKT7_values ff = GetValueByName(pv.NameP2);
                            if ((int)ff == dd.description.address)
                            {
                                pv.val = new ParametrValue();
                                pv.val.Time = DateTime.Now;
                                Value_qualification(ref pv.val, dd);
                                break;
                            }
                        }
                    }
                }
                #endregion

                #region запрос суммарных значений
                // Summary values use curr_summary memory, with the same write, select and read
                // order and the same address matching as the current round.
                if (active_summary.Length > 0)
                {
                    // запись в МЭЕСУ активных параметров
                    reqr = Request_write_active_elements(dev_addr, active_summary);
                    if (reqr != 0)
                        throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                    // записать тип памяти для чтения
                    reqr = Request_write_data_type(dev_addr, data_types_t.curr_summary);
                    if (reqr != 0)
                        throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                    // считать интересующие параметры
                    Data[] dat;
                    reqr = Request_read_data(dev_addr, out dat, active_summary, false);
                    if (reqr != 0)
                        throw new Exception("OPC_QUALITY_DEVICE_FAILURE");

                    foreach (Data dd in dat)
                    {
                        foreach (ParamVal pv in PVs)
                        {
                            VKT7_values ff = GetValueByName(pv.NameP2);
                            if ((int)ff == dd.description.address)
                            {
                                pv.val = new ParametrValue();
                                pv.val.Time = DateTime.Now;
                                Value_qualification(ref pv.val, dd);
                                break;
                            }
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // A device failure in any step overwrites every entry, including values the
                // current round already decoded. Any other exception only fills entries still null
                // with a configuration error and keeps the decoded values.
                if (ex.Message == "OPC_QUALITY_DEVICE_FAILURE")
                {
                    if (PVs != null)
                        foreach (ParamVal pv in PVs)
                        {
                            pv.val = new ParametrValue();
                            pv.val.Qualit = (int)quality_t.OPC_QUALITY_DEVICE_FAILURE;
                            pv.val.Time = DateTime.Now;

                        }
                }
                else if (PVs != null)
                    foreach (ParamVal pv in PVs)
                        if (pv.val == null)
                            pv.val = new ParametrValue { Qualit = (int)quality_t.OPC_QUALITY_CONFIG_ERROR, Time = DateTime.Now };
            }
        }

        /// <summary>
        /// Converts one decoded element into val. For an uncertain, sensor-calibration or good
        /// device quality, it sets good quality only when NS is 0 or 255, then decodes the bytes by
        /// element address. Bad and configuration-error qualities become a configuration error, and
        /// device failure becomes the literal quality 2097152. Any other quality byte leaves val
        /// unchanged. The scaled cases index properties, so they need a prior property read.
        /// </summary>
        private void Value_qualification(ref ParametrValue val, Data requested_active_data)
        {

            switch (requested_active_data.quality)
            {
                case quality_t.OPC_QUALITY_UNCERTAIN:
                case quality_t.OPC_QUALITY_SENSOR_CAL:
                case quality_t.OPC_QUALITY_GOOD:
                    //первая часть качества => согласно неспецифицированному аспекту правил преобразования значений и кодам их качества
                    if (requested_active_data.NS == 0 || requested_active_data.NS == 255)
                        val.Qualit = (int)quality_t.OPC_QUALITY_GOOD;
                    // вторая часть - признаки качества
                    #region второй аспект
                    int a;
                    string res = "";
                    // Scaled decoding: the raw integer is written as text, "E-n" is appended with
                    // n taken from the group's fraction-digit property, and float.Parse yields raw
                    // × 10^-n. For example, raw 2345 with 2 fraction digits gives "2345E-2", which
                    // parses to 23.45.
                    switch (requested_active_data.description.address)
                    {
                        case 0: // t[°C]
                        case 1:
                        case 2:
                        case 14:
                        case 15:
                        case 16:
                        case 22:
                        case 23:
                        case 24:
                        case 36:
                        case 37:
                        case 38:
                            // Two bytes are read as a signed Int16 and four as an Int32, in
                            // BitConverter's machine order. Three bytes are assembled
                            // little-endian without sign extension, so 0xFFFFFF gives 16777215.
                            // Any other size leaves res empty, and float.Parse then throws on a
                            // string such as "E-2".
                            switch(requested_active_data.description.size)
                            {
                                case 2:
                                    a = BitConverter.ToInt16(requested_active_data.value, 0);                                 
                                    res = Convert.ToString(a);
                                    break;
                                case 3:
                                    a = requested_active_data.value[0] | requested_active_data.value[1] << 8 | requested_active_data.value[2] << 16;
                                    res = Convert.ToString(a);
                                    break;
                                case 4:
                                    a = BitConverter.ToInt32(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                            }
                            // The temperature fraction-digit count scales all twelve addresses of
                            // this case, including the channel-2 addresses 22 to 24 and 36 to 38.
                            res = res + "E-" + Convert.ToString(properties[(int)property_indx.tTypeFractDigNum].value[0]);
                            val.Value = float.Parse(res);
                            break;
                        // Qnt values are returned as unscaled integer text, not as a float. Sizes
                        // other than 2 or 4 give an empty string.
                        case 17:  // суммарный объем (Qnt)
                        case 18: 
                        case 39:  
                        case 40: 
                            switch (requested_active_data.description.size)
                            {
                                case 2:
                                    a = BitConverter.ToInt16(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                                case 4:
                                    a = BitConverter.ToInt32(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                            }
                            val.Value = res;
                            break;

                        // Channel-1 volumes accept 2, 3 or 4 bytes and are scaled by
                        // VTypeFractDigNum1, read from address 59.
                        case 3:  // V - объем при рабочих условиях
                        case 4:
                        case 5:
                            switch (requested_active_data.description.size)
                            {
                                case 2:
                                    a = BitConverter.ToInt16(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                                case 3:
                                    a = requested_active_data.value[0] | requested_active_data.value[1] << 8 | requested_active_data.value[2] << 16;
                                    res = Convert.ToString(a);
                                    break;
                                case 4:
                                    a = BitConverter.ToInt32(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                            }
                            res = res + "E-" + Convert.ToString(properties[(int)property_indx.VTypeFractDigNum1].value[0]);
                            val.Value = float.Parse(res);
                            break;

                        // Addresses 6 to 8 and 11 share MTypeFractDigNum1. Only 2- and 4-byte
                        // sizes are decoded; any other size reaches float.Parse with an empty
                        // number and throws.
                        case 6:  // M - объем при стандартных условиях, Mg
                        case 7:
                        case 8:
                        case 11:
                            switch (requested_active_data.description.size)
                            {
                                case 2:
                                    a = BitConverter.ToInt16(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                                case 4:
                                    a = BitConverter.ToInt32(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                            }
                            res = res + "E-" + Convert.ToString(properties[(int)property_indx.MTypeFractDigNum1].value[0]);
                            val.Value = float.Parse(res);
                            break;

                        // Pressures of both channels (9, 10, 31, 32) use PTypeFractDigNum1;
                        // property_list reads no second-channel pressure digit count.
                        case 9:  // P - давление
                        case 10:
                        case 31:
                        case 32:
                            switch (requested_active_data.description.size)
                            {
                                case 2:
                                    a = BitConverter.ToInt16(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                                case 4:
                                    a = BitConverter.ToInt32(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                            }
                            res = res + "E-" + Convert.ToString(properties[(int)property_indx.PTypeFractDigNum1].value[0]);
                            val.Value = float.Parse(res);
                            break;

                        // Addresses 12 and 13 are scaled by QoTypeFractDigNum1, read from address
                        // 66.
                        case 12:   // Qo, Qg - тепловая энергия
                        case 13:
                            switch (requested_active_data.description.size)
                            {
                                case 2:
                                    a = BitConverter.ToInt16(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                                case 4:
                                    a = BitConverter.ToInt32(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                            }
                            res = res + "E-" + Convert.ToString(properties[(int)property_indx.QoTypeFractDigNum1].value[0]);
                            val.Value = float.Parse(res);
                            break;

                        // Channel-2 addresses 28 to 30 and 33 scale by MTypeFractDigNum2, read
                        // from address 70.
                        case 28:   // M, Mg - второй канал
                        case 29:
                        case 30:
                        case 33:
                            switch (requested_active_data.description.size)
                            {
                                case 2:
                                    a = BitConverter.ToInt16(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                                case 4:
                                    a = BitConverter.ToInt32(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                            }
                            res = res + "E-" + Convert.ToString(properties[(int)property_indx.MTypeFractDigNum2].value[0]);
                            val.Value = float.Parse(res);
                            break;

                        // Channel-2 volumes (25 to 27) accept 3-byte sizes like channel 1 and
                        // scale by VTypeFractDigNum2, read from address 69.
                        case 25:  // V - второй канал
                        case 26:
                        case 27:
                            switch (requested_active_data.description.size)
                            {
                                case 2:
                                    a = BitConverter.ToInt16(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                                case 3:
                                    a = requested_active_data.value[0] | requested_active_data.value[1] << 8 | requested_active_data.value[2] << 16;
                                    res = Convert.ToString(a);
                                    break;
                                case 4:
                                    a = BitConverter.ToInt32(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                            }
                            res = res + "E-" + Convert.ToString(properties[(int)property_indx.VTypeFractDigNum2].value[0]);
                            val.Value = float.Parse(res);
                            break;

                        // Addresses 34 and 35 scale by QoTypeFractDigNum2, read from address 76.
                        case 34:  // Qo, Qg - второй канал
                        case 35:
                            switch (requested_active_data.description.size)
                            {
                                case 2:
                                    a = BitConverter.ToInt16(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                                case 4:
                                    a = BitConverter.ToInt32(requested_active_data.value, 0);
                                    res = Convert.ToString(a);
                                    break;
                            }
                            res = res + "E-" + Convert.ToString(properties[(int)property_indx.QoTypeFractDigNum2].value[0]);
                            val.Value = float.Parse(res);
                            break;
                        // Only the first byte is returned, as a char, with no scaling.
                        case 77:   // NSPrintTypeM_1 + NSPrintTypeM_2
                        case 78:
                            val.Value = (char)requested_active_data.value[0];
                            break;

                        // Returns five consecutive 16-bit words from the first ten bytes; a value
                        // shorter than ten bytes makes BitConverter throw.
                        case 79: // извлечение флнаговых слов 1 и 2
                        case 80:
                            ushort[] flag_word = new ushort[5];
                            for (int ui = 0; ui < 5; ui++)
                            {
                                flag_word[ui] = BitConverter.ToUInt16(requested_active_data.value, ui * 2);
                            }
                            val.Value = flag_word;
                            break;
                        // These addresses carry an IEEE 754 single taken from the first four bytes
                        // and returned unscaled.
                        case 19:
                        case 20:
                        case 21:
                        case 41:
                        case 42:
                        case 43:
                        case 81:
                            val.Value = BitConverter.ToSingle(requested_active_data.value, 0);
                            break;
                        // Addresses with no case, such as the property addresses 44 to 76, are
                        // returned as their raw byte array.
                        default:
                            val.Value = requested_active_data.value;
                            break;
                    }
                    #endregion
                    break;

                // Bad and configuration-error device qualities both become a configuration error;
                // Value is not set.
                case quality_t.OPC_QUALITY_BAD:
                case quality_t.OPC_QUALITY_CONFIG_ERROR:
                    val.Qualit = (int)quality_t.OPC_QUALITY_CONFIG_ERROR;
                    break;
                case quality_t.OPC_QUALITY_DEVICE_FAILURE:
                    val.Qualit = 2097152;
                    break;
            }
        }

        /// <summary>
        /// The same numbers serve as the quality byte decoded from device replies and, cast to int,
        /// as the Qualit written to results.
        /// </summary>
        enum quality_t : int
        {
            OPC_QUALITY_GOOD = 192,
            OPC_QUALITY_BAD = 0,
            OPC_QUALITY_CONFIG_ERROR = 4,
            OPC_QUALITY_DEVICE_FAILURE = 12,
            OPC_QUALITY_UNCERTAIN = 64,
            OPC_QUALITY_SENSOR_CAL = 80

        }

        /// <summary>
        /// Index i holds the name of element address i, and GetValueByName returns that index as a
        /// VKT7_values member, so the order must stay aligned with the enum. Names are matched
        /// against NameP2 exactly.
        /// </summary>
        private string[] VKT7_values_names =
        {
                "t1_1",                  // 0 значение температуры в первом трубопроводе
                "t2_1",                  // 1 значение температуры во втором трубопроводе
                "t3_1",                  // 2 значение температуры в третьем трубопроводе
                "V1_1",                  // 3 значение объема, измеренного на первом трубопроводе, приведенного к рабочим условиям
                "V2_1",                  // 4 значение объема, измеренного на втором трубопроводе, приведенного к рабочим условиям
                "V3_1",                  // 5 значение объема, измеренного на третьем трубопроводе, приведенного к рабочим условиям
                "M1_1",                  // 6 значение объема, измеренного на первом трубопроводе, приведенного к стандартным условиям
                "M2_1",                  // 7 значение объема, измеренного на втором трубопроводе, приведенного к стандартным условиям
                "M3_1",                  // 8 значение объема, измеренного на третьем трубопроводе, приведенного к стандартным условиям
                "P1_1",                  // 9 значение давления в первом трубопроводе
                "P2_1",                  // 10 значение давления во втором трубопроводе
                "Mg_1P",                 // 11 масса природного газа (отпущенная)
                "Qo_1P",                 // 12 тепловая энергия
                "Qg_1P",                 // 13 тепловая энергия, скорректированная по расходу природного газа
                "dt_1P",                 // 14 время существования перепада давления
                "tswP",                  // 15 время срабатывания сигнализации
                "taP",                   // 16 время выхода входной величины за пределы рабочего диапазона
                "Qnt_1HIP",              // 17 Суммарное значение объема
                "Qnt_1P",                // 18 переменнный параметр для контроля значений Qnt_1HI и Qnt_1LO
                "G1",                    // 19 массовый расход в первом трубопроводе в м3/ч, кг/ч, МКал/ч, Гкал/ч
                "G2",                    // 20 массовый расход во втором трубопроводе - сумма первого и второго трубопровода
                "G3",                    // 21 массовый расход в третьем трубопроводе - разница первого и второго трубопровода.
                "t1_2",                  // 22 аналогично t1_1.
                "t2_2",                  // 23 аналогично t2_1.
                "t3_2",                  // 24 аналогично t3_1.
                "V1_2",                  // 25 аналогично V1_1.
                "V2_2",                  // 26 аналогично V2_1.
                "V3_2",                  // 27 аналогично V3_1.
                "M1_2",                  // 28 аналогично M1_1.
                "M2_2",                  // 29 аналогично M2_1.
                "M3_2",                  // 30 аналогично M3_1.
                "P1_2",                  // 31 аналогично P1_1.
                "P2_2",                  // 32 аналогично P2_1.
                "Mg_2P",                 // 33 аналогично Mg_1P.
                "Qo_2P",                 // 34 аналогично Qo_1P.
                "Qg_2P",                 // 35 аналогично Qg_1P.
                "dt_2P",                 // 36 аналогично dt_1P.
                "tsw_2P",                // 37 аналогично tsw_1P.
                "ta_2P",                 // 38 аналогично ta_1P.
                "Qnt_2HIP",              // 39 аналогично Qnt_1HIP.
                "Qnt_2P",                // 40 аналогично Qnt_1P.
                "G1_2",                  // 41 аналогично G1.
                "G2_2",                  // 42 аналогично G2.
                "G3_2",                  // 43 аналогично G3.
                "tM",                    // 44 значение температуры в трубопроводе датчика расхода
                "GM",                    // 45 массовый расход
                "VM",                    // 46 значение объема, измеренного на датчике расхода, скорректированный на рабочие условия
                "MM",                    // 47 значение объема, измеренного на датчике расхода, скорректированный на стандартные условия
                "PM",                    // 48 значение давления в трубопроводе датчика расхода
                "dtM",                   // 49 время существования перепада давления
                "tswM",                  // 50 время срабатывания сигнализации
                "taM",                   // 51 время выхода входного параметра за границы измерительного диапазона
                "MgM",                   // 52 масса природного газа
                "QoM",                   // 53 тепловая энергия
                "QgM",                   // 54 тепловая энергия, скорректированная по расходу природного газа
                "QntHIM",                // 55 Суммарный объем в м3, м3нед или в кг для массового расходомера
                "QntM",                  // 56 переменнный параметр - Qnt_MHI или Qnt_MLO в зависимости от системы
                "tFractDigNum",          // 57 число дробных знаков в представлениях температуры
                "GFractDigNum1",         // 58 число дробных знаков в представлении массового расхода
                "VFractDigNum1",         // 59 число дробных знаков в представлении объема, приведенного к рабочим условиям
                "MFractDigNum1",         // 60 число дробных знаков в представлении объема, приведенного к станд. условиям
                "PFractDigNum1",         // 61 число дробных знаков в представлении давления
                "dtFractDigNum1",        // 62 число дробных знаков в представлениях, связанных с перепадом давления
                "tswFractDigNum1",       // 63 число дробных знаков в представлениях, связанных со сработкой сигнализации
                "taFractDigNum1",        // 64 число дробных знаков в представлениях, связанных с временем выхода входной величины
                                         // за пределы рабочего диапазона
                "MgFractDigNum1",        // 65 число дробных знаков в представлении массы
                "QoFractDigNum1",        // 66 число дробных знаков в представлении энергии
                "tFractDigNum2",         // 67 число дробных знаков в представлениях температуры
                "GFractDigNum2",         // 68 число дробных знаков в представлении массового расхода
                "VFractDigNum2",         // 69 число дробных знаков в представлении объема, приведенного к рабочим условиям
                "MFractDigNum2",         // 70 число дробных знаков в представлении объема, приведенного к стандартным условиям
                "PFractDigNum2",         // 71 число дробных знаков в представлении давления
                "dtFractDigNum2",        // 72 число дробных знаков в представлениях, связанных с перепадом давления
                "tswFractDigNum2",       // 73 число дробных знаков в представлениях, связанных со сработкой сигнализации
                "taFractDigNum2",        // 74 число дробных знаков в представлениях, связанных с временем выхода входной величины
                                         // за пределы рабочего диапазона
                "MgFractDigNum2",        // 75 число дробных знаков в представлении массы
                "QoFractDigNum2",        // 76 число дробных знаков в представлении энергии
                "NSPrintM_1",            // 77 признак режима счетчика в первом канале
                "NSPrintM_2",            // 78 признак режима счетчика во втором канале           
                "QntNS_1",				    // 79
                "QntNS_2",				    // 80 
                "DoplnplmpP_Type",	    // 81
                "P3P"					    // 82
        };

        /*************************************************************************************************/
        private string[] VKT7_summ_values_names = // параметры с функцией автонакопления
        {
                "V1_1",                  // 3 значение объема, измеренного на первом трубопроводе, приведенного к рабочим условиям
                "V2_1",                  // 4 значение объема, измеренного на втором трубопроводе, приведенного к рабочим условиям
                "V3_1",                  // 5 значение объема, измеренного на третьем трубопроводе, приведенного к рабочим условиям
                "M1_1",                  // 6 значение объема, измеренного на первом трубопроводе, приведенного к стандартным условиям
                "M2_1",                  // 7 значение объема, измеренного на втором трубопроводе, приведенного к стандартным условиям
                "M3_1",                  // 8 значение объема, измеренного на третьем трубопроводе, приведенного к стандартным условиям
                "Mg_1P",                 // 11 масса природного газа (отпущенная)
                "Qo_1P",                 // 12 тепловая энергия
                "Qg_1P",                 // 13 тепловая энергия, скорректированная по расходу природного газа
                "Qnt_1HIP",              // 17 Суммарное значение объема
                "Qnt_1P",                // 18 переменнный параметр для контроля значений Qnt_1HI и Qnt_1LO
                "V1_2",                  // 25 аналогично V1_1.
                "V2_2",                  // 26 аналогично V2_1.
                "V3_2",                  // 27 аналогично V3_1.
                "M1_2",                  // 28 аналогично M1_1.
                "M2_2",                  // 29 аналогично M2_1.
                "M3_2",                  // 30 аналогично M3_1.
                "Mg_2P",                 // 33 аналогично Mg_1P.
                "Qo_2P",                 // 34 аналогично Qo_1P.
                "Qg_2P",                 // 35 аналогично Qg_1P.
                "Qnt_2HIP",              // 39 аналогично Qnt_1HIP.
                "Qnt_2P",                // 40 аналогично Qnt_1P.
                "DoplnplmpP_Type",	    // 81
                "P3P"  				    // 82 
        };

        /*************************************************************************************************/

        private Element_struct[] property_list =  // список регитров свойств
        {
            new Element_struct(44 /*tTypeM*/ , 2),
            new Element_struct(45 /*GTypeM*/ , 4),
            new Element_struct(46 /*VTypeM*/ , 3),
            new Element_struct(47 /*MTypeM*/ , 2),
            new Element_struct(48 /*PTypeM*/ , 6),
            new Element_struct(53 /*QoTypeM*/ , 4),
            new Element_struct(55 /*QntTypeHIM*/ , 1),
            new Element_struct(56 /*QntTypeM*/ , 1),
            new Element_struct(57 /*tTypeFractDigNum*/ , 1),
            new Element_struct(59 /*VTypeFractDigNum1*/ , 1),
            new Element_struct(60 /*MTypeFractDigNum1*/ , 1),
            new Element_struct(61 /*PTypeFractDigNum1*/ , 1),
            new Element_struct(66 /*QoTypeFractDigNum1*/ , 1),
            new Element_struct(70 /*MTypeFractDigNum2*/ , 1),
            new Element_struct(69 /*VTypeFractDigNum2*/ , 1),
            new Element_struct(76 /*QoTypeFractDigNum2*/ , 1)
        };

        /// <summary>
        /// Member values are the element addresses sent in active-element lists and compared with
        /// the addresses read back. None (83) is one past the last name and stands for an unknown
        /// name.
        /// </summary>
        private enum VKT7_values : int   // элементы и их адреса для запрашивания через ModBus
        {
            t1_1Type = 0, // address, size: 0, 2 - температура первого трубопровода
            t2_1Type = 1, // address, size: 1, 2 - температура второго трубопровода
            t3_1Type = 2, // address, size: 2, 2 - температура третьего трубопровода
            V1_1Type = 3, // address, size: 3, 3 - значение объема, измеренного на первом трубной линии, приведенного к рабочим условиям.
            V2_1Type = 4, // address, size: 4, 3 - значение объема, измеренного на втором трубном трубопроводе, приведенного к рабочим условиям.
            V3_1Type = 5, // address, size: 5, 3 - значение объема, измеренного на третьем трубном трубопроводе, приведенного к рабочим условиям.
            M1_1Type = 6, // address, size: 6, 2 - значение объема, измеренного на первом трубопроводе, приведенного к стандартным условиям.
            M2_1Type = 7, // address, size: 7, 2 - значение объема, измеренного на втором трубопроводе, приведенного к стандартным условиям.
            M3_1Type = 8, // address, size: 8, 2 - значение объема, измеренного на третьем трубопроводе, приведенного к стандартным условиям.
            P1_1Type = 9, // address, size: 9, 2 - значение давления на первом трубопроводе
            P2_1Type = 10, // address, size: 10, 2 - значение давления на втором трубопроводе
            Mg_1typeP = 11, // address, size: 11, 4 - масса природного газа (отпущенного).
            Qo_1typeP = 12, // address, size: 12, 4 - тепловой энергии.
            Qg_1typeP = 13, // address, size: 13, 4 - тепловой энергии, скорректированной по расходу природного газа (56 модель).
            dt_1TypeP = 14, // address, size: 14, 3 - время существования перепада давления.
            tswTypeP = 15, // address, size: 15, 4 - время срабатывания сигнализации.
            taTypeP = 16, // address, size: 16, 4 - время выхода входного параметра за пределы рабочего диапазона.
            QntType_1HIP = 17, // address, size: 17, 4 - суммарный объём в м3 (для ИРВИС)
            QntType_1P = 18, // address, size: 18, 4 - переменнный параметр
            G1Type = 19, // address, size: 19, 4 - - массовый расход в первом трубопроводе в единицах кг/ч, м3/ч, МКал/ч, Гкал/ч*
            G2Type = 20, // address, size: 20, 4 - - массовый расход во втором трубопроводе**                   
            G3Type = 21, // address, size: 21, 4 - массовый расход в третьем трубопроводе***     
            t1_2Type = 22, // address, size: 22, 2
            t2_2Type = 23, // address, size: 23, 2
            t3_2Type = 24, // address, size: 24, 2
            V1_2Type = 25, // address, size: 25, 3
            V2_2Type = 26, // address, size: 26, 3
            V3_2Type = 27, // address, size: 27, 3
            M1_2Type = 28, // address, size: 28, 2
            M2_2Type = 29, // address, size: 29, 2
            M3_2Type = 30, // address, size: 30, 2
            P1_2Type = 31, // address, size: 31, 2
            P2_2Type = 32, // address, size: 32, 2
            Mg_2typeP = 33, // address, size: 33, 4
            Qo_2typeP = 34, // address, size: 34, 4
            Qg_2typeP = 35, // address, size: 35, 4
            dt_2TypeP = 36, // address, size: 36, 3
            tsw_2TypeP = 37, // address, size: 37, 4
            ta_2TypeP = 38, // address, size: 38, 4
            Qnt_2TypeHIP = 39, // address, size: 39, 4
            Qnt_2TypeP = 40, // address, size: 40, 4
            G1_2Type = 41, // address, size: 41, 4
            G2_2Type = 42, // address, size: 42, 4  
            G3_2Type = 43, // address, size: 43, 4
            tTypeM = 44, // address, size: 44, 2
            GTypeM = 45, // address, size: 45, 4
            VTypeM = 46, // address, size: 46, 3
            MTypeM = 47, // address, size: 47, 2
            PTypeM = 48, // address, size: 48, 6
            dtTypeM = 49, // address, size: 49, 3
            tswTypeM = 50, // address, size: 50, 4
            taTypeM = 51, // address, size: 51, 4
            MgTypeM = 52, // address, size: 52, 4
            QoTypeM = 53, // address, size: 53, 4
            QgTypeM = 54, // address, size: 54, 4
            QntTypeHIM = 55, // address, size: 55, 4
            QntTypeM = 56, // address, size: 56, 4
            tTypeFractDigNum = 57, // address, size: 57, 1
            GTypeFractDigNum1 = 58, // address, size: 58, 1
            VTypeFractDigNum1 = 59, // address, size: 59, 1
            MTypeFractDigNum1 = 60, // address, size: 60, 1
            PTypeFractDigNum1 = 61, // address, size: 61, 1
            dtTypeFractDigNum1 = 62, // address, size: 62, 1
            tswTypeFractDigNum1 = 63, // address, size: 63, 1
            taTypeFractDigNum1 = 64, // address, size: 64, 1
            MgTypeFractDigNum1 = 65, // address, size: 65, 1
            QoTypeFractDigNum1 = 66, // address, size: 66, 1
            tTypeFractDigNum2 = 67, // address, size: 67, 1
            GTypeFractDigNum2 = 68, // address, size: 68, 1
            VTypeFractDigNum2 = 69, // address, size: 69, 1
            MTypeFractDigNum2 = 70, // address, size: 70, 1
            PTypeFractDigNum2 = 71, // address, size: 71, 1
            dtTypeFractDigNum2 = 72, // address, size: 72, 1
            tswTypeFractDigNum2 = 73, // address, size: 73, 1
            taTypeFractDigNum2 = 74, // address, size: 74, 1
            MgTypeFractDigNum2 = 75, // address, size: 75, 1
            QoTypeFractDigNum2 = 76, // address, size: 76, 1
            NSPrintTypeM_1 = 77, // address, size: 77, 1
            NSPrintTypeM_2 = 78, // address, size: 78, 1
            QntNS_1 = 79, // address, size: 79, 2
            QntNS_2 = 80, // address, size: 80, 2
            DoplnplmpP_Type = 81,			// address, size: 81, 4 // not used by VKT7
            P3P_Type = 82, // address, size: 82, 2 // not used by VKT7
            None = 83,
        }

        /************************************************/

        private class Data
        {
            /// <summary>
            /// Element the value belongs to, or null for single reads not tied to an element. For
            /// property_list reads it is a copy whose size may differ from the list entry;
            /// otherwise it is the caller's element object itself.
            /// </summary>
            public Element_struct description; // адрес, размер, название , формат?
            public byte[] value;  // значение
            /// <summary>
            /// The device's quality byte, cast without a range check.
            /// </summary>
            public quality_t quality;
            /// <summary>
            /// Status byte that follows the quality byte in each element's data;
            /// Value_qualification allows good quality only when it is 0 or 255.
            /// </summary>
            public byte NS;
        }

        /************************************************/

        private class Element_struct
        {
            /// <summary>
            /// Element address as sent to the device. Request_write_active_elements sets bit 30
            /// (0x40000000) on it and reads clear it, so between those calls it is not a plain
            /// VKT7_values number.
            /// </summary>
            public int address;
            /// <summary>
            /// Value length in bytes. It decides how Request_read_data slices the data block and
            /// which decoding branch Value_qualification takes.
            /// </summary>
            public UInt16 size;

            /// <summary>
            /// Leaves address and size at 0; Request_read_active_elements uses it and fills both
            /// fields right after.
            /// </summary>
            public Element_struct()
            {
            }
            public Element_struct(int addr, UInt16 s)
            {
                address = addr;
                size = s;
            }
        }


    }
}
