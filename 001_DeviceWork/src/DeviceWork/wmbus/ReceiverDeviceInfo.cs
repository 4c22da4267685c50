namespace DeviceWork.wmbus
{
    public class ReceiverDeviceInfo
    {
        // адрес
        public string Address;

        // флаг полезности считывания
        public bool needRead = true;

        //   потеря связи
        public int Qualit;
    }
}
