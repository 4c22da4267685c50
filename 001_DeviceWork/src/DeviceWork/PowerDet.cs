/*
 * Splits a buffer into two back-to-back t_emb_SysTimer records, reading the first as power-on and
 * the second as power-off, and prints both.
 */
using System;

namespace DeviceWork
{
    public class PowerDet
    {
        /// <summary>
        /// Twice the size of one record, because the second record starts right after the first.
        /// </summary>
        public static Int32 LenData = 2*t_emb_SysTimer.LenData;
        public t_emb_SysTimer TimePowerOn;
        public t_emb_SysTimer TimePowerOFF;
        public PowerDet(Byte[] b,Int32 startindex)
        {
            TimePowerOn=new t_emb_SysTimer(b,startindex);
            TimePowerOFF=new t_emb_SysTimer(b, startindex+t_emb_SysTimer.LenData);
        }
        public override String ToString()
        {
            String head = "TimePowerOn = " + TimePowerOn.ToString() + "\r\n";
            head = head + "TimePowerOFF = " + TimePowerOFF.ToString() + "\r\n";
            return head;
        }
    }
}
