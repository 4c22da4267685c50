/*
 * Parses an ASCII reply of colon-separated records into one single-value archive entry per record,
 * read as a discrete state. The first accepted record supplies the device address and type. Each
 * state is "1" (alarm, stored as false), "0" (normal, stored as true) or anything else (null with
 * bad quality).
 */
using System;
using System.Collections.Generic;
using System.Text;
using DeviceWork;

namespace MelteRa
{
    public class Pulsar_2_8_NS : PulsarM
    {
        /// <summary>
        /// Removes a leftover carriage return; a newline cannot remain, because the packet is
        /// already split on it.
        /// </summary>
        private static readonly char[] trims = new char[2] {'\r', '\n'};
        /// <summary>
        /// Replies shorter than this many bytes are returned at once with ParsingError still true.
        /// </summary>
        private const ushort min_length = 14;

        private const string alarm =  "1",
            norma = "0";

        public override ParametrsValuesRecieved ParsePacket(ref byte[] bs)
        {
            var pvs = new ParametrsValuesRecieved { ParsingError = true };
            if ((bs == null) || (bs.Length < min_length))
                return pvs;
            try
            {
                string packet = Encoding.ASCII.GetString(bs).TrimEnd('\0');
                Logging.Logger.AddMessage("[Pulsar2_8_NS][ParsePacket] packet = " + packet);
                // Both '?' and '\n' end a record.
                string[] vals = packet.Split(new char[2] {'?', '\n'});
                Logging.Logger.AddMessage("[Pulsar2_8_NS][ParsePacket] vals.Length = " + vals.Length);
                // string.Split returns at least one element, so this holds whenever no exception
                // occurs. ParsingError then becomes false even if every record was skipped and
                // ArhivList stays empty.
                if (vals.Length > 0)
                {
                    pvs.ArhivList = new List<ParametrValueArhivs>();
                    bool isfirst = true;
                    foreach (string v in vals)
                    {
                        string[] AV = v.Split(':');
                        // Records need address, parameter and value fields; shorter pieces, such
                        // as empty ones between separators, are skipped, and fields after the
                        // third are ignored.
                        if (AV.Length < 3)
                            continue;
                        var pva = new ParametrValueArhivs { Arhivs = new List<ParametrValue>(), typearh = 0 , ParametrRead=string.Empty};
                        if (isfirst)
                        {
                            pvs.NetAdress = AV[0];
                            pvs.TypeDevice = (int)PULSARTypes.Pulsar1C;
                            pvs.DeviceDate = DateTime.Now;
                            isfirst = false;
                        }
                        pva.ParametrRead = AV[1];
                        var pv = new ParametrValue { Time = DateTime.Now, Qualit=(int)IO_System.QualityCodes.OPCQualityGood};
                        // For example "12:DI1:0\r" gives address "12", parameter "DI1" and value
                        // "0", stored as true.
                        string value = AV[2].Trim(trims);
                        switch (value)
                        {
                            case alarm:
                                pv.Value = false;
                                break;
                            case norma:
                                pv.Value = true;
                                break;
                            default:
                                pv.Value = null; 
                                pv.Qualit = (int)IO_System.QualityCodes.OPCQualityBad;
                                
                                break;
                        }
                        Logging.Logger.AddMessage("[Pulsar2_8_NS][ParsePacket] NetAdress = " + AV[0] + " ParametrRead = " + AV[1] + " PV.Value = " + pv.Value);
                        pva.Arhivs.Add(pv);
                        pvs.ArhivList.Add(pva);
                    }
                    pvs.ParsingError = false;
                }
            }
            catch (Exception exp)
            {
                // Any exception is only logged, so ParsingError keeps its initial true.
                Logging.Logger.AddMessage(exp);
            }
            return pvs;
        }
    }
}
