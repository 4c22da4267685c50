/*
 * Builds and checks bus frames. Each FIELD_ class wraps one part of a frame and takes bytes
 * through Add. While doing so it sets the MESSAGEBLOCK flags fEmpty, fTrueValue and fNextEnter,
 * which tell a parser whether the part holds a valid value and wants more input. Const.MESSAGELIST
 * groups these blocks into templates for long, short and single-byte messages, which M_Bus clones
 * and feeds byte by byte. ShortFrame, ControlFrame and LongFrame go the other way: they hold A, C,
 * CI and user data in field objects and assemble an outgoing byte array whose checksum comes from
 * FIELD_CS.CS.
 */
using System;
using System.Collections;

namespace M_BusWork
{
    /// <summary>
    /// Holds the control byte of a frame; only the six codes in Const.FIELD_C_ are accepted, and
    /// ItemType records which one was seen.
    /// </summary>
    public class FIELD_C : MESSAGEBLOCK
    {
        /// <summary>
        /// The numeric values here are positions, not wire bytes, which come from Const.FIELD_C_;
        /// NULL means no valid code has been stored.
        /// </summary>
        public enum TypeFieldC : byte
        {
            NULL = 00,
            NORMALISATION = 01,
            QUERYINFOP,
            QUERYINFONOTP,
            USERDATAP,
            USERDATANOTP,
            ANSWER
        }
        TypeFieldC ItemType;
        byte ItemValue;

        protected sealed override byte[] GetFieldData()
        {
            byte[] item = { ItemValue };
            return item;
        }

        #region Возможные значения для поля С

        /// <summary>
        /// Each pair returns one constant from Const.FIELD_C_ or tests a byte against it; SetValue
        /// and Tipe_C use them to map between a wire byte and TypeFieldC.
        /// </summary>
        public byte NORMALISATION(){return Const.FIELD_C_.NORMALISATION; }
        public Boolean NORMALISATION(byte b){return (NORMALISATION() == b);}
        public byte QUERYINFOP(){return Const.FIELD_C_.QUERYINFOP; }
        public Boolean QUERYINFOP(byte b){return (QUERYINFOP() == b);}
        public byte QUERYINFONOTP(){return Const.FIELD_C_.QUERYINFONOTP; }
        public Boolean QUERYINFONOTP(byte b){return (QUERYINFONOTP() == b);}
        public byte USERDATAP(){return Const.FIELD_C_.USERDATAP; }
        public Boolean USERDATAP(byte b){return (USERDATAP() == b);}
        public byte USERDATANOTP(){return Const.FIELD_C_.USERDATANOTP; }
        public Boolean USERDATANOTP(byte b){return (USERDATANOTP() == b);}
        public byte ANSWER(){return Const.FIELD_C_.ANSWER; }
        public Boolean ANSWER(byte b){return (b == ANSWER());}
        /// <summary>
        /// True only for the six control codes, so every other byte is turned away by SetValue.
        /// </summary>
        public Boolean IsField_C(byte b){return (NORMALISATION(b) || QUERYINFOP(b) || QUERYINFONOTP(b) || USERDATAP(b) || USERDATANOTP(b) || ANSWER(b));}
        #endregion

        #region Конструкторы

        public FIELD_C()
            : base()
        {
            ItemValue = 0;
            ItemType = TypeFieldC.NULL;
        }
        /// <summary>
        /// This still runs the parameterless base constructor; if b is not a control code,
        /// ItemValue stays 0 and ItemType stays NULL by default field values.
        /// </summary>
        public FIELD_C(byte b)
        {
            SetValue(b);
        }
        #endregion
        /// <summary>
        /// Stores b and its enum type only when IsField_C accepts it; otherwise it returns false
        /// and leaves earlier values and flags alone. The flags pass through an in-progress state
        /// and end as non-empty, valid and wanting no further byte, so one Add completes this
        /// field. The constants are distinct, so exactly one if test matches; for example 0x5B sets
        /// ItemType to QUERYINFOP.
        /// </summary>
        private Boolean SetValue(byte b)
        {
            if (IsField_C(b))
            {
                fEmpty = true;
                fTrueValue = false;
                fNextEnter = true;
                ItemValue = b;
                if (NORMALISATION(b)) ItemType = TypeFieldC.NORMALISATION;
                if (QUERYINFOP(b)) ItemType = TypeFieldC.QUERYINFOP;
                if (QUERYINFONOTP(b)) ItemType = TypeFieldC.QUERYINFONOTP;
                if (USERDATAP(b)) ItemType = TypeFieldC.USERDATAP;
                if (USERDATANOTP(b)) ItemType = TypeFieldC.USERDATANOTP;
                if (ANSWER(b)) ItemType = TypeFieldC.ANSWER;
                fEmpty = false;
                fTrueValue = true;
                fNextEnter = false;
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Writing goes through SetValue, so an unknown byte is ignored without error and the old
        /// value stays.
        /// </summary>
        public byte ValueC
        {
            get
            {
                return ItemValue;
            }
            set
            {
                SetValue(value);
            }
        }
        /// <summary>
        /// Maps an enum back to its wire byte, NULL giving 0, and marks the field valid for every
        /// value including NULL.
        /// </summary>
        private TypeFieldC Tipe_C
        {
            get
            {
                return ItemType;
            }
            set
            {
                fEmpty = true;
                fTrueValue = false;
                fNextEnter = true;
                if (value == TypeFieldC.NULL) ItemValue = 0;
                if (value == TypeFieldC.NORMALISATION) ItemValue = NORMALISATION();
                if (value == TypeFieldC.ANSWER) ItemValue = ANSWER();
                if (value == TypeFieldC.QUERYINFONOTP) ItemValue = QUERYINFONOTP();
                if (value == TypeFieldC.QUERYINFOP) ItemValue = QUERYINFOP();
                if (value == TypeFieldC.USERDATANOTP) ItemValue = USERDATANOTP();
                if (value == TypeFieldC.USERDATAP) ItemValue = USERDATAP();
                fEmpty = false;
                fTrueValue = true;
                fNextEnter = false;
                ItemType = value;
            }
        }
        /// <summary>
        /// Passes the byte to the base block first, then validates and stores it; both the parser
        /// and ShortFrame.Control_C come through here.
        /// </summary>
        public override void Add(byte b)
        {
            base.Add(b);
            SetValue(b);
        }


    }

    /// <summary>
    /// Holds the CI byte, accepting only the six codes in Const.FIELD_CI_.
    /// </summary>
    public class FIELD_CI : MESSAGEBLOCK
    {
        public enum TypeFieldCI : byte
        {
            NULL = 00,
            TRANSFERM,
            TRANSFERNOTM,
            ANSWERFIXM,
            ANSWERFIXNOTM,
            ANSWEVARRM,
            ANSWERVARNOTM
        }
        /// <summary>
        /// ItemType and ItemValue keep Type_CI and Item in step; Type_CI stays NULL until a valid
        /// code is stored.
        /// </summary>
        TypeFieldCI Type_CI;
        byte Item;

        protected sealed override byte[] GetFieldData()
        {
            byte[] item = { Item };
            return item;
        }

        /// <summary>
        /// Assigning ItemType NULL runs TypeToValue, whose default branch returns 0 early, so a new
        /// field is left flagged empty, not valid and wanting input.
        /// </summary>
        public FIELD_CI()
            : base()
        {
            Item = 0;
            ItemType = TypeFieldCI.NULL;
        }

        #region Функции перевода из одних типов в другие

        /// <summary>
        /// Reads 0 while no valid code is stored. Writing a valid code stores it with its type and
        /// marks the field valid; writing any other byte only clears fTrueValue and keeps the
        /// previous Item and Type_CI. Either way fNextEnter ends false, so the parser moves on
        /// after one byte.
        /// </summary>
        public byte ItemValue
        {
            get
            {
                if (Type_CI != TypeFieldCI.NULL) return Item;
                else return 0;
            }
            set
            {
                if (IsField_CI(value))
                {
                    Item = value;
                    Object o = ValueToType_(value);
                    if (o != null)
                    {
                        fTrueValue = true;
                        Type_CI = (TypeFieldCI)o;
                    }
                    else fTrueValue = false;
                    fNextEnter = false;
                }
                else fTrueValue = false;
                fNextEnter = false;
            }
        }
        public TypeFieldCI ItemType
        {
            get
            {
                return Type_CI;
            }
            set
            {
                Type_CI = value;
                Item = TypeToValue(value);
            }
        }
        /// <summary>
        /// Same mapping as ValueToType_, but an unknown byte gives NULL instead of null;
        /// ValueToType_ runs twice here, so its flag changes happen twice.
        /// </summary>
        public TypeFieldCI ValueToType(byte b)
        {
            if (ValueToType_(b) != null) return (TypeFieldCI)ValueToType_(b);
            else return TypeFieldCI.NULL;
        }
        /// <summary>
        /// Returns null for a byte outside the CI set and otherwise the matching enum boxed as
        /// Object. IsField_CI has already filtered the byte, so the switch always hits a case. The
        /// flags change as a side effect and end non-empty and valid, even when the call is only a
        /// lookup.
        /// </summary>
        public Object ValueToType_(byte b)
        {
            if (IsField_CI(b))
            {
                fEmpty = true;
                fTrueValue = false;
                fNextEnter = true;
                TypeFieldCI t = TypeFieldCI.NULL;
                switch (b)
                {
                    case Const.FIELD_CI_.TRANSFERM: t = FIELD_CI.TypeFieldCI.TRANSFERM; break;
                    case Const.FIELD_CI_.TRANSFERNOTM: t = FIELD_CI.TypeFieldCI.TRANSFERNOTM; break;
                    case Const.FIELD_CI_.ANSWERFIXM: t = FIELD_CI.TypeFieldCI.ANSWERFIXM; break;
                    case Const.FIELD_CI_.ANSWERFIXNOTM: t = FIELD_CI.TypeFieldCI.ANSWERFIXNOTM; break;
                    case Const.FIELD_CI_.ANSWEVARRM: t = FIELD_CI.TypeFieldCI.ANSWEVARRM; break;
                    case Const.FIELD_CI_.ANSWERVARNOTM: t = FIELD_CI.TypeFieldCI.ANSWERVARNOTM; break;
                    default: return TypeFieldCI.NULL;
                }
                fEmpty = false;
                fTrueValue = true;
                fNextEnter = false;
                return t;
            }
            else return null;
        }
        /// <summary>
        /// Inverse of ValueToType_: returns the wire byte for an enum, such as 0x51 for
        /// TRANSFERNOTM. For NULL it returns 0 and leaves the flags in their reset state of empty,
        /// not valid and wanting input.
        /// </summary>
        public Byte TypeToValue(TypeFieldCI tfCI)
        {
            fEmpty = true;
            fTrueValue = false;
            fNextEnter = true;
            byte t;
            switch (tfCI)
            {
                case TypeFieldCI.TRANSFERM: t = Const.FIELD_CI_.TRANSFERM; break;
                case TypeFieldCI.TRANSFERNOTM: t = Const.FIELD_CI_.TRANSFERNOTM; break;
                case TypeFieldCI.ANSWERFIXM: t = Const.FIELD_CI_.ANSWERFIXM; break;
                case TypeFieldCI.ANSWERFIXNOTM: t = Const.FIELD_CI_.ANSWERFIXNOTM; break;
                case TypeFieldCI.ANSWEVARRM: t = Const.FIELD_CI_.ANSWEVARRM; break;
                case TypeFieldCI.ANSWERVARNOTM: t = Const.FIELD_CI_.ANSWERVARNOTM; break;
                default: return 0;
            }
            fEmpty = false;
            fTrueValue = true;
            fNextEnter = false;
            return t;
        }
        
        #endregion
        public Boolean IsField_CI(byte b)
        {
            return ((b == Const.FIELD_CI_.ANSWERFIXM) || (b == Const.FIELD_CI_.ANSWERFIXNOTM) || (b == Const.FIELD_CI_.ANSWERVARNOTM) || (b == Const.FIELD_CI_.ANSWEVARRM) || (b == Const.FIELD_CI_.TRANSFERM) || (b == Const.FIELD_CI_.TRANSFERNOTM));
        }
        /// <summary>
        /// Hands the byte to the base block, then routes it through the ItemValue setter, so
        /// invalid CI bytes only clear fTrueValue.
        /// </summary>
        public override void Add(byte b)
        {
            base.Add(b);
            ItemValue = b;
        }
    }

    /// <summary>
    /// Holds a two-byte length pair and marks it valid only when both bytes match.
    /// </summary>
    public class FIELD_L : MESSAGEBLOCK
    {
        byte[] Item;

        protected sealed override byte[] GetFieldData()
        {
            return Item;
        }

        public FIELD_L()
            : base()
        {
            Item = null;
        }
        /// <summary>
        /// Takes two bytes. The first creates Item as {b, 0} and leaves fNextEnter set; the second
        /// is compared with it. For 5 then 5, Item becomes {5, 5} and fTrueValue is set. For 5 then
        /// 6, Item stays {5, 0} and the field is not marked valid, but input stops either way.
        /// </summary>
        public override void Add(byte b)
        {
            base.Add(b);
            if (b <= 0xff)
            {
                if (Empty())
                {
                    Item = new byte[] { b, 0 };
                    fEmpty = false;
                }
                else
                {
                    if (Item[0] == b)
                    {
                        fTrueValue = true;
                        Item[1] = b;
                    }
                    fNextEnter = false;
                }
            }
        }
    }
    /// <summary>
    /// Holds the address byte and classifies it with ValueToType; unlike FIELD_C and FIELD_CI, it
    /// accepts every byte value.
    /// </summary>
    public class FIELD_A : MESSAGEBLOCK
    {
        public enum TypeFieldA : byte
        {
            DEFAULT = 00,
            ADRESS,
            ANSWERNOW,            
            RESERVED
        }
        byte Item;
        TypeFieldA TypeA;

        protected sealed override byte[] GetFieldData()
        {
            byte[] item = { Item };
            return item;
        }

        public TypeFieldA ItemType
        {
            get
            {
                return TypeA;
            }
        }
        
        /// <summary>
        /// Returns 0 while the field is empty. Writing always succeeds: the type is derived, the
        /// byte stored, and the field marked non-empty, valid and complete.
        /// </summary>
        public byte ItemValue
        {
            get
            {
                if (!Empty()) return Item;
                else return 0;
            }
            set
            { 
                TypeA = ValueToType(value);
                Item = value;
                fTrueValue = true;
                fNextEnter = false;
                fEmpty = false;
            }
        }

        /// <summary>
        /// 0 gives DEFAULT, 1 to 250 give ADRESS, 254 gives ANSWERNOW, and 251, 252, 253 and 255
        /// give RESERVED; for example 0xFE is ANSWERNOW and 0xFB is RESERVED.
        /// </summary>
        public TypeFieldA ValueToType(byte b)
        {
            if (b == 0) return TypeFieldA.DEFAULT;
            else if ((b >= 1) && (b < 251)) return TypeFieldA.ADRESS;
            else if ((b == 254)) return TypeFieldA.ANSWERNOW;
            else return TypeFieldA.RESERVED;
        }
        /// <summary>
        /// The type is only recomputed when a byte is written, so until then ItemType reads
        /// RESERVED.
        /// </summary>
        public FIELD_A()
            : base()
        {
            Item = 0;
            TypeA = TypeFieldA.RESERVED;
        }

        public override void Add(byte b)
        {
            base.Add(b);
            ItemValue = b;
        }
    }
    /// <summary>
    /// Holds a received checksum byte and computes the expected one for a whole frame with CS.
    /// </summary>
    public class FIELD_CS : MESSAGEBLOCK
    {
        byte Item;

        protected sealed override byte[] GetFieldData()
        {
            byte[] item = { Item };
            return item;
        }

        public FIELD_CS()
            : base()
        {
            fDataCreate = true;
            Item = 0;
        }

        /// <summary>
        /// Computes the checksum of a complete frame. For a BEGINSHORT frame it returns data[1] +
        /// data[2] cut to a byte; for example C 0x40 and A 0xFE give 0x13E and so 0x3E. For a
        /// BEGINLONG frame it returns the byte-wrapped sum of the L bytes after the second start
        /// byte, if exactly two equal bytes sit between the start bytes and L + 6 equals the array
        /// length; otherwise 0. Any other first byte, or an empty array, gives 0.
        /// </summary>
        public byte CS(byte[] data)
        {
            byte csByte = 0;
            if (data.Length > 0)
            {
                int i = 0;
                if (data[i] == Const.BEGINLONG)
                {
                    ArrayList aL = new ArrayList(new byte[] { });
                    // Scans forward from index 1, collecting bytes until the second BEGINLONG; for
                    // 68 03 03 68 it collects {3, 3} and leaves i at 3. If the length byte itself
                    // equals BEGINLONG, the scan stops at once and the result is 0.
                    while ((data[++i] != Const.BEGINLONG) && (i < (data.Length - 2)))
                    {
                        aL.Add(data[i]);
                    }
                    if (aL.Count == 2)
                    {
                        if (Object.Equals(aL[0], aL[1]))
                        {
                            if ((byte)aL[1] + 6 == data.Length)
                            {
                                int count = (byte)aL[0];
                                // Sums the L bytes from C onward, leaving i on the last summed
                                // byte so the next two reads hit the stored checksum and the end
                                // byte. Whether those match only decides the early return; the
                                // computed sum is returned in both cases.
                                while ((count != 0) && (++i < data.Length))
                                {
                                    csByte += data[i];
                                    count--;
                                }
                                if (csByte == data[++i])
                                {
                                    if (data[++i] == Const.END) return csByte;
                                }
                            }
                            else return 0;
                        }
                        else return 0;
                    }
                    else return 0;
                }
                else if (data[i] == Const.BEGINSHORT)
                {
                    // Both increments run left to right, so this adds data[1] and data[2].
                    csByte = (byte)(data[++i] + data[++i]);
                }
            }
            return csByte;
        }

        /// <summary>
        /// Marks the field filled after one byte. When fMessage holds a frame, the checksum is
        /// recomputed from it and the field is valid only if b equals that value. A byte equal to
        /// ONEBEGIN is accepted regardless, which is how the single-byte message passes in
        /// M_Bus.Parse.
        /// </summary>
        public override void Add(byte b)
        {
            base.Add(b);
            fEmpty = false;
            fTrueValue = false;
            fNextEnter = false;
            if (fMessage != null)
            {
                Item = CS(fMessage);
                fTrueValue = (Item == b);
            }
            if (b == Const.ONEBEGIN)
            {
                fTrueValue = true;
            }
        }


    }

    /// <summary>
    /// Collects the user data of a long frame; from the whole frame it also takes the checksum and
    /// end byte that follow the data.
    /// </summary>
    public class FIELD_DATA : MESSAGEBLOCK
    {
        FIELD_END end;
        byte cs;

        ArrayList Item;
        
        /// <summary>
        /// Copies the collected bytes into a new array in arrival order.
        /// </summary>
        protected sealed override byte[] GetFieldData()
        {
            byte[] item = new byte[Item.Count];
            for (int i = 0; i < Item.Count; i++)
                item[i] = (byte)Item[i];
            return item;
        }

        /// <summary>
        /// Returns the frame's checksum, boxed, once more than two bytes were collected and the
        /// field is not empty; otherwise null, which tells M_Bus.Parse to skip the checksum test.
        /// </summary>
        public Object GetCS()
        {
            if (Item != null)
            {
                if ((Item.Count > 2) && (!Empty()))
                    return cs;
            }
            return null;
        }
        /// <summary>
        /// Returns the end block only after EnterMessage has seen a valid end byte.
        /// </summary>
        public FIELD_END GetEnd()
        {
            if ((end != null) && (fTrueValue)) return end;
            return null;
        }
        public FIELD_DATA()
            : base()
        {
            fDataCreate = true;
            Item = null;
            end = null;
            cs = 0;
        }

        /// <summary>
        /// Appends without calling base.Add and never clears fNextEnter, so in M_Bus.Parse this
        /// block takes every remaining byte of the frame, checksum and end byte included.
        /// </summary>
        public override void Add(byte b)
        {

            if (Item == null) Item = new ArrayList();
            fEmpty = false;
            Item.Add(b);
        }

        /// <summary>
        /// Reads the second-to-last byte as checksum and the last as end byte. Parse calls this
        /// before every Add, so the end block is created once and then fed the same byte again each
        /// time.
        /// </summary>
        public override void EnterMessage(byte[] data)
        {
            base.EnterMessage(data);
            if (fMessage != null)
            {
                cs = data[data.Length - 2];
                if (end == null) end = new FIELD_END();
                end.Add(data[data.Length - 1]);
                if (end.TrueValue)
                    fTrueValue = true;
            }
        }
    }

    public class FIELD_END : MESSAGEBLOCK
    {
        byte Item;

        protected sealed override byte[] GetFieldData()
        {
            byte[] item = { Item };
            return item;
        }

        public FIELD_END()
            : base()
        {
            Item = 0;
        }

        /// <summary>
        /// Takes one byte. Only Const.END is stored and marks the field valid; any other byte
        /// clears fTrueValue and leaves Item unchanged.
        /// </summary>
        public override void Add(byte b)
        {
            fEmpty = false;
            fNextEnter = false;
            if (b== Const.END)
            {
                fTrueValue = true;
                Item = b;
            }
            else fTrueValue = false;
        }
    }

    /// <summary>
    /// Represents a message made of the single byte Const.ONEBEGIN.
    /// </summary>
    public class FIELD_ONEBEGIN : MESSAGEBLOCK
    {
        byte Item;

        public FIELD_ONEBEGIN()
            : base()
        {
            Item = 0;
        }
        public FIELD_ONEBEGIN(byte oneBegin)
            : base(oneBegin)
        {
            Item = 0;
        }
        /// <summary>
        /// 0xe5 has the same value as Const.ONEBEGIN. Only that byte marks the block filled and
        /// valid, but input stops after one byte either way.
        /// </summary>
        public override void Add(byte b)
        {
            if (b == 0xe5)
            {
                Item = b;
                fEmpty = false;
                fTrueValue = true;
            }
            fNextEnter = false;
        }
    }

    /// <summary>
    /// Base of the outgoing frame classes; here GetMessage returns null and Empty returns true, so
    /// a bare Frame_ never produces bytes.
    /// </summary>
    public class Frame_ : ICloneable
    {
        protected virtual void InitFields()
        {
            fArrayByte = null;
        }
        public virtual Boolean Empty()
        {
            return true;
        }
        /// <summary>
        /// Calls the virtual InitFields, so the most derived override runs before any derived
        /// constructor body; this lets ShortFrame(A, C) and the other constructors use their field
        /// objects at once.
        /// </summary>
        public Frame_(): base()
        {
            InitFields();
        }
        //Основная функция классов, для формирования бинарного потока приватных полей классов
        public virtual byte[] GetMessage()
        {
            return null;
        }

        /// <summary>
        /// MemberwiseClone is shallow, so a clone shares the field objects and arrays of the
        /// original, and changes through either show in both.
        /// </summary>
        public Object Clone()
        {
            return MemberwiseClone();
        }
        protected byte[] fArrayByte;
    }

    public class ShortFrame : Frame_
    {
        protected FIELD_A fField_A;
        protected FIELD_C fField_C;
        protected FIELD_CS fField_CS;
        /// <summary>
        /// Reads 0 until the address field holds data. Writing goes through FIELD_A.Add, which
        /// accepts any byte.
        /// </summary>
        public Byte Address_A
        {
            get
            {
                byte[] d = fField_A.GetData();
                if(d!=null) if(d.Length>0)
                    return fField_A.ItemValue;
                return 0;
            }
            set
            {
                fField_A.Add(value);
            }
        }
        /// <summary>
        /// Reads 0 unless a valid control code was stored; writing an unknown code leaves the
        /// previous value.
        /// </summary>
        public Byte Control_C
        {
            get
            {
                if (fField_C.TrueValue) return fField_C.ValueC;
                else return 0;
            }
            set
            {
                fField_C.Add(value);
            }
        }
        protected override void InitFields()
        {
            base.InitFields();
            fField_A = new FIELD_A();
            fField_C = new FIELD_C();
            fField_CS = new FIELD_CS();
        }
        public ShortFrame()
            : base()
        {
        }
        /// <summary>
        /// Parameters come address first, then control; ControlFrame and LongFrame take control
        /// first and swap them when calling this.
        /// </summary>
        public ShortFrame(byte A, byte C)
        {
            Address_A = A;
            Control_C = C;
        }
        /// <summary>
        /// Builds BEGINSHORT, C, A, checksum, END, but only when both A and C are valid; otherwise
        /// returns null. For C 0x5B and A 0x01 the result is 10 5B 01 5C 16, the checksum being
        /// 0x5B + 0x01.
        /// </summary>
        public override byte[] GetMessage()
        {
            byte[] mess = null;
            if (!Empty())
            {
                mess = new byte[] {Const.BEGINSHORT,
                    fField_C.ValueC,
                    fField_A.ItemValue,
                    0,
                    Const.END};
                mess[3] = fField_CS.CS(mess);
            }
            return mess;
        }
        /// <summary>
        /// Not empty only when both address and control are valid; otherwise it falls back to
        /// Frame_.Empty, which is always true.
        /// </summary>
        public override bool Empty()
        {
            if (fField_A.TrueValue && fField_C.TrueValue) return false;
            return base.Empty();
        }

    }
    public class ControlFrame : ShortFrame
    {
        protected FIELD_CI fField_CI;
        /// <summary>
        /// Reads FIELD_CI.ItemValue, which is 0 until a valid code is stored; writing rejects codes
        /// outside Const.FIELD_CI_.
        /// </summary>
        public Byte CtrlInfo_CI
        {
            get
            {
                if (fField_CI != null) return fField_CI.ItemValue;
                else return 0;
            }
            set
            {
                fField_CI.ItemValue = value;
            }
        }
        public ControlFrame()
            : base()
        {

        }
        /// <summary>
        /// Takes C, A, CI but passes A and C to ShortFrame in that constructor's own order.
        /// </summary>
        public ControlFrame(byte C, byte A, byte CI)
            :base(A,C)
        {
            CtrlInfo_CI = CI;
        }
        protected override void InitFields()
        {
            base.InitFields();
            fField_CI = new FIELD_CI();
        }
        /// <summary>
        /// Builds a long frame with L fixed at 3 for C, A and CI. The checksum is computed while
        /// its own slot and the end slot are still 0. For C 0x53, A 0x01 and CI 0x51 it is 0xA5,
        /// giving 68 03 03 68 53 01 51 A5 16.
        /// </summary>
        public override byte[] GetMessage()
        {
            byte[] mess = null;
            if (!Empty())
            {
                mess = new byte[] { Const.BEGINLONG, 3, 3, Const.BEGINLONG, 0, 0, 0, 0, 0 };
                
                mess[4] = fField_C.ValueC;
                mess[5] = fField_A.ItemValue;
                mess[6] = fField_CI.ItemValue;
                mess[7] = fField_CS.CS(mess);
                mess[8] = Const.END;
            }
            return mess;
        }
        /// <summary>
        /// Empty when A or C is invalid or CI holds no valid code.
        /// </summary>
        public override bool Empty()
        {
            return (base.Empty() || (!fField_CI.TrueValue));
        }
    }
    public class LongFrame : ControlFrame
    {
        protected Byte[] fField_DATA;
        /// <summary>
        /// Write-only. A null or empty array is ignored and the previous data stays; otherwise the
        /// array is kept by reference, not copied, so later changes by the caller change the frame.
        /// </summary>
        public Byte[] UserData
        {
            set
            { 
                if((fField_DATA!=null)&&(value!=null))
                    if(value.Length>0) fField_DATA = value;
            }
        }
        public LongFrame()
            : base()
        {
            
        }
        public LongFrame(byte C, byte A, byte CI, byte[] data)
            : base(C,A,CI)
        {
            UserData = data;   
        }
        protected override void InitFields()
        {
            base.InitFields();
            fField_DATA = new byte[] { };
        }

        /// <summary>
        /// The array is 9 bytes plus the data: two start bytes, two length bytes, C, A, CI,
        /// checksum and end. L is the length minus 6, that is 3 plus the data length; with 2 data
        /// bytes the array has 11 bytes and L is 5. Above 252 data bytes the byte cast wraps,
        /// FIELD_CS.CS no longer finds L + 6 equal to the length, and the checksum comes out 0.
        /// </summary>
        public override byte[] GetMessage()
        {
            byte[] mess= null;
            if (!Empty())
            {
                mess = new byte[9+fField_DATA.Length];
                mess[0] = mess[3] = Const.BEGINLONG;
                mess[1] = mess[2] = (byte)(mess.Length - 6);
                mess[4] = fField_C.ValueC;
                mess[5] = fField_A.ItemValue;
                mess[6] = fField_CI.ItemValue;
                for (int i = 0; i < fField_DATA.Length; i++) mess[7+i] = fField_DATA[i];
                mess[mess.Length-2] = fField_CS.CS(mess);
                mess[mess.Length-1] = Const.END;
            }
            return mess;
        }
        /// <summary>
        /// A LongFrame without user data counts as empty, so GetMessage returns null even when A, C
        /// and CI are valid.
        /// </summary>
        public override bool Empty()
        {
            return (base.Empty() || (!(fField_DATA.Length > 0)));
        }
    }

    // Класс для хранения структуры сообщения и добавления данных этой структуры
    public class Const
    {
        /// <summary>
        /// Frame markers shared by the field classes, FIELD_CS.CS and the frame builders;
        /// M_Bus.Parse compares a message's first byte against the template rows built from them.
        /// </summary>
        public const byte ONEBEGIN = 0xe5;
        public const byte BEGINLONG = 0x68;
        public const byte BEGINSHORT = 0x10;
        public const byte END = 0x16;
        public static readonly byte[][] USERDATA_FROM_ARH_READ = new byte[][]
                                {
                                    new byte[]{0x0f,0x04,0x52,0xDE,0x11,0x07},
                                    new byte[]{0x0f,0x04,0x52,0x83,0x12,0x07},
                                    new byte[]{0x0f,0x04,0x52,0xED,0x11,0x07},
                                    new byte[]{0x0f,0x04,0x52,0xFC,0x11,0x07},
                                    new byte[]{0x0f,0x04,0x52,0x0B,0x12,0x07},
                                    new byte[]{0x0f,0x04,0x52,0x1A,0x12,0x07},
                                    new byte[]{0x0f,0x04,0x52,0x29,0x12,0x07},
                                    new byte[]{0x0f,0x04,0x52,0x38,0x12,0x07},
                                    new byte[]{0x0f,0x04,0x52,0x47,0x12,0x07},
                                    new byte[]{0x0f,0x04,0x52,0x56,0x12,0x07},
                                    new byte[]{0x0f,0x04,0x52,0x65,0x12,0x07},
                                    new byte[]{0x0f,0x04,0x52,0x74,0x12,0x07},
                                };
        /// <summary>
        /// Wire values of the control byte; FIELD_C accepts only these.
        /// </summary>
        public class FIELD_C_
        {
            public const byte NORMALISATION = 0x40;
            public const byte QUERYINFOP = 0x5B;
            public const byte QUERYINFONOTP = 0x7B;
            public const byte USERDATAP = 0x73;
            public const byte USERDATANOTP = 0x53;
            public const byte ANSWER = 0x08;
        }
        /// <summary>
        /// Wire values of the CI byte; FIELD_CI accepts only these.
        /// </summary>
        public class FIELD_CI_
        {
            public const byte TRANSFERM = 0x55;
            public const byte TRANSFERNOTM = 0x51;
            public const byte ANSWERFIXM = 0x77;
            public const byte ANSWERFIXNOTM = 0x73;
            public const byte ANSWEVARRM = 0x76;
            public const byte ANSWERVARNOTM = 0x72;
        }
        /// <summary>
        /// Parsing templates. M_Bus.Parse picks a row by matching the message's first byte against
        /// each row's first block, then clones that row's blocks before feeding bytes in. The long
        /// row has no checksum or end block because FIELD_DATA consumes the tail and exposes both.
        /// </summary>
        public static readonly MESSAGEBLOCK[][] MESSAGELIST = new MESSAGEBLOCK[][]{
        new MESSAGEBLOCK[]{
            new BEGIN(BEGINLONG),
            new FIELD_C(),
            new FIELD_A(),
            new FIELD_CI(),
            new FIELD_DATA()
        },
        new MESSAGEBLOCK[]{
            new BEGIN(BEGINSHORT),
            new FIELD_C(),
            new FIELD_A(),
            new FIELD_CS(),
            new FIELD_END()
        },
        new MESSAGEBLOCK[]{
            new FIELD_ONEBEGIN(0xe5)
        }
    };
        public static readonly DataBlock[] FLOATBLOCK = new DataBlock[]
        {
            new HeadDataBlock(),
            new RecordDataBlock()
        };
        public static readonly DataBlock[] FIXEDBLOCK = new DataBlock[]
        {
            new HeadDataBlock(),
            new FixedDataBlock()
        };
        public static string[] FunctionFieldValueTable = new string[]
        {
            "Мгновенное значение во время записи",
            "Максимум",
            "Минимум",
            "Значение во время состояния ошибки"
        };
        public static readonly Object[][] SensonicArhFixedStruct = new Object[][]
        {
            new Object[]{0, 1, "Дата архива", "", 0, 0, TYPECODING.DATETIME},
            new Object[]{10, 13, "Энергия Мгновенное значение во время записи", "kWh", 3, 6, TYPECODING.FLOAT}
        };
        public static readonly Object[][] VIFTable = new Object[][]
        {
            new Object[]{new byte[]{0x0C,0x78}, "Иден.номер", "", 0, 0, TYPECODING.A_ID},
            new Object[]{new byte[]{0x04,0x6D}, "Остановки во времени", "", 0, 0, TYPECODING.DATETIME},
            new Object[]{new byte[]{0x04,0x05}, "Энергия", "kWh", 3, 6, TYPECODING.FLOAT},
            new Object[]{new byte[]{0x44,0x05}, "Энергия расчётная дата 1", "kWh", 3, 6, TYPECODING.FLOAT},
            new Object[]{new byte[]{0x84,0x01,0x05}, "Энергия месяц 1", "kWh", 3, 6, TYPECODING.FLOAT},
            new Object[]{new byte[]{0x42,0x6C}, "Расчётная дата 1", "", 0, 0, TYPECODING.DATETIME},
            new Object[]{new byte[]{0x02,0x6C}, "Следующая расчётная дата", "", 0, 0, TYPECODING.DATETIME},
            new Object[]{new byte[]{0x04,0x3B}, "Расход", "mi/h", 3, 6, TYPECODING.FLOAT},
            new Object[]{new byte[]{0x14,0x3B}, "Макс. расход", "mi/h", 3, 6, TYPECODING.FLOAT},
            new Object[]{new byte[]{0x04,0x2B}, "Напряжение", "kW", 3, 6, TYPECODING.FLOAT},
            new Object[]{new byte[]{0x14,0x2B}, "Макс. напряжение", "kW", 3, 6, TYPECODING.FLOAT},
            new Object[]{new byte[]{0x02,0x5B}, "Темп. подачи", "C", 2, 2, TYPECODING.INTEGER},
            new Object[]{new byte[]{0x02,0x5F}, "Темп. обратки", "C", 2, 2, TYPECODING.INTEGER},
            new Object[]{new byte[]{0x04,0x60}, "Темп. разница", "K", 2, 3, TYPECODING.FLOAT},
            new Object[]{new byte[]{0x02,0x23}, "Время работы", "d", 0, 0, TYPECODING.INTEGER},
            new Object[]{new byte[]{0x02,0xFB,0x77}, "Код ошибки", "", 0, 0, TYPECODING.INTEGER}
        };
        public class TYPECODING
        {
            public const byte A = 0x00;
            public const byte B = 0x01;
            public const byte C = 0x02;
            public const byte D = 0x03;
            public const byte E = 0x04;
            public const byte F = 0x05;
            public const byte G = 0x06;
            public const byte H = 0x07;
            public const byte DATETIME = 0x08;
            public const byte MANUF = 0x09;
            public const byte INTEGER = 0x0A;
            public const byte FLOAT = 0x0B;
            public const byte A_ID = 0x0C;
        }
        public class Convert
        {
            public const int MINUTES = 01;
            public const int HOURS = 04;
            public const int DAYS = 02;
            public const int MONTH = 03;
        }

    }
}
