using System;

namespace M_BusWork
{
    /// <summary>
    /// Поле кадра M-Bus (EN 13757-2): принимает свои байты по одному (Add), пока NextEnter;
    /// TrueValue - значение поля верно, GetData - байты поля (null, пока поле пустое).
    /// Блок с fDataCreate получает весь кадр через EnterMessage (контрольная сумма, конец кадра).
    /// </summary>
    public abstract class MESSAGEBLOCK : ICloneable
    {
        /// <summary>
        /// A fresh block is empty, not valid and asks for input.
        /// </summary>
        protected bool fEmpty = true;
        protected bool fTrueValue;
        protected bool fNextEnter = true;
        protected bool fDataCreate;
        protected byte[] fMessage;
        private readonly byte typeIdentifier;

        protected MESSAGEBLOCK()
        {
        }

        /// <summary>Поле начала кадра: первый байт кадра, по которому выбирается его структура.</summary>
        protected MESSAGEBLOCK(byte typeIdentifier)
        {
            this.typeIdentifier = typeIdentifier;
        }

        public byte TypeIdentifier
        {
            get { return typeIdentifier; }
        }

        public bool TrueValue
        {
            get { return fTrueValue; }
        }

        public bool NextEnter
        {
            get { return fNextEnter; }
        }

        public bool Empty()
        {
            return fEmpty;
        }

        protected virtual byte[] GetFieldData()
        {
            return new[] { typeIdentifier };
        }

        public byte[] GetData()
        {
            // The result is null while the block is empty, so callers check for null before
            // reading Length.
            return fEmpty ? null : GetFieldData();
        }

        public virtual void Add(byte b)
        {
        }

        public virtual void EnterMessage(byte[] data)
        {
            // The frame is ignored unless fDataCreate is set, and the array is kept by reference.
            if (fDataCreate) fMessage = data;
        }

        public object Clone()
        {
            // The copy is shallow, so fMessage is shared with the original.
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// Начало кадра: 10h (короткий кадр) - один байт; 68h L L 68h (длинный и управляющий) - четыре байта с равными L.
    /// </summary>
    public class BEGIN : MESSAGEBLOCK
    {
        private int count;
        private byte length;

        public BEGIN(byte begin)
            : base(begin)
        {
        }

        public override void Add(byte b)
        {
            fEmpty = false;
            // count advances on every byte: 0 is the frame start, 1 the first L, 2 the second L, 3
            // the closing 68h. A short start 10h or a wrong first byte ends input after one byte.
            // 68 05 05 68 is valid; 68 05 06 68 is not.
            switch (count++)
            {
                case 0:
                    fTrueValue = b == TypeIdentifier;
                    fNextEnter = fTrueValue && b == Const.BEGINLONG;
                    break;
                case 1:
                    length = b;
                    break;
                case 2:
                    fTrueValue = b == length;
                    break;
                default:
                    // An earlier failure is kept, so a mismatched L stays invalid even when the
                    // closing 68h is right.
                    fTrueValue = fTrueValue && b == Const.BEGINLONG;
                    fNextEnter = false;
                    break;
            }
        }

        protected override byte[] GetFieldData()
        {
            // A long start returns all four header bytes with the stored L; a short start returns
            // only its one byte.
            return TypeIdentifier == Const.BEGINLONG ? new[] { TypeIdentifier, length, length, TypeIdentifier } : base.GetFieldData();
        }
    }
}
