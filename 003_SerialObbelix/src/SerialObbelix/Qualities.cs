using System.Text;
using System.Resources;

namespace SerialObbelix
{
    /// <summary>
    /// Значения качества пераданных по оси данных
    /// </summary>
    public abstract class Qualities
    {
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_BAD = 0
        /// </summary>
        public const short OPC_QUALITY_BAD = 0x00;
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_OUT_OF_SERVICE = 28
        /// </summary>
        public const short OPC_QUALITY_OUT_OF_SERVICE = 0x1C;
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_CONFIG_ERROR = 0x04
        /// </summary>
        public const short OPC_QUALITY_CONFIG_ERROR = 0x04;
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_DEVICE_FAILURE = 0x0C
        /// </summary>
        public const short OPC_QUALITY_DEVICE_FAILURE = 0x0C;
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_LAST_KNOWN = 0x14
        /// </summary>
        public const short OPC_QUALITY_LAST_KNOWN = 0x14;
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_LAST_USABLE = 0x44
        /// </summary>
        public const short OPC_QUALITY_LAST_USABLE = 0x44;
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_EGU_EXCEEDED = 0x54
        /// </summary>
        public const short OPC_QUALITY_EGU_EXCEEDED = 0x54;

        /// <summary>
        /// Значение качества , биты 6-7 - OPC_QUALITY_COMM_FAILURE = 0x18;
        /// </summary>
        public const short OPC_QUALITY_COMM_FAILURE = 0x18;

        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_NOT_CONNECTED = 0x08
        /// </summary>
        public const short OPC_QUALITY_NOT_CONNECTED = 0x08;
        /// <summary>
        /// Значение качества , биты 6-7 - OPC_QUALITY_LOCAL_OVERRIDE = 0xD8;
        /// </summary>
        public const short OPC_QUALITY_LOCAL_OVERRIDE = 0xD8;
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_SENSOR_CAL= 0x50;
        /// </summary>
        public const short OPC_QUALITY_SENSOR_CAL = 0x50;
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_SENSOR_FAILURE = 0x10;
        /// </summary>
        public const short OPC_QUALITY_SENSOR_FAILURE = 0x10;
        /// <summary>
        /// Значение качества, биты 6-7 - OPC_QUALITY_SUB_NORMAL = 0x58;
        /// </summary>
        public const short OPC_QUALITY_SUB_NORMAL = 0x58;
        /// <summary>
        /// Значение качества в битах 6-7 - uncertain OPC_QUALITY_UNCERTAIN = 0x40;
        /// </summary>
        public const short OPC_QUALITY_UNCERTAIN = 0x40;
        /// <summary>
        /// Значение качества в битах 6-7 - waiting for the inital data to be written into 
        /// the server.  The subscription is active OPC_QUALITY_WAITING_FOR_INITIAL_DATA = 0x20;
        /// </summary>
        public const short OPC_QUALITY_WAITING_FOR_INITIAL_DATA = 0x20;
        /// <summary>
        /// Both bits 6 and 7 are set, the same value as OPC_QUALITY_MASK, so (q &amp;
        /// OPC_QUALITY_MASK) == OPC_QUALITY_GOOD tests the good class.
        /// </summary>
        public const short OPC_QUALITY_GOOD = 0xC0;
        /// <summary>
        /// Маска качества - биты 6 и 7 (0xC0)
        /// </summary>
        public const short OPC_QUALITY_MASK = 0xC0;
            

        /// <summary>
        /// Значения бит 2-7 в которых упакована информация о качестве
        /// QUALITY_MASK(Биты 6 и 7)    0xC0
        /// STATUS_MASK (Биты 2-7 )     0xFC
        /// LIMIT_BITS_MASK(Биты 0-1 )  0x03
        /// </summary>
        public const short OPC_STATUS_MASK = 0xFC;

        /// <summary>
        /// Limit flags live in bits 0-1 and are selected with OPC_LIMIT_MASK, e.g. 0xC1 &amp; 3 =
        /// 1, the low limit.
        /// </summary>
        public const short OPC_LIMIT_OK = 0;
        public const short OPC_LIMIT_LOW = 1;
        public const short OPC_LIMIT_HIGH = 2;
        public const short OPC_LIMIT_CONST = 3;
        public const short OPC_LIMIT_MASK = 3;

      /// <summary>
      /// Квалити в случае, если данные не готовы - пустая строка
      /// </summary>
        public const short OPC_PARAM_QUALIT_DATA_NOT_READY = 20;

        /// <summary>
        /// 224-228 are 0xE0-0xE4, so bits 6-7 are both set. Masking them with OPC_QUALITY_MASK
        /// gives 0xC0, so they can be told apart only by comparing the whole low byte.
        /// </summary>
        public const short OPC_STATUS_COM_OPEN_ERROR = 224;
        public const short OPC_STATUS_TCP_OPEN_ERROR = 225;
        public const short OPC_STATUS_UDP_OPEN_ERROR = 226;
        public const short OPC_STATUS_LOCAL_MODEM_ERROR = 227;
        public const short OPC_STATUS_TCP_CONNECT_ERROR = 228;
        public const int OPCHDA_NODATA = (2097152); 
        public const int OPCHDA_NODATA_USPD = (20000);

        #region GetCommentQualities
        /// <summary>
        /// Коментарий для квалити
        /// </summary>
        /// <param name="q">Код квалити</param>
        /// <returns>Описание квалити на текущем языке</returns>
        public static string GetCommentQualities(int q)
        {
            // A new ResourceManager is made on every call and reads the resources named after
            // Qualities. GetString returns null for a missing key, which concatenates as an empty
            // string.
            ResourceManager res_man = new ResourceManager(typeof(Qualities));

            //Статус подуст.УСПД                 Есть/нет
            string s_statPPR=(q>>15==1?" cod("+((q>>8)&0x7F)+")":string.Empty);
            //квалити относится только к битам 0-7
            int n_stat = q & 0xFF;
            // Only bits 0-7 choose the text. When q >> 15 is exactly 1, bits 8-14 are added as "
            // cod(n)". Example: q = 0x83C0 gives n_stat 0xC0 and "Норма cod(3)". Only the first
            // six cases append that suffix.
            switch (n_stat)
            {
                // Норма=192
                case Qualities.OPC_QUALITY_GOOD: return "Норма" + s_statPPR;
                // Отказ уст.=12
                case Qualities.OPC_QUALITY_DEVICE_FAILURE: return res_man.GetString("OPC_QUALITY_DEVICE_FAILURE_Name") + s_statPPR;
                // Нет связи= 8
                case Qualities.OPC_QUALITY_NOT_CONNECTED: return res_man.GetString("OPC_QUALITY_NOT_CONNECTED_Name") + s_statPPR;
                // Ожид.перв.инф=32
                case Qualities.OPC_QUALITY_WAITING_FOR_INITIAL_DATA: return res_man.GetString("OPC_QUALITY_WAITING_FOR_INITIAL_DATA_Name") + s_statPPR;
                // Нет данных УСПД
                case Qualities.OPCHDA_NODATA_USPD: return res_man.GetString("OPC_QUALITY_WAITING_FOR_INITIAL_DATA_Name") + s_statPPR;
                // Ошибка конф= 4
                case Qualities.OPC_QUALITY_CONFIG_ERROR: return res_man.GetString("OPC_QUALITY_CONFIG_ERROR_Name") + s_statPPR;
                // Ошибка связи=24
                case Qualities.OPC_QUALITY_COMM_FAILURE: return res_man.GetString("OPC_QUALITY_COMM_FAILURE_Name");
                // Ошибка открытия СОМ порта 224
                case Qualities.OPC_STATUS_COM_OPEN_ERROR: return res_man.GetString("OPC_STATUS_COM_OPEN_ERROR_Name");
                // Ошибка открытия TCP порта 225
                case Qualities.OPC_STATUS_TCP_OPEN_ERROR: return res_man.GetString("OPC_STATUS_TCP_OPEN_ERROR_Name");
                // Ошибка локального modem`а 227
                case Qualities.OPC_STATUS_LOCAL_MODEM_ERROR: return res_man.GetString("OPC_STATUS_LOCAL_MODEM_ERROR_Name");
                // Ошибка конекта TCPserverNS  228
                case Qualities.OPC_STATUS_TCP_CONNECT_ERROR: return res_man.GetString("OPC_STATUS_TCP_CONNECT_ERROR_Name");
                // Последнее известное= 20
                case Qualities.OPC_QUALITY_LAST_KNOWN: return res_man.GetString("OPC_QUALITY_LAST_KNOWN_Name");
                // Локальное ручное заплатка=216
                case Qualities.OPC_QUALITY_LOCAL_OVERRIDE: return res_man.GetString("OPC_QUALITY_LOCAL_OVERRIDE_Name");
                // Выведено из з-ии=28
                case Qualities.OPC_QUALITY_OUT_OF_SERVICE: return res_man.GetString("OPC_QUALITY_OUT_OF_SERVICE_Name");
                // Сенсорная калибровка=80
                case Qualities.OPC_QUALITY_SENSOR_CAL: return res_man.GetString("OPC_QUALITY_SENSOR_CAL_Name");
                // Отказ сенсора=16
                case Qualities.OPC_QUALITY_SENSOR_FAILURE: return res_man.GetString("OPC_QUALITY_SENSOR_FAILURE_Name");
                // Неопределенный=64
                case Qualities.OPC_QUALITY_UNCERTAIN: return res_man.GetString("OPC_QUALITY_UNCERTAIN_Name");

                // Codes without a case, such as OPC_QUALITY_BAD, OPC_QUALITY_LAST_USABLE or
                // OPC_STATUS_UDP_OPEN_ERROR, land here with the low byte in decimal, e.g. q = 0x44
                // gives "#68".
                default: return res_man.GetString("Unknown_Error_Name") + " #" + (q &255) + s_statPPR;
            }
        }
        #endregion

    }

}
