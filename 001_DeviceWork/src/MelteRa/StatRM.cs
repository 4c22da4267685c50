using System;

namespace MelteRa
{
    /// <summary>
    /// Радиомодемы прибора Пульсар (параметры M&lt;n&gt; и N&lt;n&gt;): номер n-го радиомодема - регистр AdrModMod(n),
    /// его состояние - 11 регистров с AdrStruct(n); регистры - старшим байтом вперёд.
    /// </summary>
    public class StatRM
    {
        private const ushort NUMBERS = 0x0300, STRUCTS = 0x0400, STRUCT_REGISTERS = 11;
        private byte[] byteStruct = new byte[0];

        /// <param name="owner">Прибор, из регистров которого читается состояние.</param>
        public StatRM(Pulsar owner)
        {
        }

        /// <summary>Номер радиомодема, прочитанный SetNumbRM.</summary>
        public ushort NumbRM { get; private set; }

        /// <summary>Прочитанная структура состояния.</summary>
        public byte[] ByteStruct
        {
            set { byteStruct = value; }
        }

        public ushort AdrModMod(ushort num)
        {
            return (ushort)(NUMBERS + num - 1);
        }

        public ushort AdrStruct(ushort num)
        {
            return (ushort)(STRUCTS + (num - 1) * STRUCT_REGISTERS);
        }

        /// <summary>Регистр номера радиомодема (null - номер 0 не записывается).</summary>
        public byte[] NumbRMToByte(ushort number)
        {
            return number == 0 ? null : new[] { (byte)(number >> 8), (byte)number };
        }

        public void SetNumbRM(byte[] register)
        {
            NumbRM = (ushort)(register[0] << 8 | register[1]);
        }

        /// <summary>Состояние радиомодема текстом: номер и байты структуры.</summary>
        public string GetStrStatus()
        {
            return string.Format("РМ {0}: {1}", NumbRM, BitConverter.ToString(byteStruct));
        }
    }
}
