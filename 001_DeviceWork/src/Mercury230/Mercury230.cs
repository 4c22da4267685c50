/*
 * Connects the meter commands to DeviceBase's parameter interface. NameP1 carries the meter
 * address, optionally written as "address|password", and NameP2 carries a Commands prefix followed
 * by a numeric suffix such as a phase, tariff or access level. Batch reads open the channel once
 * with the parsed password before delegating to the base class. GetCurrPar and NewCurrPar dispatch
 * single reads and writes. GetArhPar reads the meter clock, then walks back from the end of the
 * requested range, reading monthly or half-hour archive records. FindE tells the serial layer when
 * a received buffer holds a complete frame and whether its CRC matches. Quality 192 marks success,
 * 12 marks failure or an exception, and 4 marks an unrecognised request.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using SerialTepl;
using DeviceWork;

namespace Mercury230
{
    public class Mercury230 : DeviceBase
    {
        public Mercury230() : base() { }

        /// <summary>
        /// sbIn is the request and sbOut the received data, both one char per byte. Returns NoEnd
        /// until the expected number of bytes has arrived; an exception returns CrcError.
        /// </summary>
        public override int FindE(string sbIn, string sbOut)
        {
            try
            {
                if (sbOut.Length > 1)
                {
                    // Drops an echoed copy of the request so the length check and CRC apply to the
                    // meter's own frame.
                    if (sbOut.IndexOf(sbIn, StringComparison.Ordinal) == 0)
                    {
                        sbOut = sbOut.Substring(sbIn.Length, sbOut.Length - sbIn.Length);
                    }
                    Commands.CommandResponseLength crl = new Commands.CommandResponseLength();
                    byte len = crl.GetResponseLength(sbIn);

                    if (len <= sbOut.Length)
                    {
                        byte[] d = new byte[len];
                        for (int j = 0; j < len; j++) d[j] = (byte)sbOut[j];
                        CrcCalculator cc = new CrcCalculator();
                        // The result of CalculateCrc(d, 0, len-2) must match the last two bytes,
                        // high byte first. Example: for a 4-byte reply it is compared with d[2]
                        // and d[3].
                        ushort crc = cc.CalculateCrc(d, 0, len-2);
                        if (d[len-2] == (crc >> 8) && d[len-1] == (crc & 0xff))
                            return ErrorFindEnd.NoError;
                        else return ErrorFindEnd.CrcError;
                    }
                }
            }
            catch
            {
                return ErrorFindEnd.CrcError;
            }
            return ErrorFindEnd.NoEnd;
        }

        public override ParametrValue NewCurrPar(string NameP1, string NameP2, string NameP3, string NameP4,
                  string NameP5, object NewValue)
        {
            ParametrValue retPV = new ParametrValue();
            retPV.Time = DateTime.Now;

            try
            {
                // No "address|password" parsing is done here, so NameP1 must already be a bare
                // address.
                byte adr = Byte.Parse(NameP1);
                // Trailing digits are split off as the suffix: "O3" gives prefix "O" and level 3.
                string pref = NameP2.TrimEnd(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
                bool res = false;
                switch (pref)
                {
                    case Commands.O:
                        byte level = Byte.Parse(NameP2.Substring(pref.Length));
                        Commands.OpenChannel oc = 
                          new Commands.OpenChannel(adr, level, NewValue.ToString());
                        res = oc.Execute(ComPort);
                        break;
                    case Commands.C:
                        Commands.CloseChannel cc = new Commands.CloseChannel(adr);
                        res = cc.Execute(ComPort);
                        break;
                    case Commands.d:
                        Commands.SetDateTime sdt = 
                          new Commands.SetDateTime(adr, Convert.ToDateTime(NewValue));
                        res = sdt.Execute(ComPort);
                        break;
                }
                // An unmatched prefix leaves res false, so the result has Value false and quality
                // 12.
                retPV.Value = res;
                if (res) retPV.Qualit = 192;
                else retPV.Qualit = 12;
            }
            catch
            {
                retPV.Qualit = 12;
            }
            return retPV;
        }

        public override void GetCurrPars(ParamVal[] PVs)
        {
            string pasw = "";
            string adr = "";
            // The password is taken from the first entry only and applies to the whole batch; an
            // empty array throws here.
            string nameP1 = PVs[0].NameP1;
            ParseAdrPAsw(nameP1, out adr, out pasw);
            if (OpenChannel(adr, pasw))
            {
                base.GetCurrPars(PVs);
            }
            else
            {
                // Every entry receives the same ParametrValue instance, marked as failed.
                ParametrValue cpv = new ParametrValue();
                cpv.Qualit = 0xC;
                cpv.Time = DateTime.Now;
                foreach(ParamVal PV in PVs)
                {
                    PV.val = cpv;
                } 

            }

        }

        public override void GetArhPars(ParamValArh[] PVs)
        {
            string pasw = "";
            string adr = "";
            // Same single open per batch as GetCurrPars, for archive requests.
            string nameP1 = PVs[0].NameP1;
            ParseAdrPAsw(nameP1, out adr, out pasw);
            if (OpenChannel(adr, pasw))
            {
                base.GetArhPars(PVs);
            }
            else
            {
                ParametrValue cpv = new ParametrValue();
                cpv.Qualit = 0xC;
                cpv.Time = DateTime.Now;
                foreach (ParamValArh PV in PVs)
                {
                    PV.vals = cpv;
                }

            }

        }

        public override ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4,
                  string NameP5)
        {
            string pasw;
            // Replaces NameP1 with its address part; the password is not used on this path.
            ParseAdrPAsw(NameP1, out NameP1, out pasw);

            ParametrValue retPV = new ParametrValue();
            retPV.Time = DateTime.Now;

            try
            {
                byte adr = Byte.Parse(NameP1);
                string pref = NameP2.TrimEnd(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
                switch (pref)
                {
                  case Commands.D:
                    Commands.ReadDateTime rd = new Commands.ReadDateTime(adr);
                    retPV.Value = rd.Execute(ComPort);
                    break;
                  case Commands.P:
                    // The suffix is the phase, so "P2" becomes ReadPower(adr, 0x00, 2).
                    byte phase = Byte.Parse(NameP2.Substring(pref.Length));
                    Commands.ReadPower rpp =
                            new Commands.ReadPower(adr, Commands.ReadPower.P, phase);
                    retPV.Value = rpp.Execute(ComPort);
                    break;
                  case Commands.Q:
                    phase = Byte.Parse(NameP2.Substring(pref.Length));
                    Commands.ReadPower rpq =
                            new Commands.ReadPower(adr, Commands.ReadPower.Q, phase);
                    retPV.Value = rpq.Execute(ComPort);
                    break;
                  case Commands.S:
                    phase = Byte.Parse(NameP2.Substring(pref.Length));
                    Commands.ReadPower rps =
                            new Commands.ReadPower(adr, Commands.ReadPower.S, phase);
                    retPV.Value = rps.Execute(ComPort);
                    break;
                  case Commands.I:
                    phase = Byte.Parse(NameP2.Substring(pref.Length));
                    Commands.ReadCurrent rc = new Commands.ReadCurrent(adr, phase);
                    retPV.Value = rc.Execute(ComPort);
                    break;
                  case Commands.U:
                    phase = Byte.Parse(NameP2.Substring(pref.Length));
                    Commands.ReadVoltage rv = new Commands.ReadVoltage(adr, phase);
                    retPV.Value = rv.Execute(ComPort);
                    break;
                  case Commands.N:
                    Commands.ReadSerialNumber rn = new Commands.ReadSerialNumber(adr);
                        retPV.Value = rn.Execute(ComPort);
                        break;

                    case Commands.H:
                    // Always uses phase 0 and ignores any suffix.
                    phase = 0;
                    Commands.ReadFrequency rh = new Commands.ReadFrequency(adr, phase);
                    retPV.Value = rh.Execute(ComPort);
                    break;
                  case Commands.AF:
                        // The suffix is the tariff. The four energy prefixes send the same request
                        // and differ only in which of the four decoded values they return.
                        byte m = Byte.Parse(NameP2.Substring(pref.Length));
                        Commands.ReadEnergyFromReset rafa = new Commands.ReadEnergyFromReset(adr, m);
                        double[] d = rafa.Execute(ComPort);
                        retPV.Value = d[0];
                        break;
                  case Commands.AR:
                        m = Byte.Parse(NameP2.Substring(pref.Length));
                        Commands.ReadEnergyFromReset rara = new Commands.ReadEnergyFromReset(adr, m);
                        d = rara.Execute(ComPort);
                        retPV.Value = d[1];
                        break;
                  case Commands.RF:
                        m = Byte.Parse(NameP2.Substring(pref.Length));
                        Commands.ReadEnergyFromReset rarf = new Commands.ReadEnergyFromReset(adr, m);
                        d = rarf.Execute(ComPort);
                        retPV.Value = d[2];
                        break;
                  case Commands.RR:
                        m = Byte.Parse(NameP2.Substring(pref.Length));
                        Commands.ReadEnergyFromReset raeRR = new Commands.ReadEnergyFromReset(adr, m);
                        d = raeRR.Execute(ComPort);
                        retPV.Value = d[3];
                        break;
                  default:
                        // Returns before quality is set to 192.
                        retPV.Qualit = 4;
                        return retPV;
                }
                retPV.Qualit = 192;
            }
            catch
            {
                // Parse errors, port errors and invalid decoded dates all end here.
                retPV.Qualit = 12;
            }
            return retPV;
        }

        private void ParseAdrPAsw(string pr1, out string adr, out string pasw)
        {
            // For "5|123456" the result is address "5" and password "123456". With no bar, or a
            // bar at position 0, the whole string is the address and the password defaults to
            // "111111".
            int inx = pr1.IndexOf("|");
            if (inx > 0)
            {
                adr = pr1.Substring(0,inx);
                pasw = pr1.Substring(inx+1, pr1.Length - inx-1);
            }
            else
            {
                adr = pr1;
                pasw = "111111";
            }
        }

        private bool OpenChannel(string Name1, object pasw) 
        {
            // Requests access level 1 through the "O1" parameter; the open counts as successful
            // only when quality is 192.
            ParametrValue pp = NewCurrPar(Name1, "O1", "", "", "", pasw);
            if (pp.Qualit == 192)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override object GetArhPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5,  DateTime DateStart, DateTime DateEnd)
        {
            ParametrValue PVRetFault = new ParametrValue();
            PVRetFault.Time = DateTime.Now;
            try
            {
                int t = 0;
                // "3" selects a monthly series and "4" a half-hour series; any other value returns
                // quality 4.
                switch (NameP3)
                {
                    case "3": t = 3; break;
                    case "4": t = 4; break;
                }
                if (t != 3 && t != 4)
                {
                    PVRetFault.Qualit = 4;
                    return PVRetFault;
                }

                string pasw = "";
                ParseAdrPAsw(NameP1, out NameP1, out pasw);
                byte adr = Byte.Parse(NameP1);
                string pref = NameP2.TrimEnd(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
                byte tariff = Byte.Parse(NameP2.Substring(pref.Length));
                // The meter's own clock bounds the range. If that read fails, its ParametrValue is
                // returned in place of a list.
                ParametrValue CurTime = GetCurrPar(NameP1, Commands.D, null, null, null);
                if (CurTime.Qualit != 192) return CurTime;

                DateTime curDate = (DateTime)CurTime.Value;
                // A monthly series compares against the date part only.
                if (t == 3) curDate = curDate.Date;

                DateTime dateStart = DateStart;
                DateTime dateEnd = DateEnd;
                // A range that starts after the meter's current time yields an empty list; the end
                // is clamped to that time.
                if (dateStart > curDate) return new ArrayList();

                if (dateEnd > curDate) dateEnd = curDate;

                // Floors the start to the first of the month, or to :00 or :30.
                if (t == 3) dateStart = new DateTime(dateStart.Year, dateStart.Month, 1);
                if (t == 4) dateStart = new DateTime(dateStart.Year, dateStart.Month, dateStart.Day,
                                                          dateStart.Hour, (dateStart.Minute >= 30 ? 30 : 0), 0);
                // When flooring moved the start earlier than requested, it steps one period
                // forward. Example: 10:40 floors to 10:30 and then becomes 11:00.
                if (DateStart > dateStart)
                {
                    if (t == 3) dateStart = dateStart.AddMonths(1);
                    if (t == 4) dateStart = dateStart.AddMinutes(30);
                }
                // The end is floored but never stepped, so an end of 11:50 becomes 11:30.
                if (t == 4) dateEnd = new DateTime(dateEnd.Year, dateEnd.Month, dateEnd.Day,
                                                        dateEnd.Hour, (dateEnd.Minute >= 30 ? 30 : 0), 0);
                else
                    dateEnd = new DateTime(dateEnd.Year, dateEnd.Month, 1);

                if (dateStart > dateEnd) return new ArrayList();

                // Keyed by slot time, so a successful read later overwrites the placeholder for
                // the same slot.
                Hashtable ht = new Hashtable();
                DateTime date = dateStart;
                DateTime lastRecDate = new DateTime();
                ushort cnt = 0;

                if(t == 3) date = dateStart.Date;
                if (t == 4) 
                {
                  date.AddDays(dateStart.Day);
                  date.AddHours(dateStart.Hour);
                  if (dateStart.Minute >= 30) date.AddMinutes(30);

                  Commands.ReadArchiveLastRecord rarlr = new Commands.ReadArchiveLastRecord(adr);
                  // cnt and lastRecDate give the memory address and time of the newest half-hour
                  // record; every older slot is located relative to them.
                  cnt = rarlr.Execute(ComPort, out lastRecDate);
                }

                // Adds a quality-0 placeholder for each slot from the start up to, but not
                // including, the end. The end slot appears only if its read succeeds.
                while (date < dateEnd)
                {
                    ParametrValue pv1 = new ParametrValue();
                    pv1.Qualit = 0;
                    pv1.Time = date;
                    ht[date] = pv1;

                    if (t == 3) date = date.AddMonths(1);
                    if (t == 4) date = date.AddMinutes(30);
                }

                // For half-hour series the first loop already leaves date equal to dateEnd,
                // because both lie on the 30-minute grid.
                if (t == 3) date = dateEnd.Date;
                DateTime date2 = DateTime.MinValue;
                while (date >= dateStart)
                {
                    double[] d = new double[4];

                    if (t == 3) //month
                    {
                        // Only slots within 12 months of the meter date are read. Anything older
                        // stops the loop and keeps its placeholder.
                        if (date > curDate.AddMonths(-12))
                        {
                            byte mnt = (byte)date.Month;
                            // Sends the previous month's number, with January wrapping to 12; a
                            // March slot sends month 2.
                            if(mnt == 1) mnt = 12; else mnt--;
                            Commands.ReadMonthlyArchive pamp =
                               new Commands.ReadMonthlyArchive(adr, mnt, tariff);
                            d = pamp.Execute(ComPort);
                        }
                        else
                            break;
                    }

                    if (t == 4) // 30min
                    {
                      // Counts 30-minute steps back from the last record, and each step moves the
                      // memory address down by 16. Example: last record 12:00 and slot 10:30 give
                      // nc = 3, so the address is cnt - 48. Slots outside 0..4095 are not read, d
                      // stays zero and date2 stays MinValue.
                      int nc = (int)((lastRecDate - date).TotalMinutes/30.0);
                      date2 = DateTime.MinValue;
                      if(nc >=0 && nc < 4096)
                      {
                        Commands.ReadHalfHourArchive is49 =
                            new Commands.ReadHalfHourArchive(adr, (ushort)(cnt-(nc*16)));
                        d = is49.Execute(ComPort, out date2);
                      }
                    }
                    double v = 0;
                    switch (pref)
                    {
                        case Commands.AF:
                            v = d[0];
                            break;
                        case Commands.AR:
                            v = d[1];
                            break;
                        case Commands.RF:
                            v = d[2];
                            break;
                        case Commands.RR:
                            v = d[3];
                            break;
                    }
                    // Negative and NaN values are skipped.
                    if(v>=0)
                    {
                      // A half-hour value is kept only when the record's own timestamp equals the
                      // slot, so a record found at a different time is not filed under this slot.
                      if ((t == 3) || (date2 == date))
                      {
                        ParametrValue pv1 = new ParametrValue();
                        pv1.Time = date;
                        pv1.Value = v;
                        pv1.Qualit = 192;
                        ht[pv1.Time] = pv1;
                      }
                    }
                    if (t == 3) date = date.AddMonths(-1);
                    if (t == 4) date = date.AddMinutes(-30);
                }
                
                // Hashtable enumerates Keys and Values in matching order. Sorting the keys with
                // the values alongside returns the entries in ascending time order.
                DateTime[] keys = new DateTime[ht.Keys.Count];
                ht.Keys.CopyTo(keys, 0);
                ParametrValue[] vals = new ParametrValue[ht.Values.Count];
                ht.Values.CopyTo( vals, 0);
                Array.Sort(keys, vals);
                return new ArrayList(vals);

            }
            catch
            {
                // On any exception the method returns a single ParametrValue with quality 12 in
                // place of the list.
                PVRetFault.Qualit = 12;
            }
            return PVRetFault;
        }
        
    }
}
