/*
 * Holds decoded M-Bus results as a list of name/value/unit items and parses raw field data into
 * that list. A DateStructure needs both its CI and its Data set before parsing can run. Setting
 * Data after CI clears the old output and parses at once. Setting Data first only stores the
 * bytes, and parsing waits until Parsed is set to true. FixedStructure's Parse walks the raw bytes
 * through the block templates in Const.FIXEDBLOCK, and each block's items are appended in order to
 * the shared OutputData.
 */
using System;
using System.Collections;
namespace M_BusWork
{
    /// <summary>
    /// One decoded value with its name and unit. ToString joins the three with single spaces, so an
    /// empty Measure still leaves a trailing space.
    /// </summary>
    public struct OutputItem
    {
        public String Name;

        public Object Value;

        public String Measure;

        public OutputItem(String str, Object val)
        {
            this.Name = str;
            this.Value = val;
            this.Measure = "";
        }

        public OutputItem(String str, Object val, String mes)
        {
            this.Name = str;
            this.Value = val;
            this.Measure = mes;
        }

        public override string ToString()
        {
            return Name + " " + ValueToStr() + " " + Measure;
        }

        /// <summary>
        /// Byte arrays are written as decimal bytes joined by hyphens, for example {1, 2, 255}
        /// gives "1-2-255". A null Value gives an empty string, and any other type uses its own
        /// ToString.
        /// </summary>
        private String ValueToStr()
        {
            if (Value != null)
            {
                if (Value.GetType() == typeof(byte[]))
                {
                    byte[] data = (byte[])Value;
                    String bytes = "";
                    for (int i = 0;i<data.Length;i++)
                        if (i < data.Length - 1)
                            bytes = bytes + data[i].ToString()+"-";
                        else
                            bytes += data[i].ToString();
                    return bytes;
                }
                else
                    return Value.ToString();
            }
            else
                return "";

        }
    }
   
    /// <summary>
    /// The list is created lazily on the first stored item, so Count is 0 until then.
    /// </summary>
    public class OutputData
    {
        private ArrayList fData;

        public OutputData()
        {
            fData = null;
        }

        /// <summary>
        /// An index at or past Count returns an empty item with a null Value instead of throwing.
        /// </summary>
        public OutputItem this[int index]
        {
            get
            {
                if (fData != null)
                    if (fData.Count > index)
                        return (OutputItem)fData[index];
                return new OutputItem("", null);
            }
            set
            {
                SetValue(value, index);
            }
        }

        /// <summary>
        /// An item whose Value is null is never stored. Writing past the end pads the gap with
        /// empty placeholder items, so the new item lands exactly at index.
        /// </summary>
        protected virtual void SetValue(OutputItem value, int index)
        {
            if (value.Value != null)
            {
                if (fData != null)
                {
                    if (index < fData.Count)
                        fData[index] = value;
                    else
                    {
                        // i starts at Count - 1, so the loop adds index - Count placeholders. For
                        // example, Count 2 and index 5 adds three placeholders, which puts the
                        // value at position 5.
                        int i = fData.Count - 1;
                        for (; i < index - 1; i++)
                            fData.Add(new OutputItem("", null));
                        fData.Add(value);
                    }
                }
                else
                {
                    fData = new ArrayList();

                    for (int i = 0; i < index; i++)
                        fData.Add(new OutputItem("", null));
                    fData.Add(value);
                }
            }
        }

        /// <summary>
        /// Appends by writing at position Count. Because SetValue skips null values, adding an item
        /// with a null Value leaves the list unchanged.
        /// </summary>
        public virtual void Add(OutputItem value)
        {
            SetValue(value, this.Count);
        }

        public int Count
        {
            get
            {
                if (fData != null)
                    return fData.Count;
                else
                    return 0;
            }
        }
    }

    /// <summary>
    /// The base class stores the CI and the raw data and holds the parse state. Subclasses supply
    /// the decoding by overriding Parse.
    /// </summary>
    public class DateStructure : ICloneable
    {
        public DateStructure()
        {
            fTypeOfSructure = null;
            fData = null;
            fParsed = false;
            fOutputData = new OutputData();
        }

        protected OutputData fOutputData;

        public OutputItem this[int index]
        {
            get
            {
                if (Parsed)
                    return fOutputData[index];
                else
                    return new OutputItem("", null);
            }
        }

        protected FIELD_CI fTypeOfSructure;

        protected FIELD_DATA fData;

        protected bool fParsed;

        public int Length
        {
            get
            {
                if (fOutputData != null)
                    return fOutputData.Count;
                else
                    return 0;
            }
        }

        public bool Empty()
        {
            return (fTypeOfSructure == null) || (fData == null);
        }

        /// <summary>
        /// Only a change from false to true has an effect, and only when both CI and Data are
        /// present. Setting false never clears an existing parse.
        /// </summary>
        public bool Parsed
        {
            get
            {
                return fParsed;
            }
            set
            {
                if (value && !fParsed)
                    if (!Empty())
                        fParsed = Parse();
            }
        }


        /// <summary>
        /// Values whose TrueValue is false are ignored, so the previous data and parse state stay
        /// as they were.
        /// </summary>
        public FIELD_DATA Data
        {
            get
            {
                return fData;
            }
            set
            {
                if (value.TrueValue)
                {
                    fParsed = SetData(value);
                }
            }
        }

        /// <summary>
        /// If no CI is set yet, the data is only stored and the method returns false. Otherwise the
        /// output is replaced with a fresh list before Parse fills it.
        /// </summary>
        protected bool SetData(FIELD_DATA data)
        {
            if (fTypeOfSructure == null)
                fData = data;
            else
            {
                fData = data;
                fOutputData = new OutputData();
                return Parse();
            }
            return false;
        }

        protected virtual bool Parse()
        {
            return false;
        }

        public FIELD_CI CI
        {
            get
            {
                return fTypeOfSructure;
            }
            set
            {
                if (value.TrueValue)
                    fTypeOfSructure = value;
            }
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares the same OutputData and data
        /// objects with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    public class FixedStructure : DateStructure
    {
        public FixedStructure()
            : base()
        {
        }

        /// <summary>
        /// Each template in Const.FIXEDBLOCK gets a fresh block that takes bytes while it still
        /// accepts input and bytes remain. All of that block's items are then appended to the
        /// output. The method returns true once at least one template has been processed.
        /// </summary>
        protected override bool Parse()
        {

            if (!Empty())
            {
                DataBlock db = null;

                int ind = 0;

                byte[] arr = fData.GetData();

                for (int i = 0; i < Const.FIXEDBLOCK.Length; i++)
                {
                    db = Const.FIXEDBLOCK[i].GetNewObject();
                    while(db.NextEnter && arr.Length > ind) db.Add(arr[ind++]);

                    if (db != null)
                    {
                        for (int j = 0; j < db.Count; j++)
                            fOutputData.Add(db[j]);
                    }
                }
                if (db != null) return true;
            }
            return false;
        }
    }
}
