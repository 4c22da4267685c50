/*
 * Parses a received frame into cloned MESSAGEBLOCK templates and checks its checksum. For long
 * frames it also hands the CI and data blocks to a FloatStructure or FixedStructure for decoding.
 * Parse picks the template from the first byte, feeds every byte in order, then sets CS and fData;
 * Message, the constructors, Parsed, the indexer and Length all read that state.
 */
using System;

namespace M_BusWork
{
    public class M_Bus
    {
        protected MESSAGEBLOCK[] mess;
        protected FIELD_CS CS;
        protected byte[] fMessage;
        protected DateStructure fData;
        /// <summary>
        /// 1 selects FloatStructure and any other value FixedStructure; the constructors accept
        /// only 2 or 3 besides the default 1.
        /// </summary>
        private byte DataType;

        /// <summary>
        /// The setter keeps the new array only if Parse succeeds. Parse has already replaced mess,
        /// CS and fData by then, so after a failed set the parsed state no longer matches Message.
        /// </summary>
        public byte[] Message
        {
            get
            {
                return fMessage;
            }
            set
            {
                if (Parse(value)) fMessage = value;
            }
        }
            /// <summary>
            /// data must hold at least one byte, since data[0] is read before any check. Returns
            /// fData.Parsed for long frames and the checksum block's TrueValue otherwise; returns
            /// false when no template matches.
            /// </summary>
            private Boolean Parse(byte[] data)
        {
            mess = null;
            fData = null;
            #region Выбор блоков сообщения по первому байту data
            // If more than one row matched, the last would win; each block of the matching row is
            // cloned before bytes are fed in.
            for (int i = 0; i < Const.MESSAGELIST.Length; i++)
            {
                if (Const.MESSAGELIST[i][0].TypeIdentifier == data[0])
                {
                    mess = new MESSAGEBLOCK[Const.MESSAGELIST[i].Length];
                    for (int j = 0; j < Const.MESSAGELIST[i].Length; j++)
                        mess[j] = (MESSAGEBLOCK)Const.MESSAGELIST[i][j].Clone();
                }
            }
            #endregion
            if (mess != null)
            {
                // j runs across all blocks, so each takes the next unread bytes. A block keeps
                // receiving them while its NextEnter is true, with the whole message passed
                // through EnterMessage before each byte.
                int j = 0;
                for (int i = 0; i < mess.Length; i++)
                {
                    while ((mess[i].NextEnter) && (j < data.Length))
                    {
                        mess[i].EnterMessage(data);
                        mess[i].Add(data[j++]);
                    }
                }

                CS = new FIELD_CS();
                CS.EnterMessage(data);
                // For a long frame, the stored checksum is tested against one recomputed from
                // data. Short frames reuse their own parsed checksum block, and the single-byte
                // message passes through FIELD_CS.Add's ONEBEGIN rule.
                switch (data[0])
                {
                    case Const.BEGINLONG:
                        // In the long template of Const.MESSAGELIST, index 4 is FIELD_DATA and
                        // index 3 is FIELD_CI.
                        FIELD_DATA dataBlock = (FIELD_DATA)(Object)mess[4];
                        if (dataBlock.GetCS() != null)
                            CS.Add((byte)((FIELD_DATA)(Object)mess[4]).GetCS());

                        if (DataType==1)
                            fData = new FloatStructure();
                        else
                             fData = new FixedStructure();

                        fData.CI = (FIELD_CI)(Object)mess[3];
                        fData.Data = (FIELD_DATA)(Object)mess[4];
                        break;
                    case Const.BEGINSHORT:
                        CS = (FIELD_CS)(Object)mess[3];
                        break;
                    case Const.ONEBEGIN:
                        CS = new FIELD_CS(); 
                        CS.Add(data[0]);
                        break;
                }
                if(fData!=null) return fData.Parsed;
                else return CS.TrueValue;
            }
            return false;
        }
        public byte[] GetDataOfMessage()
        {
            if (mess!=null)
            {
                for(int i=0;i<mess.Length;i++) if (mess[i].GetType()==typeof(FIELD_DATA)) return mess[i].GetData();
            }
            return null;
        }
        public M_Bus()
        {
            DataType = 1;
            fMessage = new byte[0];
            mess = null;
            CS = null;
        }
        public M_Bus(byte dataType)
        {
            DataType = 1;
            if ((dataType > 1) && (dataType <= 3))
                DataType = dataType;
            fMessage = new byte[0];
            mess = null;
            CS = null;
        }
        public M_Bus(byte[] data)
        {
            DataType = 1;
            mess = null;
            CS = null;
            if (Parse(data)) fMessage = data;
        }
        public M_Bus(byte[] data,byte dataType)
        {
            DataType = 1;
            if ((dataType > 1) && (dataType <= 3))
                DataType = dataType;
            mess = null;
            CS = null;
            if (Parse(data)) fMessage = data;
        }
        /// <summary>
        /// Only long frames set fData, so a long frame must have been parsed before this is read.
        /// </summary>
        public Object this[int index]
        {
            get
            {
                return fData[index];
            }
        }
        public int Length
        {
            get
            {
                if (fData != null)
                    return fData.Length;
                else return 0;
            }
        }
        /// <summary>
        /// With fData, both the checksum and fData.Parsed must pass; without it, the checksum alone
        /// decides. Returns false before any parse.
        /// </summary>
        public Boolean Parsed()
        {
            if (CS != null)
                if (fData != null)
                {
                    if (CS.TrueValue && fData.Parsed) return true;
                }
                else if (CS.TrueValue) return true;
            return false;
        }
        
    }
}
