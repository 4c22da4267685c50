  /*
   * Reads and writes a family of serial counting devices, which the Model value (1 to 5) tells
   * apart, over a request/reply protocol. Each frame carries a 4-byte device address parsed from a
   * hex string, a command byte, a 16-bit register address, two data bytes and a CRC-16. GetCurrPar
   * and NewCurrPar read or write one value, chosen by the first character of NameP2. GetCurrPars
   * batches neighbouring counter channels into single reads, and GetArhPar walks one channel's
   * ring of hourly, daily or monthly 4-byte records backwards from the device's own pointer. All
   * traffic passes through GetRegisters and SetRegistr, which build the frame in the shared
   * WriteArr buffer for ComPort.SendArray, while FindE judges when a received reply is complete.
   * Model must be set first, for example by reading parameter T, because nearly every address,
   * byte order and decoding is chosen by a switch on it, falling back to 0, -1 or null outside 1
   * to 5.
   */
  using System;
  using SerialTepl;
  using DeviceWork;
  using System.Collections;
  


  namespace MelteRa
  {

/// <summary>
/// Keeps the current archive read's positions and the last computed CRC in fields, and builds every
/// outgoing frame in the one WriteArr buffer, so each request overwrites the previous frame and the
/// archive fields hold only the latest GetArhiv call's state.
/// </summary>
public class Pulsar:DeviceBase
  {

  #region  private variables

   /// <summary>
   /// Register that holds the device's pointer for the archive being read; GetArhiv sets it from
   /// HourPointArh, DayPointArh or MonthPointArh before reading the pointer.
   /// </summary>
   private ushort PointArhAdr;
   /// <summary>
   /// Oldest record of the current GetArhiv batch, counted in records back from the device pointer.
   /// </summary>
   private ushort PositionArh;
   /// <summary>
   /// Newest record of the current batch, counted back from the pointer the same way; its address
   /// shows whether the batch runs past the end of the ring.
   /// </summary>
   private ushort PositionArh2;
   /// <summary>
   /// Start address of the selected channel's block in the selected archive, used to shorten a
   /// batch that would run past the block's end.
   /// </summary>
   private ushort TopArhAdr;
   /// <summary>
   /// Number of records GetArhiv returns for the clipped range, inclusive of both ends.
   /// </summary>
   private int RecCount;
   /// <summary>
   /// Archive kind set by GetArhPar: 1 steps by hours, 2 by days, 3 by months; a NameP3 other than
   /// "1", "2" or "3" leaves the value from the previous call in place.
   /// </summary>
   private int TypeArh;

    /// <summary>
    /// Two CRC bytes, low byte first, from the latest CRC call; every frame built or checked
    /// overwrites it.
    /// </summary>
    private byte []crc;

    /// <summary>
    /// Helper built in the constructor around this instance; it supplies the register addresses and
    /// byte conversions used by the N and M parameters.
    /// </summary>
    private StatRM statrm;
  #endregion

  #region  parametrs
   /// <summary>
   /// Most data bytes asked for in one archive request; with 4-byte records each GetArhiv batch
   /// holds at most 20 / 4 = 5 records.
   /// </summary>
   private ushort MaxDataByte = 20;
   /// <summary>
   /// Size in bytes of one counter value, both in the current-value registers and in each archive
   /// record.
   /// </summary>
   private ushort LenData = 4;
   /// <summary>
   /// Base address of the W values; channel n sits at 892 + 4*(n-1), so channel 3 is written at
   /// 900.
   /// </summary>
   private ushort AddAdr = 892;
        /// <summary>
        /// Base address of the current counters; channel n sits at 512 + 4*(n-1), so channel 3 is
        /// at 520 and neighbouring channels are 4 bytes apart, which GetCurrPars relies on when
        /// grouping.
        /// </summary>
        private ushort ChannelCurrAdr = 512;
  #endregion

  #region Adress

    /// <summary>
    /// Start of the six date and time bytes, read and written as three 2-byte registers; models 2
    /// and 3 share one address, and the byte order is set by GetDate and BytesDate.
    /// </summary>
    private ushort DateTimeCurrAdr
    {
            get
            {
                switch(Model)
                {case 1:
                        return 584;
                    case 2:
                        return 576;
                    case 5:
                        return 564;
                    case 3:
                        return 576;
                    case 4:
                        return 596;
                    default:
                        return 0;
                }
             }
        }
 /// <summary>
 /// Register with the hourly archive pointer; for every model DayPointArh follows at +2 and
 /// MonthPointArh at +4, which lets parameter P clear all three and parameter B read all three as
 /// one 6-byte block.
 /// </summary>
 private ushort HourPointArh
        {
    get
    {
    switch(Model)
    {
    case 1:
    return 568;
    case 2:
    return 552;
    case 5:
    return 552;
    case 3:
    return 588;
    case 4:
    return 576;
    default:
    return 0;
    }
    }
  }
 /// <summary>
 /// Daily archive pointer register, always HourPointArh + 2 for models 1 to 5.
 /// </summary>
 private ushort DayPointArh
{
    get
    {
    switch(Model)
    {
    case 1:
    return 570;
    case 2:
    return 554;
    case 5:
    return 554;
    case 3:
    return 590;
    case 4:
    return 578;
    default:
    return 0;
    }
    }
}

 /// <summary>
 /// Number of channels per model; it sizes the per-channel array TestSensors returns, which S
 /// parameters index by channel number.
 /// </summary>
 public ushort ChannelMax
    {
    get
    {
    switch(Model)
    {
    case 1:
    return 6;
    case 2:
    return 10;
    case 5:
    return 10;
    case 3:
    return 16;
    case 4:
    return 16;
    default:
    return 0;
    }
    }
}

    /// <summary>
    /// Start of the six bytes that parameter E reads and that writing E clears; only models 4 and 5
    /// have a nonzero address here.
    /// </summary>
    public ushort ErrorTimeAdr
    {
    get
    {
    switch(Model)
    {
    case 1:
    return 0;
    case 2:
    return 0;
    case 5:
    return 558;
    case 3:
    return 0;
    case 4:
    return 584;
    default:
    return 0;
    }
    }
}

    /// <summary>
    /// Start of two filter registers; models 1 to 3 hold the D value first and the P value at +2,
    /// model 5 the reverse, and both GetCurrPar F and NewCurrPar F follow that split.
    /// </summary>
    private ushort FilterAdress
{
    get
    {
    switch(Model)
    {
    case 1:
    return 580;
    case 2:
    return 584;
    case 5:
    return 570;
    case 3:
    return 584;
    case 4:
    return 636;
    default:
    return 0;
    }
    }
}


    /// <summary>
    /// Monthly archive pointer register, always HourPointArh + 4 for models 1 to 5.
    /// </summary>
    private ushort MonthPointArh
{
    get
    {
    switch(Model)
    {
    case 1:
    return 572;
    case 2:
    return 556;
    case 5:
    return 556;
    case 3:
    return 592;
    case 4:
    return 580;
    default:
    return 0;
    }
    }
}
 /// <summary>
 /// Same type register for every model, so GetDeviceType can read it before Model is known.
 /// </summary>
 private ushort AdrTypeDev
{
  get
  {
  return 582;
  }
}
 /// <summary>
 /// Register read by GetKvarc; models 1 to 3 share one address and use only the top two bits of its
 /// second byte.
 /// </summary>
 private ushort AdrKvarc
{
    get
    {
    switch(Model)
    {
    case 1:
    return 51;
    case 2:
    return 51;
    case 5:
    return 584;
    case 3:
    return 51;
    case 4:
    return 624;
    default:
    return 0;
    }
    }
}

 /// <summary>
 /// Base of the four A registers, the same for all models; NewCurrPar writes An at 574 + 2*(n-1),
 /// and GetACP reads all four from here.
 /// </summary>
 private ushort AdrACP
{
    get
    {
    return 574;
    }
}


    /// <summary>
    /// Start of channel 1's daily block; channel n's block begins LenData*(n-1)*LenDayArh bytes
    /// later, so model 1 channel 2 starts at 26116 + 720.
    /// </summary>
    private ushort BeginDayArh
    {
        get
        {
                switch(Model)
                {
                    case 1:
                        return 26116;
                    case 2:
                        return 43396;
                    case 5:
                        return 43396;
                    case 3:
                        return 52384;
                    case 4:
                        return 52384;
                    default:
                        return 0;
                }
             }
        }

    /// <summary>
    /// Start of channel 1's hourly block; model 1 channel 2 begins at 196 + 4*1*1080 = 4516.
    /// </summary>
    private ushort BeginHourArh
    {
        get
        {
                switch(Model)
                {
                    case 1:
                        return 196;
                    case 2:
                        return 196;
                    case 5:
                        return 196;
                    case 3:
                        return 160;
                    case 4:
                        return 160;
                    default:
                        return 0;
                }
             }
        }

    /// <summary>
    /// Start of channel 1's monthly block, laid out per channel like the hourly and daily blocks.
    /// </summary>
    private ushort BeginMonthArh
    {
        get
        {
                switch(Model)
                {
                    case 1:
                        return 30436;
                    case 2:
                        return 50596;
                    case 5:
                        return 50596;
                    case 3:
                        return 63904;
                    case 4:
                        return 63904;
                    default:
                        return 0;
                }
             }
    }

    /// <summary>
    /// Ring length in records of one channel's hourly archive; GetArhiv never reaches further back
    /// than this many hours, counting the current one.
    /// </summary>
    private ushort LenHourArh
    {
        get
        {
                switch(Model)
                {
                    case 1:
                        return 1080;
                    case 2:
                        return 1080;
                    case 5:
                        return 1080;
                    case 3:
                        return 816;
                    case 4:
                        return 816;
                    default:
                        return 0;
                }
             }
    }


    /// <summary>
    /// Ring length in daily records, 180 for each known model.
    /// </summary>
    private ushort LenDayArh
    {
            get
            {
            switch(Model)
            {
            case 1:
            return 180;
            case 2:
            return 180;
            case 5:
            return 180;
            case 3:
            return 180;
            case 4:
            return 180;
            default:
            return 0;
            }
         }
    }

    /// <summary>
    /// Ring length in monthly records, 24 for each known model; month requests are clipped to the
    /// 24 months ending with the device's current month.
    /// </summary>
    private ushort LenMonthArh
    {
    get
    {
    switch(Model)
    {
    case 1:
    return 24;
    case 2:
    return 24;
    case 5:
    return 24;
    case 3:
    return 24;
    case 4:
    return 24;
    default:
    return 0;
    }
    }
}

    /// <summary>
    /// Register whose second byte NewCurrPar D rewrites after setting the clock on models 1 to 3;
    /// model 4 maps to 0 and is never given that extra write.
    /// </summary>
    private ushort DayMonth
    {
        get
        {
                switch(Model)
                {
                    case 1:
                        return 590;
                    case 2:
                        return 582;
                    case 5:
                        return 582;
                    case 3:
                        return 582;
                    case 4:
                        return 0;
                    default:
                        return 0;
                }
             }
        }

  /// <summary>
  /// Returns the start of the last record slot in channel NChannel's block, Begin + 4*N*Len - 4;
  /// model 1 hourly channel 1 gives 196 + 4320 - 4 = 4512. Unknown archive types give 0.
  /// </summary>
  private ushort MaxAdrValueArh(ref int TypeArh,ref ushort NChannel)
  {
    switch(TypeArh)
    {
      case 1:
            return (ushort)(BeginHourArh + 4*NChannel*LenHourArh -LenData);
      case 2:
            return (ushort)(BeginDayArh + 4*NChannel*LenDayArh - LenData);
      case 3:
            return (ushort)(BeginMonthArh + 4*NChannel*LenMonthArh - LenData);
      default:
            return 0;
    }
  }

  /// <summary>
  /// Turns a record position, counted back from the device pointer, into a byte address inside
  /// channel NChannel's ring. PointArh is taken as a byte offset from the channel's block start,
  /// each step back subtracts 4 bytes, and a result below the block start wraps once by the ring's
  /// size in bytes.
  /// </summary>
  private ushort DataArhAdr(ref ushort PointArh, ref ushort PositionArh, ref int TypeArh, ref ushort NChannel)
  {  
    int retVal, i;
    ushort BeginChannel;
    switch(TypeArh)
    {
      case 1:
            BeginChannel=(ushort)(BeginHourArh+LenData*(NChannel-1)*LenHourArh);
            // Model 1 hourly channel 1: block start 196, PointArh 8 and PositionArh 5 give 196 + 8
            // - 20 = 184, which is below the block, so i = -12 and the wrap yields 196 + 4320 - 12
            // = 4504.
            retVal= BeginChannel + PointArh -4*PositionArh;
            i=retVal-BeginChannel;
            if(i<0)
            {
                retVal=(ushort)(BeginChannel + LenHourArh*4+i);
            }
            break;
      case 2:
            // Daily and monthly cases use the same steps with their own block start and ring
            // length; LenData is the same 4 that the hourly case writes out.
            BeginChannel=(ushort)(BeginDayArh+LenData*(NChannel-1)*LenDayArh);
            retVal = BeginChannel + PointArh-4*PositionArh;
            i=retVal-BeginChannel;
            if(i<0)
            {
                retVal=BeginChannel+LenData*LenDayArh+i;
            }
            break;
      case 3:
            BeginChannel=(ushort)(BeginMonthArh+LenData*(NChannel-1)*LenMonthArh);
            retVal = BeginChannel + PointArh-4*PositionArh;
            i=retVal-BeginChannel;
            if(i<0)
            {
                retVal=BeginChannel+LenData*LenMonthArh+i;
            }
            break;
      default:
            retVal = 0;
            break;
    }
    return (ushort) retVal;
  }

  /// <summary>
  /// Counts whole periods between DateArh and DateCurr: truncated hours or days, or for months the
  /// number of one-month steps from DateArh needed to reach or pass DateCurr, so two first-of-month
  /// dates three months apart give 3. GetArhiv passes both dates already floored to the period.
  /// </summary>
  private ushort GetPositionAdh(ref DateTime DateCurr,ref DateTime DateArh, ref int TypeArh)
  {
    ushort Position=0;
    TimeSpan TimeDif = DateCurr-DateArh;
    switch(TypeArh)
    {
    case 1:
    {
        Position=(ushort)(TimeDif.TotalHours);
        break;
    }
    case 2:
        {
        Position=(ushort)(TimeDif.TotalDays);
        break;
        }
    case 3:
        {
        Position=0;
        DateTime D1=DateArh;
        while(D1<DateCurr)
        {
        D1=D1.AddMonths(1);
        Position++;
        }
        break;
        }
        }
        return Position;
    }

  /// <summary>
  /// Combines the two bytes of a pointer register: models 1 to 3 read them high byte first, models
  /// 4 and 5 low byte first, so bytes 0x01, 0x20 give 288 or 8193.
  /// </summary>
  private ushort PointArh( byte Bs, byte Bm)
  {
     switch(Model)
    {
        case 1:
            return (ushort) (256*Bs + Bm);
        case 2:
            return (ushort) (256*Bs + Bm);
        case 5:
            return (ushort) (256*Bm + Bs);
        case 3:
            return (ushort) (256*Bs + Bm);
        case 4:
            return (ushort) (256*Bm + Bs);
        default:
            return 0;
    }
  }

  /// <summary>
  /// Reads channel NChannel's archive of kind TypeArh for Date1..Date2 and returns an ArrayList of
  /// ParametrValue, one per period, oldest first. Every failure or empty range returns a single
  /// ParametrValue instead, so callers must test the type they get back. The range is first aligned
  /// and clipped against the device's clock and ring length, then read forward in time in batches
  /// of up to five records.
  /// </summary>
  private object GetArhiv(ref System.DateTime Date1, ref System.DateTime Date2, ref int TypeArh, ref ushort NChannel, ref string numb)
    {
    // Cleared at the start so that a StopRead raised during this read ends the batch loop after
    // the batch in progress.
    StopRead=false;
     DateTime dtInArh, dtbeg;
     // The device clock, not the PC clock, anchors positions: each record's position is its
     // distance in periods from the device's current period.
     ParametrValue PVD=GetCurrPar(numb, "D", "", "", "");
     if(PVD.Qualit==192)
     {
     DateTime DTCurr=(DateTime)PVD.Value;
     DateTime DTCurrFloor, Date2Arh;
     System.TimeSpan TimeArh1;
     int kTimeArh;

     switch(TypeArh)
     {
     case 1: 
               // Rounds Date1 up to a whole hour, so 10:15 starts at 11:00 while 10:00 stays at
               // 10:00.
               dtbeg=new DateTime(Date1.Year, Date1.Month, Date1.Day, Date1.Hour, 0,0,0);
                if(Date1.Minute>0 | Date1.Second>0 | Date1.Millisecond>0 ) dtbeg=dtbeg.AddHours(1);
                DTCurrFloor=new DateTime(DTCurr.Year,DTCurr.Month,DTCurr.Day,DTCurr.Hour,0,0,0);
               Date2Arh= new DateTime(Date2.Year, Date2.Month, Date2.Day, Date2.Hour,0,0,0);
               // Span in hours from dtbeg through the current hour inclusive; if it exceeds the
               // ring length the start moves later by the excess. With 1080 hours and a span of
               // 1100, kTimeArh = -20 and dtbeg moves 20 hours later.
               TimeArh1=DTCurrFloor.AddHours(1)-dtbeg;
               kTimeArh=(int) (LenHourArh-TimeArh1.TotalHours);
               if(kTimeArh<0)
               {
                    dtbeg=dtbeg.AddHours(-kTimeArh);
               }
               break;
      case 2:
                // Same as the hourly case in days: any time after midnight rounds up to the next
                // day, and the start is clipped to the last LenDayArh days including today.
                dtbeg=new DateTime(Date1.Year, Date1.Month, Date1.Day, 0,0,0,0);
               if(Date1.Hour>0|Date1.Minute>0|Date1.Second>0|Date1.Millisecond>0) dtbeg=dtbeg.AddDays(1);
                  DTCurrFloor=new DateTime(DTCurr.Year,DTCurr.Month,DTCurr.Day,0,0,0,0);
                Date2Arh=new DateTime(Date2.Year, Date2.Month, Date2.Day,0,0,0,0);
                TimeArh1=DTCurrFloor.AddDays(1)-dtbeg;
               kTimeArh=(int) (LenDayArh-TimeArh1.TotalDays);
               if(kTimeArh<0)
               {
                    dtbeg=dtbeg.AddDays(-kTimeArh);
               }
                break;
      case 3:
                 // Rounds Date1 up to the first of a month unless it already falls exactly at
                 // midnight on the first.
                 dtbeg=new DateTime(Date1.Year, Date1.Month, 1,0,0,0,0);
                if(Date1.Day>1|Date1.Hour>0|Date1.Minute>0|Date1.Second>0|Date1.Millisecond>0)
                {
                               dtbeg=dtbeg.AddMonths(1);
                }
                Date2Arh= new DateTime(Date2.Year, Date2.Month, 1,0,0,0,0);
                DTCurrFloor=new DateTime(DTCurr.Year,DTCurr.Month,1,0,0,0,0);
                int kTimeArh2=0;
                // Steps the start forward until it is later than the current month minus
                // LenMonthArh; a start 30 months back stops at k = 7, leaving 23 months back, so
                // at most 24 months are read including the current one.
                if(dtbeg<DTCurrFloor)
               {
                        while(dtbeg.AddMonths(kTimeArh2)<=DTCurrFloor.AddMonths(-LenMonthArh))
                        {
                           kTimeArh2++;
                        }
                }
               dtbeg=dtbeg.AddMonths(kTimeArh2);
                break;
      default:
                dtbeg=new DateTime(0);
                Date2Arh=new DateTime(0);
                DTCurrFloor=new DateTime(1);
                break;
    }

    // The end never passes the device's current period, so no record is asked for beyond the
    // latest one written.
    if(Date2Arh>DTCurrFloor) Date2Arh=new DateTime(DTCurrFloor.Ticks);

    // When clipping leaves the start after the end, no device read happens and the single value
    // with quality 2097152 below is returned.
    if(dtbeg<=Date2Arh)
    {

    switch(TypeArh)
    {
    case 1:
        {
        PointArhAdr=HourPointArh;
        break;
        }    
    case 2:
        {
        PointArhAdr=DayPointArh;
        break;
        }
    case 3:
        {
        PointArhAdr=MonthPointArh;
        break;
        }
        }
    // Reads the one pointer register with command 3; no reply ends in a single quality-12 value
    // and DeviceError 12.
    byte[] PointArr = GetRegisters(ref numb, 3, PointArhAdr, 1);
    if(PointArr!=null)
    { 
         ushort PointArhAbs=PointArh(PointArr[0],PointArr[1]);
        ushort kLen;
        kLen=MaxDataByte;
        int lenpar;
        lenpar= LenData;
        // Collects one ParametrValue per record in time order, starting at dtbeg.
        ArrayList arhrep=new ArrayList();
        dtInArh=dtbeg;
        // Scratch buffer reused for every 4-byte record; for model 1 GetArh converts it in place,
        // which is harmless because it is refilled before each decode.
        byte[] arhrep15=new byte[LenData];
         TimeSpan  SpanTime = Date2Arh-dtbeg;

        switch(TypeArh)
        {
        case 1:
            {
                // Hours and days are counted inclusively: a start at 08:00 and an end at 12:00
                // give 5 records.
                RecCount=(ushort)(SpanTime.TotalHours+1);
                TopArhAdr = (ushort)(BeginHourArh+LenData*(NChannel-1)*LenHourArh);
                break;
            }
        case 2:
            {
                RecCount=(ushort) (SpanTime.TotalDays+1);
                TopArhAdr = (ushort)(BeginDayArh+LenData*(NChannel-1)*LenDayArh);
                break;
            }
        case 3:
            {
                TopArhAdr=(ushort)(BeginMonthArh+LenData*(NChannel-1)*LenMonthArh);
                RecCount=0;
                // Counts months from dtbeg through Date2Arh inclusive, always at least one, then
                // resets dtInArh to the start for timestamping.
                do
                {
                    dtInArh=dtInArh.AddMonths(1);
                    RecCount++;
                }while (dtInArh<=Date2Arh);
                dtInArh=dtbeg;
                break;
            }
        }
        ushort rec=0;
        // Position of the oldest requested record; later records are reached by subtracting the
        // number already read.
        ushort PositionAbsolut=GetPositionAdh(ref DTCurrFloor, ref dtbeg, ref TypeArh);
            do
            {

                
                 // At most 5 records per request, fewer for the last batch so rec never passes
                 // RecCount.
                 ushort recr=(ushort)(kLen/LenData);
                 if(rec+recr>=RecCount) recr=(ushort) (RecCount - rec);


                // Oldest record of this batch, still counted back from the device pointer.
                PositionArh=(ushort)(PositionAbsolut-rec);
                ushort Adr=DataArhAdr(ref PointArhAbs , ref PositionArh, ref TypeArh, ref NChannel);
                // Newest record of this batch lies recr - 1 positions nearer the pointer.
                if(RecCount-(recr+rec)>=0)
                {
                    PositionArh2=(ushort)(PositionArh-recr+1); // Переводим в значения
                }
                else
                {
                    PositionArh2=(ushort)(PositionAbsolut-RecCount+1);
                }

                ushort Adr2=DataArhAdr(ref PointArhAbs, ref PositionArh2, ref TypeArh, ref NChannel); //Переводим в значения

                // Older records normally sit at lower addresses; a positive difference means the
                // batch runs past the block's end, so recr is cut to the records before the end
                // and the rest come in the next pass. Model 1 hourly channel 1 with Adr 4508 and
                // the newest at 204 gives recr = 5 - (204 - 196)/4 - 1 = 2, reading slots 4508 and
                // 4512.
                int dif=Adr-Adr2;
                if(dif>0)
                {                
                    recr=(ushort)(recr-(Adr2-TopArhAdr)/4-1);
                }


                // Byte count of the batch; the request asks for half as many 2-byte registers with
                // command 101, whose replies FindE sizes from the byte count at index 5.
                ushort QLen=(ushort)(recr*4);


                byte[] AnswRep=GetRegisters(ref numb, 101,Adr,(ushort) (QLen/2));
                if(AnswRep!=null)
                {
                    // Splits the reply into 4-byte records decoded by GetArh; a negative result
                    // marks quality 4 and leaves Time and Value unset.
                    for(int k=0; k<recr;k++)
                    {
                        int s1=lenpar*k;
                        int s11=s1;
                        for(; s11<s1+lenpar; s11++)
                        {
                            arhrep15[s11-s1]=AnswRep[s11];
                        }

                        long t1=GetArh(arhrep15);
                        ParametrValue PV=new ParametrValue();
                        if(t1<0)
                        {
                            PV.Qualit=4;
                        }
                        else
                        {
                            PV.Time=dtInArh;
                            PV.Value=t1;
                            // Model 4 raw values 0xFFFFFFFF - 15 and 0xFFFFFFFF - 14 get qualities
                            // 80 and 84 instead of 192, with the raw value kept.
                            if(Model==4)
                            {
                                if((long)PV.Value==0xFFFFFFFF-15)
                                 {
                                  PV.Qualit=80;
                                 }
                                else if((long)PV.Value==0xFFFFFFFF-14)
                                 {
                                  PV.Qualit=84;
                                 }
                                else
                                 {
                                  PV.Qualit=192;
                                 }
                            }
                            else
                            {
                                PV.Qualit=192;
                            }
                        }
                       arhrep.Add(PV);
                       // Each record is stamped one period after the previous one, starting at
                       // dtbeg.
                       switch(TypeArh)
                        {
                            case 1:
                                {
                                    dtInArh=dtInArh.AddHours(1);
                                    break;
                                }
                            case 2:
                                {
                                    dtInArh=dtInArh.AddDays(1);
                                    break;
                                }
                            case 3:
                                {
                                    dtInArh=dtInArh.AddMonths(1);
                                    break;
                                }
                         }
                    }
                    // A stop request is honoured only between batches, so a stopped read returns
                    // whole batches.
                    rec=Convert.ToUInt16(rec+recr);
                    if(StopRead) break;
                }
                else
                {
                // A batch with no reply ends the read: the records collected so far are returned
                // with DeviceError 12.
                rec=(ushort)RecCount;
                DeviceError=12;
                return arhrep;
                }
            }while(rec<(RecCount));

            // Every batch answered: DeviceError 192 and the full list.
            DeviceError=192;
        return arhrep;
        
    }
    else
        {
        // Pointer unreadable: a single value stamped with the PC clock, not a list.
        ParametrValue ParV=new ParametrValue();
        ParV.Time=DateTime.Now;
        ParV.Qualit=12;
        DeviceError=12;
        return ParV;
        }
    }
    else
    {
        // Empty range after clipping; DeviceError is left as it was.
        ParametrValue PVs=new ParametrValue();
        PVs.Qualit=2097152;
        PVs.Time=DateTime.Now;
        return PVs;
    }
    }
    else
    {
    // Device clock unreadable: its own ParametrValue is returned as the result.
    DeviceError=12;
    return PVD;
    }
    }

  /// <summary>
  /// Encodes a counter as the 4 bytes GetCurr decodes for the same model. Hex digits AABBCCDD
  /// become CC DD AA BB for models 2 and 3 and DD CC BB AA for models 4 and 5; model 1 takes the
  /// decimal digits as BCD, so 12345678 becomes 0x56 0x78 0x12 0x34.
  /// </summary>
  private byte[] BytesCurr(ref long NewValue)
  {
    byte[] NewValue2=new byte[4];
    string sNew;
    if(2==Model|3==Model)
    {
        // The hex string is left-padded to 8 digits and only its first 8 are used.
        sNew=NewValue.ToString("X");
        for(; sNew.Length<8;sNew="0"+sNew);
        NewValue2[3]=Convert.ToByte(sNew.Substring(2,2),16);
            NewValue2[2]=Convert.ToByte(sNew.Substring(0,2),16);
            NewValue2[1]=Convert.ToByte(sNew.Substring(6,2),16);
            NewValue2[0]=Convert.ToByte(sNew.Substring(4,2),16);

    }
    if(1==Model)
    {
      // A negative value puts a minus sign among the digits, hex parsing fails and the result is
      // null, which NewCurrPar reports as quality 84.
      try
       {
        string temp;
            temp=NewValue.ToString();
            for(; temp.Length<8;temp="0"+temp);
            NewValue2[2]=Convert.ToByte(temp.Substring(0,2),16);
            NewValue2[3]=Convert.ToByte(temp.Substring(2,2),16);
            NewValue2[0]=Convert.ToByte(temp.Substring(4,2),16);
            NewValue2[1]=Convert.ToByte(temp.Substring(6,2),16);
       }
      catch
      {
        NewValue2=null;
      }
    }

    if(4==Model | 5==Model)
    {
        sNew=NewValue.ToString("X");
        for(; sNew.Length<8;sNew="0"+sNew);
        NewValue2[3]=Convert.ToByte(sNew.Substring(0,2),16);
        NewValue2[2]=Convert.ToByte(sNew.Substring(2,2),16);
            NewValue2[1]=Convert.ToByte(sNew.Substring(4,2),16);
            NewValue2[0]=Convert.ToByte(sNew.Substring(6,2),16);
    }

    return NewValue2;
   }

        /// <summary>
        /// Returns the first byte of the register for models 4 and 5, or the top two bits of its
        /// second byte (0 to 3) for models 1 to 3; -1 means no reply or another model.
        /// </summary>
        private int GetKvarc(string Numb)
        {
        int retVal=-1;

            byte[] ByteKvarc;
            if(Model==5 | Model==4)
            {
                ByteKvarc=GetRegisters(ref Numb, 3, AdrKvarc,1);
                if(ByteKvarc!=null)
                {
                    retVal=ByteKvarc[0];
                }
            }

            if(Model==1|Model==2|Model==3)
            {
                        ByteKvarc=GetRegisters(ref Numb, 3, AdrKvarc,1);
                        if(ByteKvarc!=null)
                        {
                            retVal=(ByteKvarc[1]>>6);
                        }
            }

            return retVal;

        }

        /// <summary>
        /// Sends command 51 with address and count 0; GetRegisters returns the single byte at reply
        /// offset 7. Both model branches read it the same way, and -1 means no reply or another
        /// model.
        /// </summary>
        private int GetVersion(string Numb)
        {
        int retVal=-1;

            byte[] ByteKvarc;
            if(Model==5 | Model==4)
            {
                ByteKvarc=GetRegisters(ref Numb, 51, 0,0);
                if(ByteKvarc!=null)
                {
                    retVal=ByteKvarc[0];
                }
            }

            if(Model==1|Model==2|Model==3)
            {
                        ByteKvarc=GetRegisters(ref Numb, 51, 0,0);
                        if(ByteKvarc!=null)
                        {
                            retVal=(ByteKvarc[0]);
                        }
            }
            
            return retVal;

        }

        /// <summary>
        /// Model 5 only: four registers from AdrACP, each a word stored low byte first, so bytes
        /// 0x10, 0x27 give 10000. Other models get null, which GetCurrPar A reports as quality 12.
        /// </summary>
        private ushort[] GetACP(string Numb)
        {
        ushort[] ret=null;
        if(Model==5)
        {
            byte[] cur=GetRegisters(ref Numb, 3, AdrACP, 4);
            if(cur!=null)
            {
                ret=new ushort[4];
                for(int i=0; i<ret.Length;i++)
                {
                    ret[i]=(ushort) (256*cur[2*i+1]+cur[2*i]);
                }
            
            }
        
        }

        return ret;
        }


    /// <summary>
    /// Builds one byte per channel, 0 or 1 taken from a bit mask for models 1 to 4, or the device's
    /// own byte per channel for model 5; null when there is no reply or the model is unknown.
    /// </summary>
    private byte[] TestSensors(string Numb)
    {
        byte[] retVal=null;
        if(Model==2|Model==3|Model==1)
        {
            // Command 103 returns two bytes from reply offset 5; bit i of the word, low byte
            // first, becomes channel i + 1, so 0x0005 flags channels 1 and 3.
            byte[] CheckSens=GetRegisters(ref Numb, 103, 0, 0);
            if(CheckSens!=null)
            {
                retVal=new byte[ChannelMax];
                ushort ret=(ushort) (256*CheckSens[1] + CheckSens[0]);
                ushort mask=1;

                for(int i=0; i<ChannelMax; i++)
                {
                    retVal[i]=(byte) (mask & ret>>i);
                }
            }
        }

        if(Model==5)
        {
            // Five registers give 10 bytes, exactly ChannelMax for model 5.
            byte[] CheckSens=GetRegisters(ref Numb, 3, 586, 5);
            if(CheckSens!=null)
            {
                retVal=new byte[ChannelMax];
                for(int i=0; i<ChannelMax; i++)
                {
                retVal[i]=CheckSens[i];
                }
            }
        }

       if(Model==4)
       {
            // Model 4 keeps its 16-channel mask in the single register at 626, low byte first.
            byte[] CheckSens=GetRegisters(ref Numb, 3, 626, 1); 
            if(CheckSens!=null)
            {
                retVal=new byte[ChannelMax];
                ushort ret=(ushort) (CheckSens[0] + 256*CheckSens[1]);
                ushort mask=1;
                for(int i=0; i<ChannelMax; i++)
                {
                    retVal[i]=(byte) (mask & ret>>i);
                }
            }
       }

        return retVal;
    }

        /// <summary>
        /// Returns the two filter values, the first from FilterAdress and the second from
        /// FilterAdress + 2. Models 1 to 3 store words high byte first scaled by 32.768, so 0x0147
        /// reads as about 9.98; model 5 returns raw words that GetCurrPar F scales; model 4 gets
        /// null.
        /// </summary>
        private double[] GetFilter(string Numb)
        {
            double[] retVal=null;
        if(Model==2|Model==3|Model==1)
        {    
                byte[] filter=GetRegisters(ref Numb, 3, FilterAdress, 2);
                if(filter!=null)
                {
                    retVal=new double[2];
                    retVal[0]=(256*filter[0]+filter[1])/32.768;
                    retVal[1]=(256*filter[2]+filter[3])/32.768;
                }
        }

        if(Model==5)
        {
            byte[] filter=GetRegisters(ref Numb, 3, FilterAdress, 2);
            if(filter!=null)
            {
                retVal=new double[2];
                retVal[0]=256*filter[1]+filter[0];
                retVal[1]=256*filter[3]+filter[2];
            }
         }

        if(Model==4)
        {

        }

        return retVal;

    }


    /// <summary>
    /// Decodes a current counter. Models 2 and 3 store the low 16-bit half first, each half high
    /// byte first; models 4 and 5 are plain low byte first; model 1 is BCD whose digit pairs are
    /// weighted 100, 1, 1000000, 10000 in byte order. Returns -1 for bad BCD or an unknown model.
    /// </summary>
    private long GetCurr(byte[] Answ)
    {
        if(Model==2|Model==3)
        {
            return 256L*Answ[0]+Answ[1]+65536L*Answ[3]+16777216L*Answ[2];
        }
        else if(Model==4 | Model==5)
        {
            return Answ[0]+256L*Answ[1]+65536L*Answ[2]+16777216L*Answ[3];
        }
        else if(Model==1)
        {
    try
        {
                BcdToDec(ref Answ);
                return 100L*Answ[0]+Answ[1]+1000000L*Answ[2]+10000L*Answ[3];
            
            }
        catch
        {
            return -1;
        }
        }
        else
        {
            return -1;
        }
    }

    /// <summary>
    /// Decodes a 4-byte archive record: plain low byte first for models 2 to 5, and for model 1 BCD
    /// pairs weighted 1, 100, 10000, 1000000 in byte order, so 0x78 0x56 0x34 0x12 gives 12345678.
    /// This order differs from GetCurr for models 1 to 3.
    /// </summary>
    private long GetArh(byte[] Answ)
    {
        if(Model==2|Model==3|Model==4 | Model==5)
        {
            return 256L*Answ[1]+Answ[0]+16777216L*Answ[3]+65536L*Answ[2];
        }
        else if(Model==1)
        {    
            try
            {
                BcdToDec(ref Answ);
                return 100L*Answ[1]+Answ[0]+1000000L*Answ[3]+10000L*Answ[2];
            }
            catch
            {
                return -1;
            }
        }
        else
        {
            return -1;
        }
    }
    /// <summary>
    /// Converts each byte in place by reading its hex digits as a decimal number, so 0x59 becomes
    /// 59; a byte with a nibble above 9, such as 0x5A, throws FormatException, which every caller
    /// catches as bad data.
    /// </summary>
    private void BcdToDec(ref byte[] Answ)
    {
    for(int i=0; i<Answ.Length; i++)
    {
        Answ[i]=Convert.ToByte(Answ[i].ToString("x"));
    }

    }
    /// <summary>
    /// Encodes one filter value into a register. Models 1 to 3 scale by 32.7675 and store the high
    /// byte first, so 10 becomes 327 = 0x01 0x47; model 5 truncates to a word stored low byte
    /// first; model 4 gets null, reported as quality 84.
    /// </summary>
    private byte[] BytesFilter(double filtr)
    {
        byte[] retVal=null;
        ushort retV=0;

        if(Model==1|Model==2|Model==3|Model==5) retVal=new byte[2];
        if(Model==1|Model==2|Model==3)
            {
                retV=(ushort)(filtr*32.7675);
                retVal[0]=(byte)(retV>>8);
                retVal[1]=(byte)(retV & 0x0FF);
            }
            if(Model==5)
            {
                retV=(ushort)filtr;
                retVal[1]=(byte)(retV>>8);
                retVal[0]=(byte)(retV & 0x0FF);
            }

            return retVal;
                
    }


    /// <summary>
    /// Builds the six date bytes in the order GetDate reads them. Models 1 to 3 use BCD by reading
    /// each decimal number's digits as hex (minute 45 becomes 0x45) in the order minute, second,
    /// day, hour, year - 2000, month; models 4 and 5 store plain binary from year down to second.
    /// </summary>
    private byte[] BytesDate(ref System.DateTime NewDate)
    {
        byte[] NewTemp=new byte[6];
        if(2==Model|3==Model|1==Model)
        {
        //сек, дней, часов, лет, месяцев
            NewTemp[0]=Convert.ToByte(NewDate.Minute.ToString(),16);
            NewTemp[1]=Convert.ToByte(NewDate.Second.ToString(),16);
            NewTemp[2]=Convert.ToByte(NewDate.Day.ToString(),16);
            NewTemp[3]=Convert.ToByte(NewDate.Hour.ToString(),16);
            NewTemp[4]=Convert.ToByte((NewDate.Year-2000).ToString(),16);
            NewTemp[5]=Convert.ToByte(NewDate.Month.ToString(),16);
        }
        if(4==Model |5==Model)
        {
         NewTemp[0]=(byte)(NewDate.Year-2000);
         NewTemp[1]=(byte)NewDate.Month;
         NewTemp[2]=(byte)NewDate.Day;
         NewTemp[3]=(byte)NewDate.Hour;
         NewTemp[4]=(byte)NewDate.Minute;
         NewTemp[5]=(byte)NewDate.Second;
        }

        return NewTemp;
    }


    /// <summary>
    /// Inverse of BytesDate; Error is set when BCD decoding or the DateTime constructor throws, for
    /// example on month 13. Answ is converted in place for models 1 to 3, and for any other model
    /// dt keeps the value passed in while Error is false.
    /// </summary>
    public void GetDate(ref byte[] Answ, ref System.DateTime dt, out bool Error)
    {
        try
        {
    if(Model==1|Model==2|Model==3)
    {
        BcdToDec(ref Answ);
        dt=new System.DateTime(2000+Answ[4],Answ[5], Answ[2],Answ[3],Answ[0], Answ[1], 0);
    }
    if(Model==4|Model==5)
    {
        dt=new System.DateTime(2000+Answ[0],Answ[1], Answ[2],Answ[3],Answ[4], Answ[5], 0);
    }
        Error=false;
        }
        catch
        {
        Error=true;
        }
    }

    
    /// <summary>
    /// Left-pads the device address to 8 characters and parses it as four hex bytes into Adr[0..3],
    /// so "1234" gives 00 00 12 34; a pair that is not hex becomes 0, characters after the eighth
    /// are ignored, and Adr needs at least 4 slots.
    /// </summary>
    private void GetAdr(string NamePar, ref byte[] Adr)
    {
        string StrAdr="";
        NamePar=NamePar.Trim();
        for(; NamePar.Length<8; NamePar="0"+NamePar);
            for(int i=0; i<4; i++)
            {
            StrAdr=NamePar.Substring(2*i,2);
            try
            {
                Adr[i]=Convert.ToByte(StrAdr,16);
            }
            catch
            {
                Adr[i]=0;
            }

            }
    }
  #endregion

  #region			// Constructor

  /// <summary>
  /// WriteArr holds exactly one frame: 9 header and data bytes plus 2 CRC bytes.
  /// </summary>
  public Pulsar() : base()
  {

    WriteArr=new byte[11];
    statrm=new StatRM(this);

  }
  #endregion

  #region			// Override
    /// <summary>
    /// Fills val for a batch of parameters with as few requests as it can: K counters are grouped
    /// by address, S, F and A each share one read, and the other letters are read one by one
    /// through GetCurrPar. Grouped reads use one parameter's device address, so a batch is expected
    /// to address one device.
    /// </summary>
    public override void GetCurrPars(ParamVal[] PVs)
    {
        ArrayList M=new ArrayList();
        int ch=0;
        ParametrValue PV2=null;
        int ChannelNum=0;

        
        // K is matched on the first character in upper case; the channel number is the rest of
        // NameP2.
        for(int i=0; i<PVs.Length; i++)
        {
            if(PVs[i].NameP2[0].ToString().ToUpper()=="K")
            {
                M.Add(PVs[i]);
            }
        }

        if(M.Count>0)
        {
        ComparerChannel comp=new ComparerChannel();
        // Sorted by channel number so that each group covers one rising address range.
        M.Sort(comp);
        
        ch=0;
        ushort AdrK0;
        ushort AdrK1=0;
        ushort AdrK2=0;
        ushort KLength;
        byte[] BufK;

            // Each pass starts a group at index ch and extends it while a channel's address lies
            // at most 16 bytes after the group's first, that is up to 4 channels further. Channels
            // 1, 2, 3, 7 give a first group 1 to 3 (512 to 520) and a second group holding 7
            // alone.
            while(true)
            {
            ChannelNum=System.Convert.ToInt32(((ParamVal)M[ch]).NameP2.ToString().Substring(1,((ParamVal)M[ch]).NameP2.ToString().Length-1));
            AdrK0=(ushort)(ChannelCurrAdr+4*(ChannelNum-1));
            for(int i=ch; i<M.Count; i++)
            {
                ChannelNum=System.Convert.ToInt32(((ParamVal)M[i]).NameP2.ToString().Substring(1,((ParamVal)M[i]).NameP2.ToString().Length-1));
                AdrK1=(ushort)(ChannelCurrAdr+4*(ChannelNum-1));
                // When the span is exceeded, the previous element closes the group; element ch
                // itself gives a difference of 0, so each group holds at least one parameter.
                if(AdrK1-AdrK0>16)
                {
                    ChannelNum=System.Convert.ToInt32(((ParamVal)M[i-1]).NameP2.ToString().Substring(1,((ParamVal)M[i-1]).NameP2.ToString().Length-1));
                    AdrK1=(ushort)(ChannelCurrAdr+4*(ChannelNum-1));
                    AdrK2=(ushort) ((ushort) i-1);
                    break;
                }
                AdrK2=(ushort)i;
            }

            // Registers to read are the span plus one 4-byte value, halved: 512 to 520 gives (8 +
            // 4)/2 = 6 registers, 12 bytes.
            KLength=(ushort) ((AdrK1-AdrK0+4)/2);

            // One command-3 read for the whole group, sent to the device address of the group's
            // first parameter.
            BufK=GetRegisters(ref ((ParamVal)M[ch]).NameP1,3,AdrK0,KLength);
            byte[] AnswKi=new byte[4];
            DateTime RDTTemp=DateTime.Now;
            if(BufK!=null)
            {
            int FirstChannel=System.Convert.ToInt32(((ParamVal)M[ch]).NameP2.ToString().Substring(1,((ParamVal)M[ch]).NameP2.ToString().Length-1));
            for(int k=ch; k<=AdrK2; k++)
            {
            ((ParamVal)M[k]).val=new ParametrValue();
            ((ParamVal)M[k]).val.Qualit=192;
            ((ParamVal)M[k]).val.Time=RDTTemp;
            ChannelNum=System.Convert.ToInt32(((ParamVal)M[k]).NameP2.ToString().Substring(1,((ParamVal)M[k]).NameP2.ToString().Length-1));
            // Byte offset of this channel's 4 bytes in the reply, counted from the group's first
            // channel; channel 3 in a group starting at 1 uses bytes 8 to 11.
            ushort sim1=(ushort)(ChannelNum-FirstChannel);
            ushort sim2=(ushort)(sim1*4);
            Array.Copy(BufK,sim2,AnswKi,0,4);
            ((ParamVal)M[k]).val.Value=GetCurr(AnswKi);
                    // Model 4 maps the same two raw values as GetCurrPar K to qualities 80 and 84.
                    if(Model==4)
                    {
                                if((long)((ParamVal)M[k]).val.Value==0xFFFFFFFF-15)
                                 {
                                  ((ParamVal)M[k]).val.Qualit=80;
                                 }
                                else if((long)((ParamVal)M[k]).val.Value==0xFFFFFFFF-14)
                                 {
                                  ((ParamVal)M[k]).val.Qualit=84;
                                 }
                                else
                                 {
                                  ((ParamVal)M[k]).val.Qualit=192;
                                 }
                     }
                    else
                    {
                        ((ParamVal)M[k]).val.Qualit=192;
                    }
            }
            }
            else
            {
            // A failed group read marks this and every later K parameter with quality 12 and the
            // current PC time.
            for(int k=ch; k<M.Count; k++)
            {
            ((ParamVal)M[k]).val=new ParametrValue();
            ((ParamVal)M[k]).val.Time=RDTTemp;
            ((ParamVal)M[k]).val.Qualit=12;
            }
                ch=M.Count;
            }
            // The next group starts right after the last parameter of this one.
            ch=AdrK2+1;
        if(ch>=M.Count) break;

        }
        }
        M.Clear();
        for(int i=0; i<PVs.Length; i++)
        {
        if(PVs[i].NameP2[0].ToString().ToUpper()=="S")
        {
            M.Add(PVs[i]);
        }
        }
        if(M.Count>0)
        {
        ComparerChannel comp=new ComparerChannel();
        M.Sort(comp);
        // One sensor test, addressed with the first parameter's device, serves every S parameter;
        // Sn takes byte n-1 of the result with the read's time and quality.
        ParametrValue RegsS=GetCurrPar(PVs[0].NameP1,"S", "","","");
        if(RegsS.Qualit==192)
        {
            byte[] RegsS1=(byte[]) RegsS.Value;
            for(int i=0; i<M.Count; i++)
            {
                ParamVal S=(ParamVal)M[i];
                S.val=new ParametrValue();
                int SCount=System.Convert.ToInt32(S.NameP2.Substring(1,S.NameP2.Length-1));
            S.val.Value =RegsS1[SCount-1];
            S.val.Time=RegsS.Time;
            S.val.Qualit=RegsS.Qualit;
            }

        }
        else
        {
        DateTime RDT=DateTime.Now;
            for(int i=0; i<M.Count; i++)
            {
                ((ParamVal)M[i]).val=new ParametrValue();
                ((ParamVal)M[i]).val.Qualit=12;
                ((ParamVal)M[i]).val.Time=RDT;
            }
        }
        }
        M.Clear();
        for(int i=0; i<PVs.Length; i++)
        {
            if(PVs[i].NameP2[0].ToString()=="F")
            {
                M.Add(PVs[i]);
            }
        }
        if(M.Count>0)
        {
        // One filter read serves both FP and FD: P takes element 1, D element 0; if the read
        // fails, their val fields are left as they were.
        PV2=GetCurrPar(((ParamVal)M[0]).NameP1,"F","","","");
        if(PV2.Qualit==192)
        {
            double[] filt=(double[]) PV2.Value;
            for(int i=0; i<M.Count; i++)
            {

            if((((ParamVal)M[i]).NameP2[1].ToString()=="P"))
            {
            ((ParamVal)M[i]).val=new ParametrValue();
            ((ParamVal)M[i]).val.Qualit=192;
            ((ParamVal)M[i]).val.Time=PV2.Time;
            ((ParamVal)M[i]).val.Value=filt[1];
            }
            if((((ParamVal)M[i]).NameP2[1].ToString()=="D"))
            {
            ((ParamVal)M[i]).val=new ParametrValue();
            ((ParamVal)M[i]).val.Qualit=192;
            ((ParamVal)M[i]).val.Time=PV2.Time;
            ((ParamVal)M[i]).val.Value=filt[0];
            }

            }
            }

        }

        // Remaining letters are read individually, each call doing its own device exchange.
        for(int i=0 ; i<PVs.Length; i++)
        {
        if(PVs[i].NameP2[0].ToString()=="D") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="E") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="Z") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="B") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="R") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="N") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="M") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="V") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="TelN") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="I") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        if(PVs[i].NameP2[0].ToString()=="T") PVs[i].val=GetCurrPar(PVs[i].NameP1,PVs[i].NameP2,"","","");
        }
        M.Clear();

         for(int i=0; i<PVs.Length; i++)
        {
        if(PVs[i].NameP2[0].ToString()=="A")
        {
            M.Add(PVs[i]);
        }
        }

        if(M.Count>0)
        {

            // One A read serves every An, which takes element n-1 of the four words; on failure
            // these val fields are left unset.
            PV2=GetCurrPar(((ParamVal)M[0]).NameP1,"A","","","");
            if(PV2.Qualit==192)
            {
                ushort[] ACP=(ushort[]) PV2.Value;
                for(int i=0; i<M.Count; i++)
                {
                    int n=System.Convert.ToInt32(((ParamVal)M[i]).NameP2.ToString().Substring(1,((ParamVal)M[i]).NameP2.ToString().Length-1));
            
                    ((ParamVal)M[i]).val=new ParametrValue();
            
                    ((ParamVal)M[i]).val.Qualit=192;
                    ((ParamVal)M[i]).val.Time=PV2.Time;
                    ((ParamVal)M[i]).val.Value=ACP[n-1];
                }
            
            }
        }

}
   /// <summary>
   /// Writes through the base implementation, then for model 4, when a K parameter was present,
   /// writes parameter E once. If that write gets no reply (quality 12), every K result whose
   /// parameter has a val is overwritten with quality 12, no value and the E write's time.
   /// </summary>
   public override ParametrValue[] NewCurrPars(ParamVal[] PVs)
   {

       bool fl=false;
       int i=0;
    for(; i<PVs.Length; i++)
    {
        if(PVs[i].NameP2[0].ToString().ToUpper()=="K")
        {
            fl=true;
            break;
        }
    }
    // The base call performs the writes; the model 4 step below only adjusts its results.
    ParametrValue[] retVal=base.NewCurrPars(PVs);
    ParametrValue PVN;
    if(fl & Model==4)
    {
            PVN=NewCurrPar(PVs[0].NameP1,"E","","","",null);
            if(PVN.Qualit==12)
            {
                for(i=0; i<PVs.Length; i++)
                {
            
            if(PVs[i].NameP2[0].ToString().ToUpper()=="K" & PVs[i].val!=null)
            {
                retVal[i].Time=PVN.Time;
                retVal[i].Value=null;
                retVal[i].Qualit=12;
                
            }
                }
            
            }
            
        }
        return retVal;
   }

  /// <summary>
  /// Writes one value chosen by the first character of NameP2, accepting Cyrillic К and Н as K and
  /// N. Each case encodes NewValue, sends it with SetRegistrs and returns quality 192 with the
  /// value, or the write's quality with a null value; an encoding that fails gives 84, an exception
  /// 4, and a closed port 8.
  /// </summary>
  public override ParametrValue NewCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, object NewValue)
    {

  ParametrValue PV=new ParametrValue();
  if(ComPort.Connected)
  {
  string sNameP2=NameP2[0].ToString();
  sNameP2=sNameP2.ToUpper();
  if(sNameP2=="K" | sNameP2=="К") sNameP2="K";
  if(sNameP2=="N" | sNameP2=="Н") sNameP2="N";
    ushort AdrCurr=0;
  short mRepeat;
  try
  {
    switch (sNameP2) // запись текущих значений
    {
      case "W": // Уставка счетчика импульсов
        {
        // Channel number follows the letter, so W2 is written at 896 with the same 4-byte encoding
        // as K; NewValue must be a string here, otherwise the cast throws and the result is
        // quality 4.
        string Num=NameP2.Substring(1,NameP2.Length-1);
        int Num2= Convert.ToInt32(Num);
        AdrCurr = (ushort)(AddAdr + 4*(Num2-1));
        long NV=Convert.ToInt64((string)NewValue);
        byte[] NewVal=BytesCurr(ref NV);
        if(NewVal!=null)
        {
            mRepeat=SetRegistrs(ref NameP1,6,ref AdrCurr,ref NewVal);
            PV.Qualit=mRepeat;
            PV.Time=System.DateTime.Now;
            if(mRepeat==192)
            {
                PV.Value=NV;
            }
            else
            {
                PV.Value=null;
            }

        }
        else
        {
            PV.Qualit=84;
            PV.Time=System.DateTime.Now;
        }
        break;
        }
      case "K": // Текущий накопительный счетчик импульсов
        {
        // Kn writes its 4 counter bytes at 512 + 4*(n-1) as two one-register requests.
        string Num=NameP2.Substring(1,NameP2.Length-1);
        int Num2= Convert.ToInt32(Num);
        AdrCurr = (ushort)(ChannelCurrAdr + 4*(Num2-1));
        long NV=Convert.ToInt64(NewValue.ToString());
        byte[] NewCurrk=BytesCurr(ref NV);
        if(NewCurrk!=null)
        {
                mRepeat=SetRegistrs(ref NameP1,6,ref AdrCurr,ref NewCurrk);
                PV.Qualit=mRepeat;
                PV.Time=System.DateTime.Now;
                if(mRepeat==192)
                {
                PV.Value=NV;
                }
                else
                {
                PV.Value=null;
                }


        }
        else
        {
            PV.Qualit=84;
            PV.Time=System.DateTime.Now;
        }
        break;
        }
     case "N": // Номер прибора
        {
            // Register address and bytes come from statrm; a null encoding gives quality 84
            // without any write. NewValue must be a string.
            string Num=NameP2.Substring(1,NameP2.Length-1);
            AdrCurr=statrm.AdrModMod(Convert.ToUInt16(Num));
            
         ushort NewNumb=Convert.ToUInt16((string)NewValue);
         byte[] NewNumb2=statrm.NumbRMToByte(NewNumb);
            if(NewNumb2!=null)
            {
            mRepeat=SetRegistrs(ref NameP1,6,ref AdrCurr,ref NewNumb2);
            PV.Qualit=mRepeat;
            PV.Time=System.DateTime.Now;
            if(mRepeat==192)
            {
                PV.Value=NewNumb;
            }
            else
            {
                PV.Value=null;
            }

            }
            else
            {
                PV.Qualit=84;
                PV.Time=System.DateTime.Now;
            }

        break;
        }
      case "D":
        {

        // Writes the six date bytes as three registers; for models 1 to 3 a successful write is
        // followed by a read-modify-write of DayMonth.
        DateTime NewDate=Convert.ToDateTime(NewValue.ToString());
        byte[] NewDate1=BytesDate(ref NewDate);

        if(NewDate1!=null)
        { 
             AdrCurr = DateTimeCurrAdr;
             mRepeat=SetRegistrs(ref NameP1,6,ref AdrCurr,ref NewDate1);
             if(mRepeat==192 & (Model==1|Model==2|Model==3))
             {
                byte[] NewDayMonth=GetRegisters(ref NameP1,3, DayMonth,1);
                if(NewDayMonth!=null)
                {
                    // The second byte gets the new month's day count plus one as BCD, so a 30-day
                    // month stores 0x31 and a 31-day month 0x32.
                    NewDayMonth[1]=Convert.ToByte((DateTime.DaysInMonth(NewDate.Year,NewDate.Month)+1).ToString(),16);
                    AdrCurr=DayMonth;
                    mRepeat=SetRegistrs(ref NameP1,6,ref AdrCurr, ref NewDayMonth);
                }
                else
                {
                    // A failed DayMonth read reports 12 even though the clock registers were
                    // already written.
                    mRepeat=12;
                }
             }
                     
             PV.Qualit=mRepeat;
             PV.Time=System.DateTime.Now;
            if(mRepeat==192)
            {
                PV.Value=NewDate;
            }
            else
            {
                PV.Value=null;
            }

        }
        else
        {
            PV.Qualit=84;
            PV.Time=System.DateTime.Now;
        }
        break;
        }
      case "Z":
        {
            // Command 85 carries the value in the high byte of the address field, so 3 becomes
            // address 0x0300, followed by two zero data bytes.
            byte[] addE=new byte[2];
            addE[0]=0;
                        addE[1]=0;
            ushort NewVal= Convert.ToUInt16(NewValue);
        NewVal<<=8;

            mRepeat=SetRegistrs(ref NameP1, 85, ref NewVal, ref addE);
            PV.Qualit=mRepeat;
            PV.Time=System.DateTime.Now;
            if(mRepeat==192)
            {
                PV.Value=NewValue;
            }
            else
            {
                PV.Value=null;
            }
        break;
        }
      case "A":
        {

            // Only the second character is parsed, so A channels are single digits; An lives at
            // 574 + 2*(n-1) and is written low byte first.
            ushort Num=Convert.ToUInt16(NameP2[1].ToString());
            AdrCurr=(ushort) (AdrACP+2*(Num-1));
            byte[] ByteAdrCurr=new byte[2];
            ushort WordAdr=Convert.ToUInt16(NewValue);
            ByteAdrCurr[1]=(byte) (WordAdr>>8);
            ByteAdrCurr[0]=(byte) (WordAdr & 0x0FF);

            mRepeat=SetRegistrs(ref NameP1, 6, ref AdrCurr, ref ByteAdrCurr);
            PV.Qualit=mRepeat;
            PV.Time=System.DateTime.Now;
            if(mRepeat==192)
            {
                PV.Value=NewValue;
                

            }
            else
            {
                PV.Value=null;
            }

            break;
        }


      case "R": // Накопительный счетчик выключения
        {


               // Register 592, low byte first, the same layout GetCurrPar R decodes.
               byte[] RegsR=new byte[2];
           ushort woReset=Convert.ToUInt16(NewValue);
           RegsR[0]=(byte) woReset;
           RegsR[1]=(byte) (woReset>>8);
            AdrCurr=592;
            mRepeat=SetRegistrs(ref NameP1, 6, ref AdrCurr, ref RegsR);
            PV.Qualit=mRepeat;
            PV.Time=System.DateTime.Now;
            if(mRepeat==192)
            {
                PV.Value=NewValue;
            }
            else
            {
                PV.Value=null;
            }

            break;

        }
    case "E":
        {

            // Clears the six error-time bytes with three zero-register writes starting at
            // ErrorTimeAdr.
            byte[] RegsT=new byte[6];
            for(int i=0; i<RegsT.Length; i++)
            {
            RegsT[i]=0;
            }
            AdrCurr=ErrorTimeAdr;
            mRepeat=SetRegistrs(ref NameP1, 6, ref AdrCurr, ref RegsT);
            PV.Qualit=mRepeat;
            PV.Time=System.DateTime.Now;
            if(mRepeat==192)
            {
                PV.Value=NewValue;
            }
            else
            {
                PV.Value=null;
            }

            break;
        }
    case "P":
        {
            // Six zero bytes from HourPointArh reset the hour, day and month pointers in one call.
            byte[] RegsM=new byte[6];
            for(int i=0; i<RegsM.Length; i++)
            {
            RegsM[i]=0;
            }
            AdrCurr=HourPointArh;
            mRepeat=SetRegistrs(ref NameP1, 6, ref AdrCurr, ref RegsM);
            PV.Qualit=mRepeat;
            PV.Time=System.DateTime.Now;
            if(mRepeat==192)
            {
                PV.Value=NewValue;
            }
            else
            {
                PV.Value=null;
            }

            break;

        }
    case "F":
        {
            // For model 5 the value is divided by the first A word over 32.7, the inverse of the
            // scaling in GetCurrPar F; if A cannot be read or the value is not positive, nothing
            // is written and the quality is 12.
            double FilterVal=Convert.ToDouble(NewValue);
            if(Model==5)
            {
            ParametrValue Freq=GetCurrPar(NameP1, "A","","","");
            if(Freq.Qualit==192)
            {
               double F1= ((ushort[]) Freq.Value)[0]/32.7;

                FilterVal=FilterVal/F1;
            }
            else
            {
                FilterVal=-1;
            }
            }
            if(FilterVal>0)
            {

            byte[] FilterH=BytesFilter(FilterVal);

            if(FilterH!=null)
            {
                AdrCurr=0;
                // FD and FP go to swapped registers on model 5, matching GetFilter's order; any
                // other second letter leaves AdrCurr at 0 and gives quality 84.
                if(NameP2[1].ToString().ToUpper()=="D") 
                {
                if(Model==5)
                {
                AdrCurr=(ushort)(FilterAdress+2);
                }
                else
                {
                AdrCurr=FilterAdress;
                }
                }
                if(NameP2[1].ToString().ToUpper()=="P") 
                {
                    if(Model==5)
                    {
                        AdrCurr=FilterAdress;
                    }
                    else
                    {
                        AdrCurr=(ushort)(FilterAdress+2);
                    }
                }

                if(AdrCurr!=0)
                {


                    mRepeat=SetRegistrs(ref NameP1, 6, ref AdrCurr, ref FilterH);
                    PV.Qualit=mRepeat;
                    PV.Time=System.DateTime.Now;
                    if(mRepeat==192)
                    {
                        PV.Value=NewValue;
                    }
                    else
                    {
                        PV.Value=null;
                    }
                }
                else
                {
                    PV.Qualit=84;
                    PV.Time=System.DateTime.Now;
                }

            }
            else
            {
                PV.Qualit=84;
                PV.Time=System.DateTime.Now;
            }
            }
            else
            {
            PV.Qualit=12;
            PV.Time=System.DateTime.Now;
            }

            break;
        }

       }}
   catch
    {
    // Bad number formats, missing channel digits and failed conversions all end here as quality 4.
    PV.Qualit=4;
    PV.Time=System.DateTime.Now;
    }
   }
   else
   {
       PV.Qualit=8;
       PV.Time=System.DateTime.Now;
   }
     return PV;
    }

  /// <summary>
  /// NameP1 is the device address, NameP2 carries the channel after its first character, and NameP3
  /// selects the archive as "1", "2" or "3". Returns GetArhiv's result, either a list or a single
  /// value.
  /// </summary>
  public override object GetArhPar(string NameP1,string NameP2, string NameP3, string NameP4, string NameP5, DateTime DateStart,DateTime DateEnd)
  {
    string NameP1P=NameP1;
    string Num=NameP2.Substring(1,NameP2.Length-1);
    ushort Numb=Convert.ToUInt16(Num);

    object retVal;
    switch(NameP3)
    {
        case "1":
            TypeArh=1;
            break;
        case "2":
            TypeArh=2;
            break;
        case "3":
            TypeArh=3;
            break;
    }

    retVal=GetArhiv(ref DateStart, ref DateEnd, ref TypeArh, ref Numb, ref NameP1P);
    return retVal;

  }

    /// <summary>
    /// Decides whether sbOut, the reply received so far with one char per byte, is complete. The
    /// expected length depends on the command byte at index 4, and once it matches, the last two
    /// bytes must equal the CRC of the rest. Returns NoEnd while incomplete, then CrcError or
    /// NoError, and -1 for a command it does not handle.
    /// </summary>
    public override int FindE(string sbIn, string sbOut)
    {
        byte[] BufRead=null;
                int retVal=-1;
                ushort len;
                if(!(sbOut.Length<8))
                {
                    bool NF;
                    byte Command=Convert.ToByte(sbOut[4]);
                    // A command 8 reply is judged by the same echo rule as a command 6 write.
                    if(Command==0x08) Command=0x06;

                    // Запрос номера прибора
                    if(Convert.ToByte(sbOut[0])==0xF0 & Convert.ToByte(sbOut[1])==0x0F & Convert.ToByte(sbOut[2])==0x0F & Convert.ToByte(sbOut[3])==0xF0 )
                    {
                        Command=0;
                    }

                    switch(Command)
                    {
                        case 0: // Запрос номерп прибора
                        {
                            // A reply with the address-query header F0 0F 0F F0 is complete at
                            // exactly 10 bytes.
                            len=(ushort)sbOut.Length;// Принятое
                            if (len ==10)
                            {
                                //Считаем CRC
                                BufRead=new byte[sbOut.Length-2];
                                for(int i=0; i<BufRead.Length; i++)
                                {
                                        BufRead[i]=Convert.ToByte(sbOut[i]);
                                }
                                crc=CRC(BufRead);

                                //сравниваем CRC
                                if(crc[0]==Convert.ToByte(sbOut[sbOut.Length-2]) && crc[1]==Convert.ToByte(sbOut[sbOut.Length-1]))
                                {
                                    retVal=ErrorFindEnd.NoError;
                                }
                                else
                                {
                                    retVal=ErrorFindEnd.CrcError;
                                }

                            }
                            else
                            {
                                retVal=ErrorFindEnd.NoEnd;
                            }
                            break;

                        }

                        case 0x06:
                        {
                                // A write is confirmed only by an exact echo of the request, with
                                // no separate CRC check.
                                if (sbIn==sbOut)
                                    {
                                        retVal=ErrorFindEnd.NoError;
                                    }
                                    else
                                    {
                                        retVal=ErrorFindEnd.NoEnd;
                                    }
                            break;

                        }
                        case 0x03:
                        {
                             // Reads (3) and archive reads (101) carry a byte count at index 5: 6
                             // header bytes, the count and 2 CRC bytes, so 4 data bytes make 12.
                             byte NByte=System.Convert.ToByte(sbOut[5]);
                             len=(ushort)(6 + NByte+2);
                             NF = len == sbOut.Length;

                             if (NF)
                                {
                                    //Считаем CRC
                                    BufRead=new byte[sbOut.Length-2];
                                    for(int i=0; i<BufRead.Length; i++)
                                    {
                                        BufRead[i]=Convert.ToByte(sbOut[i]);
                                    }
                                    crc=CRC(BufRead);

                                    //сравниваем CRC
                                    if(crc[0]==Convert.ToByte(sbOut[sbOut.Length-2]) && crc[1]==Convert.ToByte(sbOut[sbOut.Length-1]))
                                    {
                                        retVal=ErrorFindEnd.NoError;
                                    }
                                    else
                                    {
                                        retVal=ErrorFindEnd.CrcError;
                                    }

                                }
                                else
                                {
                                retVal=ErrorFindEnd.NoEnd;
                                }

                            break;

                        }
                        case 0x65:
                        {
                             byte NByte=System.Convert.ToByte(sbOut[5]);
                              len=(ushort)(6 + NByte+2);
                             NF = len == sbOut.Length;

                             if (NF)
                                {
                                    //Считаем CRC
                                    BufRead=new byte[sbOut.Length-2];
                                    for(int i=0; i<BufRead.Length; i++)
                                    {
                                        BufRead[i]=Convert.ToByte(sbOut[i]);
                                    }
                                    crc=CRC(BufRead);

                                    //сравниваем CRC
                                    if(crc[0]==Convert.ToByte(sbOut[sbOut.Length-2]) && crc[1]==Convert.ToByte(sbOut[sbOut.Length-1]))
                                    {
                                        retVal=ErrorFindEnd.NoError;
                                    }
                                    else
                                    {
                                        retVal=ErrorFindEnd.CrcError;
                                    }

                                }
                                else
                                {
                                retVal=ErrorFindEnd.NoEnd;
                                }

                            break;

                        }
                        case 0x67: // Чтение
                        {
                            int LenAnsw;
                            // The 103 sensor reply is 8 bytes for model 1 and 9 for the others.
                            if(Model==1)
                            {
                                LenAnsw=8;
                            }
                            else
                            {
                                LenAnsw=9;
                            }
                            NF = LenAnsw== sbOut.Length;

                             if (NF)
                                {
                                    //Считаем CRC
                                    BufRead=new byte[sbOut.Length-2];
                                    for(int i=0; i<BufRead.Length; i++)
                                    {
                                        BufRead[i]=Convert.ToByte(sbOut[i]);
                                    }
                                    crc=CRC(BufRead);

                                    //сравниваем CRC
                                    if(crc[0]==Convert.ToByte(sbOut[sbOut.Length-2]) && crc[1]==Convert.ToByte(sbOut[sbOut.Length-1]))
                                    {
                                        retVal=ErrorFindEnd.NoError;
                                    }
                                    else
                                    {
                                        retVal=ErrorFindEnd.CrcError;
                                    }

                                }
                                else
                                {
                                retVal=ErrorFindEnd.NoEnd;
                                }

                            break;



                        }

                        case 0x33:
                        {
                            // The 51 version reply is always 10 bytes.
                            NF = 10== sbOut.Length;

                             if (NF)
                                {
                                    //Считаем CRC
                                    BufRead=new byte[sbOut.Length-2];
                                    for(int i=0; i<BufRead.Length; i++)
                                    {
                                        BufRead[i]=Convert.ToByte(sbOut[i]);
                                    }
                                    crc=CRC(BufRead);

                                    //сравниваем CRC
                                    if(crc[0]==Convert.ToByte(sbOut[sbOut.Length-2]) && crc[1]==Convert.ToByte(sbOut[sbOut.Length-1]))
                                    {
                                        retVal=ErrorFindEnd.NoError;
                                    }
                                    else
                                    {
                                        retVal=ErrorFindEnd.CrcError;
                                    }

                                }
                                else
                                {
                                retVal=ErrorFindEnd.NoEnd;
                                }

                            break;
                        }

                        case 0x55:
                        {
                            // The 85 reply used by parameter Z is always 8 bytes.
                            NF=8==sbOut.Length;
                             if (NF)
                             {
                                    //Считаем CRC
                                    BufRead=new byte[sbOut.Length-2];
                                    for(int i=0; i<BufRead.Length; i++)
                                    {
                                        BufRead[i]=Convert.ToByte(sbOut[i]);
                                    }
                                    crc=CRC(BufRead);

                                    //сравниваем CRC
                                    if(crc[0]==Convert.ToByte(sbOut[sbOut.Length-2]) && crc[1]==Convert.ToByte(sbOut[sbOut.Length-1]))
                                    {
                                        retVal=ErrorFindEnd.NoError;
                                    }
                                    else
                                    {
                                        retVal=ErrorFindEnd.CrcError;
                                    }

                                }
                                else
                                {
                                retVal=ErrorFindEnd.NoEnd;
                                }
                            break;

                        }

                    }

                }
                    else
                    {
                        // Fewer than 8 bytes never count as a complete reply.
                        retVal=ErrorFindEnd.NoEnd;
                    }

        return retVal;
    }

    /// <summary>
    /// Writes Regs as consecutive 2-byte registers, one request each, at Adr, Adr + 2 and so on, so
    /// a 6-byte date takes three requests. It stops at the first request with no reply and returns
    /// 12, else 192; a trailing odd byte is not sent, and an empty Regs sends nothing and returns
    /// 192.
    /// </summary>
    private short SetRegistrs(ref string numb, byte com, ref ushort Adr, ref byte[] Regs)
    {
    // Установка регистров
        int NRegs=Regs.Length/2;
        short retVal=192;
        while(NRegs>0 & retVal==192)
        {
            byte Bs=Regs[2*(Regs.Length/2-NRegs)];
            byte Bm=Regs[2*(Regs.Length/2-NRegs)+1];
            ushort Addr=(ushort) (Adr+2*(Regs.Length/2-NRegs));
            retVal=SetRegistr(ref numb, com, ref Addr, ref Bs, ref Bm);
            NRegs--;
        }

        return retVal;
    }

    private short SetRegistr(ref string numb, byte com, ref ushort Adr, ref byte Bs, ref byte Bm)
    {
            // Frame: 4 address bytes, command, register address high then low, two data bytes,
            // then CRC low byte first, 11 bytes in all in WriteArr.
            byte[] AdrByte=new byte[9];
            GetAdr(numb, ref AdrByte);
            AdrByte[4]=com;
            AdrByte[5]=(byte)(Adr>>8);
            AdrByte[6]=(byte)(Adr);
            AdrByte[7]=Bs;
            AdrByte[8]=Bm;

            crc=CRC(AdrByte);
            AdrByte.CopyTo(WriteArr,0);
            crc.CopyTo(WriteArr,AdrByte.Length);

            // Success means only that SendArray returned a reply; its contents are not examined
            // here.
            ReadArr=ComPort.SendArray(WriteArr);
            if(ReadArr!=null)
            {
                return 192;
            }
            else
            {
                return 12;
            }
    }


    /// <summary>
    /// Sends the address query F0 0F 0F F0 with five zero bytes and turns reply bytes 4 to 7 into 8
    /// lowercase hex digits, the form GetAdr parses back. Retries are set to one for this request
    /// and restored even if sending throws. No reply, or one under 10 bytes, gives an empty string.
    /// </summary>
    public string GetDeviceAddress()
    {
        string retVal="";
        byte[] AdrByte=new byte[9];
            AdrByte[0]=0xF0;
            AdrByte[1]=0x0F;
            AdrByte[2]=0x0F;
            AdrByte[3]=0xF0;
            for(int i=4; i<9; i++)
            {AdrByte[i]=0;}

            crc=CRC(AdrByte);
            AdrByte.CopyTo(WriteArr,0);
            crc.CopyTo(WriteArr,AdrByte.Length);
        int MaxRepPar=ComPort.MaxRepeat;
            ComPort.MaxRepeat=1;

            try
            {
            ReadArr=ComPort.SendArray(WriteArr);
            }
            finally
            {
            ComPort.MaxRepeat=MaxRepPar;
            }

            if(ReadArr!=null)
            {
                if(!(ReadArr.Length<10))
                {
                string Buf="";
                    for(int i=4; i<8; i++)
                    {
                        Buf=Convert.ToString(ReadArr[i],16);
                        if(Buf.Length==1) Buf="0"+Buf;
                        retVal+=Buf;
                    }
                }
                else
                {
                    retVal="";
                }

            }
            else
            {
                return retVal="";
            }
        return retVal;
    }

    /// <summary>
    /// Reads the type register with a single try and decodes it low byte first. Raw 10, 16, 97 and
    /// 11 become models 2, 3, 4 and 5; every other value, listed or not, is returned unchanged, so
    /// a raw 1 stays 1. No reply gives -1.
    /// </summary>
    public int GetDeviceType(string address)
    {
            int retVal;
            int MaxRepPar=ComPort.MaxRepeat;
            ComPort.MaxRepeat=1;
            byte[] A2;
            try
            {
            A2=GetRegisters(ref address, 3, AdrTypeDev, 1);
            }
            finally
            {
             ComPort.MaxRepeat=MaxRepPar;
            }
            if(A2==null) return -1;
            // Bytes 0x61, 0x00 give 97, which the switch maps to model 4.
            retVal =A2[0]+256*A2[1];
            #region
            switch (retVal)
            {
            case 10:
            {
            retVal=2;
            break;
            }
            case 16:
            {
            retVal=3;
            break;
            }
            case 97:
            {
            retVal=4;
            break;
            }
            case 11:
            {
            retVal=5;
            break;
            }
            case 12:
            {
            retVal=12;
            break;
            }
            case 101:
            {
            retVal=101;
            break;
            }
            case 98:
            {
            retVal=98;
            break;
            }
            case 99:
            {
            retVal=99;
            break;
            }
            case 100:
            {
            retVal=100;
            break;
            }
            case 102:
            {
            retVal=102;
            break;
            }
            case 103:
            {
            retVal=103;
            break;
            }
            case 112:
            {
            retVal=112;
            break;
            }
            case 132:
            {
            retVal=132;
            break;
            }
            case 145:
            {
            retVal=145;
            break;
            }
            case 148:
            {
            retVal=148;
            break;
            }
            case 154:
            {
            retVal=154;
            break;
            }
            case 153:
            {
            retVal=153;
            break;
            }
            case 172:
            {
            retVal=172;
            break;
            }
            case 166:
            {
            retVal=166;
            break;
            }
            case 120:
            {
            retVal=120;
            break;
            }
            case 171:
            {
            retVal=171;
            break;
            }
            case 179:
            {
            retVal=179;
            break;
            }
            case 180:
            {
            retVal=180;
            break;
            }
            case 198:
            {
            retVal=198;
            break;
            }
            case 197:
            {
            retVal=197;
            break;
            }
            case 196:
            {
            retVal=196;
            break;
            }
            case 205:
            {
            retVal=205;
            break;
            }
            case 192:
            {
            retVal=192;
            break;
            }
            case 227:
            {
            retVal=227;
            break;
            }
            case 252:
            {
            retVal=252;
            break;
            }
            case 260:

            {
            retVal=260;
            break;
            }
            case 297:
            {
            retVal=297;
            break;
            }
            case 264:
            {
            retVal=264;
            break;
            }
            case 266:
            {
            retVal=266;
            break;
            }
            case 271:
            {
            retVal=271;
            break;
            }
            case 289:
            {
            retVal=289;
            break;
            }
            case 290:
            {
            retVal=290;
            break;
            }
            case 272:
            {
            retVal=272;
            break;
            }
            case 275:
            {
            retVal=275;
            break;
            }
            case 299:
            {
            retVal=299;
            break;
            }
            case 279:
            {
            retVal=279;
            break;
            }
            case 280:
            {
            retVal=280;
            break;
            }
            case 295:
            {
            retVal=295;
            break;
            }
            case 318:
            {
            retVal=318;
            break;
            }
            case 25088:
            {
            retVal=25088;
            break;
            }
            case 308:
            {
            retVal=308;
            break;
            }
            case 311:
            {
            retVal=311;
            break;
            }
            }
            #endregion
            return retVal;

    }

    /// <summary>
    /// Sends a read with command com for NReg registers at Adr and returns the data part of the
    /// reply: 2 bytes from offset 5 for command 103, 1 byte from offset 7 for 51, otherwise 2*NReg
    /// bytes from offset 6, after the address, command and byte count. No reply gives null, and the
    /// reply length is not checked here.
    /// </summary>
    private byte[] GetRegisters(ref string numb, byte com, ushort Adr, ushort NReg)
    {
        byte[] AdrByte=new byte[9];
            GetAdr(numb, ref AdrByte);
            AdrByte[4]=com;
            AdrByte[5]=(byte)(Adr>>8);
            AdrByte[6]=(byte)(Adr);
            AdrByte[7]= 0;
            // The count fills only the last byte; the byte before it is always 0.
            AdrByte[8]=(byte)NReg;

            crc=CRC(AdrByte);
            AdrByte.CopyTo(WriteArr,0);
            crc.CopyTo(WriteArr,AdrByte.Length);
            ReadArr=ComPort.SendArray(WriteArr);
            if(ReadArr!=null)
            {
                byte[] RegistrsL;
            int k;
            switch(com)
            {
            case 103:
                {
                RegistrsL=new byte[2];
                k=5;
                break;
                }
            case 51:
                {
                RegistrsL=new byte[1];
                k=7;
                break;
                }
            default:
                {
                RegistrsL=new byte[2*NReg];
                k=6;
                break;
                }
            }
                for(int i=0; i<RegistrsL.Length; i++)
                {
                RegistrsL[i]=ReadArr[i+k];
                }
                return RegistrsL;
            }
            else
            {
                return null;
            }

    }

    
    /// <summary>
    /// Maps a counter name Kn (Latin or Cyrillic K, either case) to its sensor parameter Sn, so K4
    /// gives S4; any other name gives an empty string.
    /// </summary>
    public override string GetTestParametr(string TestedParametr)
    {
        string retVal="";
        string sKstring=TestedParametr[0].ToString();
        sKstring=sKstring.ToUpper();
        if(sKstring=="K" | sKstring=="К")
        {
            sKstring=TestedParametr.Substring(1,TestedParametr.Length-1);
            retVal="S"+sKstring;
        }
        return retVal;
    }

    /// <summary>
    /// Reads one value chosen by the first character of NameP2, accepting Cyrillic К, М and Н as K,
    /// M and N. Time is always the PC clock; quality is 192 with a value, 12 when the device does
    /// not reply, 4 on bad data or an exception, and 8 when the port is closed.
    /// </summary>
    public override ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5)
    {
  ParametrValue PV=new ParametrValue();
  if(ComPort.Connected)
  {
  string sNameP2=NameP2[0].ToString();
  sNameP2=sNameP2.ToUpper();
  if(sNameP2=="K" | sNameP2=="К") sNameP2="K";
  if(sNameP2=="M" | sNameP2=="М") sNameP2="M";
  if(sNameP2=="N" | sNameP2=="Н") sNameP2="N";
  string Num;
  ushort AdrCurr;
    try
  {
    switch (sNameP2) // чтение текущих значений
    {
        case "E": // Error time
        {

            // Three registers: a 16-bit word from bytes 0 and 1 and a 32-bit word from bytes 2 to
            // 5, both low byte first, combined into (secs * 3600 + millis) * 10,000,000 ticks.
            byte[] ErrorTim=GetRegisters(ref NameP1,3,ErrorTimeAdr,3);

            if(ErrorTim!=null)
            {
            int millis=ErrorTim[0]+256*ErrorTim[1];
            long secs=ErrorTim[2]+256*ErrorTim[3]+65536*ErrorTim[4]+16777216*ErrorTim[5];

            long TimeMillis= ((secs * 3600 + millis)) * 10000000;
            TimeSpan ErrTimeSpan=new TimeSpan(TimeMillis);
            PV.Value=ErrTimeSpan;
            PV.Time=System.DateTime.Now;
            PV.Qualit=192;

            break;
            }
            PV.Qualit=12;
            PV.Time=System.DateTime.Now;

        break;
        }
    case "R":
        {
        // Register 592, decoded low byte first; it is the same register NewCurrPar R writes.
        byte[] RogresGl=GetRegisters(ref NameP1, 3, 592, 1);
        
        if(RogresGl==null)
        {
            
        PV.Qualit=12;
            PV.Time=System.DateTime.Now;
        }
        else
        {
            ushort RogresGl1=(ushort) (256*RogresGl[1]+RogresGl[0]);
            PV.Value=RogresGl1;
            PV.Time=System.DateTime.Now;
            PV.Qualit=192;
        }


        

        break;
        }
    case "K": // Current GM value 
        {



        // Two registers at 512 + 4*(n-1) decoded by GetCurr; a negative decode, from bad BCD or an
        // unknown model, gives quality 4.
        Num=NameP2.Substring(1,NameP2.Length-1);
        int Num2= Convert.ToInt32(Num);

        AdrCurr = (ushort)(ChannelCurrAdr + 4*(Num2-1));
        byte[] BufR=GetRegisters(ref NameP1, 3, AdrCurr,2);
        long AnswVal;
        if(BufR!=null)
        {
        AnswVal=GetCurr(BufR);
        PV.Value=AnswVal;
        PV.Time=System.DateTime.Now;
            if((long)PV.Value>=0)
            {
                if(Model==4)
                {
                    if((long)PV.Value==0xFFFFFFFF-15)
                     {
                      PV.Qualit=80;
                     }
                    else if((long)PV.Value==0xFFFFFFFF-14)
                     {
                      PV.Qualit=84;
                     }
                    else
                     {
                      PV.Qualit=192;
                     }
                }
                else
                {
                    PV.Qualit=192;
                }
            }
            else
            {
                PV.Qualit=4;
            }
        }
        else
        {
        PV.Qualit=12;
        PV.Time=System.DateTime.Now;
        }
        break;
        }

    case "Z": // Kvarc
        {

            // Kvarc value from GetKvarc; its -1 for no reply or an unknown model becomes quality
            // 12.
            int Kvarc=GetKvarc(NameP1);
            if(Kvarc<0)
            {

                PV.Qualit=12;
                PV.Time=System.DateTime.Now;
            }
            else
            {
            PV.Value=Kvarc;
            PV.Time=System.DateTime.Now;
            PV.Qualit=192;
            }
            break;

        }

    case "V": // Version
        {

            int Kvarc=GetVersion(NameP1);
            if(Kvarc<0)
            {

                PV.Qualit=12;
                PV.Time=System.DateTime.Now;
            }
            else
            {
            PV.Value=Kvarc;
            PV.Time=System.DateTime.Now;
            PV.Qualit=192;
            }
            break;

        }

        case "A":
            {
                // The four A words from GetACP; any model but 5 gives quality 12.
                ushort[] ACP=GetACP(NameP1);
                if(ACP==null)
                {
                    PV.Qualit=12;
                    PV.Time=System.DateTime.Now;
                }
                else
                {
                PV.Value=ACP;
                PV.Time=System.DateTime.Now;
                PV.Qualit=192;
                }

            break;
            }

        case "S": // Test Sensors
        {
            // Per-channel byte array from TestSensors, the source GetCurrPars indexes for Sn.
            byte[] Test=TestSensors(NameP1);
            if(Test==null)
            {
                
                PV.Qualit=12;
                PV.Time=System.DateTime.Now;

            }
            else
            {
            PV.Value=Test;
            PV.Time=System.DateTime.Now;
            PV.Qualit=192;
            }
            break;
        }

        case "F":
        {
            // For model 5 the raw words are multiplied by the first A word over 32.7 and swapped,
            // so for every model element 0 ends up as the D value and element 1 as the P value, as
            // GetCurrPars expects; if A cannot be read the result is quality 12.
            double[] FilterH=GetFilter(NameP1);
            if(FilterH!=null)
            {
            if(Model==5)
            {
            ParametrValue Freq=GetCurrPar( NameP1, "A","","","");
            if(Freq.Qualit==192)
            {
                double F1=((ushort[]) Freq.Value)[0]/32.7;
                double Fd=F1*FilterH[0];
                double Fp=F1*FilterH[1];
                FilterH[1]=Fd;
                FilterH[0]=Fp;
            }
            else
            {
                FilterH=null;
            }
            }
            }
            if(FilterH!=null)
            {
                PV.Value=FilterH;
            PV.Time=System.DateTime.Now;
            PV.Qualit=192;
            }
            else
            {
            PV.Qualit=12;
            PV.Time=System.DateTime.Now;
            }
            break;
        }

    case "M":
        {
            Num=NameP2.Substring(1,NameP2.Length-1);
            // Reads 11 status registers at the address statrm gives for channel n, plus one number
            // register; both must answer before statrm formats the status text, and an exception
            // there gives quality 4.
            ushort BegMesArhAdr=statrm.AdrStruct(Convert.ToUInt16(Num));
            byte[] Stat=GetRegisters(ref NameP1, 3, BegMesArhAdr, 11);
            ushort A2=statrm.AdrModMod(Convert.ToUInt16(Num));
            byte[] NRM=GetRegisters(ref NameP1, 3, A2, 1);
            if(Stat!=null & NRM!=null)            
            {
                PV.Time=System.DateTime.Now;
            try
            {
                 statrm.ByteStruct=Stat;
                 statrm.SetNumbRM(NRM);
                PV.Value=statrm.GetStrStatus();
                PV.Qualit=192;
            }
            catch
            {
            PV.Qualit=4;
            }
            }
            else
            {
            PV.Qualit=12;
                PV.Time=System.DateTime.Now;
            }
        break;
        }
    case "N": // GM number
        {

        // Reads the one number register at the address statrm gives for channel n and returns
        // statrm's decoded number.
        Num=NameP2.Substring(1,NameP2.Length-1);
        AdrCurr=statrm.AdrModMod(Convert.ToUInt16(Num));

        byte[] NRM=GetRegisters(ref NameP1, 3, AdrCurr, 1);
        
        if(NRM!=null)
        {
        PV.Time=System.DateTime.Now;
            try
             {
        statrm.SetNumbRM(NRM);
        PV.Value=statrm.NumbRM;
        PV.Qualit=192;

            }
        catch
        {
        PV.Qualit=4;
        }
        }
        else
        {
        PV.Qualit=12;
            PV.Time=System.DateTime.Now;
        }
        break;
        }

        case "T":
        {
            // A successful type read also sets Model, which switches every model-dependent address
            // and decoding for later calls.
            int type=GetDeviceType(NameP1);
            if(type>=0)
            {
            Model=type;
            PV.Value=type;
            PV.Time=System.DateTime.Now;
            PV.Qualit=192;
            }
            else
            {
            PV.Qualit=12;
            PV.Time=System.DateTime.Now;
            }
        break;
        }

        case "I":
        {
            // Address string from GetDeviceAddress, in the 8-hex-digit form later requests use as
            // NameP1.
            string address=GetDeviceAddress();
            if(!string.IsNullOrEmpty(address))
            {
            PV.Value=address;
            PV.Time=System.DateTime.Now;
            PV.Qualit=192;
            }
            else
            {
            PV.Qualit=12;
            PV.Time=System.DateTime.Now;
            }
        break;
        }

    case "D":
        {

            // Six date bytes decoded by GetDate; an undecodable date still returns whatever
            // GetDate left in the value, with quality 4.
            byte[] NewDate=GetRegisters(ref NameP1,3, DateTimeCurrAdr,3);
            if(NewDate!=null)
            {
                DateTime NewDT1=new DateTime(0);
                bool Er;

                GetDate(ref NewDate, ref NewDT1, out Er);
                PV.Time=System.DateTime.Now;
                PV.Value=NewDT1;
                if(Er)
                {
                    PV.Qualit=4;
                }
                else
                {
                    PV.Qualit=192;
                }

            }
            else
            {
                PV.Qualit=12;
                PV.Time=System.DateTime.Now;
            }

            break;
        }

        case "B":
        {
        string ms="";
        // Summary check: reads the device date, then the three archive pointers, and reports "OK"
        // or warning text with quality 192; no reply to either read gives 12, and a date of
        // quality 4 adds a date warning.
        ParametrValue D=GetCurrPar(NameP1, "D", "","","");
        if(D.Qualit!=12)
        {

        if(D.Qualit==4)
        {
            ms="Не корр. дата ";
        }

        byte[] BDATA=GetRegisters(ref NameP1, 3, HourPointArh, 3);
        if(BDATA!=null)
        {

        bool IsTrue=true;
        double Temp=0;
        // Each pointer's second byte must be a multiple of 4: Temp keeps the fraction while the
        // integer division drops it, so 20 passes and 21 fails.
        for(int i=0; i<3; i++)
        {
            Temp=BDATA[2*i+1]/4.0;
            if(Temp!=(BDATA[2*i+1]/4)) IsTrue=false;
        }

        if(!IsTrue)
        {
            ms+=" не кор. указ";
        }
        if(ms=="") 
        {
            PV.Value="OK";
        }
        else
        {
            PV.Value=ms;
        }

        PV.Qualit=192;
        }
        else
        {
            PV.Qualit=12;
        }

    }
    else
    {
    PV.Qualit=12;
    }

        PV.Time=System.DateTime.Now;
            break;
        }
    }
  }
  catch
    {
    PV.Qualit=4;
    PV.Time=System.DateTime.Now;
    }
  }
  else
  {
      PV.Qualit=8;
      PV.Time=System.DateTime.Now;
  }
     return PV;
  }
  #endregion

  #region    CRC


    /// <summary>
    /// Computes the reflected CRC-16 with polynomial 0xA001 and start value 0xFFFF over all of Arr,
    /// low byte first in the result; every frame is sent and checked with it. Arr needs at least
    /// one byte, since the first element is read before the length test.
    /// </summary>
    public byte[] CRC(byte[] Arr)
    {

        byte[] Answ=new byte[2];
        ushort crc= 0xFFFF;
        int s=0;
        do
        {
           int j=0;
            byte Bt1=Arr[s];
                crc^=Bt1;
            do
            {
            bool Bt=(crc & 0x0001)==0x0001;
                // Halving shifts right by one; when the bit shifted out was 1, the polynomial is
                // XORed in.
                crc/=2;
                if(Bt) crc^=0xA001;
                j++;
            }while(j<8);
            s++;
        }while(s<Arr.Length);

        Answ[0]=(byte)(crc);
        Answ[1]=(byte) (crc>>8);

        return Answ;

    } //CRC

    #endregion
  /// <summary>
  /// Orders ParamVal objects by the integer after the first character of NameP2, so K2 sorts before
  /// K10; a name without a number there throws FormatException.
  /// </summary>
  private class ComparerChannel : IComparer
{
    #region IComparer implement

    public int Compare(object x, object y)
    {
        ParamVal Par1=(ParamVal) x;
        ParamVal Par2=(ParamVal) y;
        int res;
        int x1=System.Convert.ToInt32(Par1.NameP2.Substring(1,Par1.NameP2.Length-1));
        int y1=System.Convert.ToInt32(Par2.NameP2.Substring(1,Par2.NameP2.Length-1));
        res=x1-y1;
        return res;
    }

    #endregion
}

  }
  }
