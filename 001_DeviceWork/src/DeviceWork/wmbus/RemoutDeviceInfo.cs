using System.Collections;

namespace DeviceWork.wmbus
{
    public class RemoutDeviceInfo
    {

        // унтекальный номер счётчика
        public string Addres;
        // уровень сигнала
        public int LevelSignal;
        // непосредственный  ретроанслятор 
        public string ParentDeviceAdress;
        public int CountPack = -1;

        public string Errors = string.Empty;

        // значения  param
        public int CurrentValue;

        // архивы
        public ArrayList arhivs;

        public int Error;
    }
}
