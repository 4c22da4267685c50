using System.Collections;

namespace DeviceWork.wmbus
{
    public class RemoteDeviceInfo
    {

        // унтекальный номер счётчика
        public string Address;
        // уровень сигнала
        public int LevelSignal;
        // непосредственный  ретроанслятор 
        public string ParentDeviceAddress;
        /// <summary>
        /// It stays -1 until a packet count is assigned.
        /// </summary>
        public int CountPack = -1;

        /// <summary>
        /// It starts empty rather than null, so it can be appended to without a null check.
        /// </summary>
        public string Errors = string.Empty;

        // значения  param
        public int CurrentValue;

        // архивы
        public ArrayList arhivs;

        public int Error;
    }
}
