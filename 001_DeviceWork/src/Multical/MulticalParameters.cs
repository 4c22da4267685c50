namespace Multical
{
    /// <summary>
    /// Идентификаторы регистров, которые содержат параметры измерительного прибора Multical 601.
    /// </summary>
    public class MulticalParameters
    {
        #region Public

        /// <summary>
        /// Дата
        /// </summary>
        public const string D = "D";

        /// <summary>
        /// Часы
        /// </summary>
        public const string T1 = "T1";

        /// <summary>
        /// Часы работы в режиме ошибки
        /// </summary>
        public const string T2 = "T2";

        /// <summary>
        /// Перепад температур t2-t1
        /// </summary>
        public const string DT = "DT";

        /// <summary>
        /// Объем по каналу 1
        /// </summary>
        public const string V1 = "V1";

        /// <summary>
        /// Масса по каналу 1
        /// </summary>
        public const string M1 = "M1";

        /// <summary>
        /// Объем по каналу 2
        /// </summary>
        public const string V2 = "V2";

        /// <summary>
        /// Масса по каналу 2
        /// </summary>
        public const string M2 = "M2";

        /// <summary>
        /// Разность масс по каналам 1 и 2, m1-m2
        /// </summary>
        public const string M1M2 = "M1M2";

        /// <summary>
        /// Давление в подающем трубопроводе канала 1
        /// </summary>
        public const string P1 = "P1";

        /// <summary>
        /// Давление в подающем трубопроводе канала 2
        /// </summary>
        public const string P2 = "P2";

        /// <summary>
        /// Время, в течение которого поток рабочей среды превышает максимальный расход Qмакс по каналу 2
        /// </summary>
        public const string Q = "Q";

        /// <summary>
        /// Байты информации о состоянии расходомера, давлениях и диапазонах измерений
        /// </summary>
        public const string INFO = "INFO";

        /// <summary>
        /// Обороты по одному из каналов (юстировочные данные)
        /// </summary>
        public const string REG = "REG";

        /// <summary>
        /// Мгновенный расход по одному из каналов (юстировочные данные)
        /// </summary>
        public const string VA = "VA";

        /// <summary>
        /// Мгновенный расход по одному из каналов (юстировочные данные)
        /// </summary>
        public const string VB = "VB";

        /// <summary>
        /// Рабочее время
        /// </summary>
        public const string E2 = "E2";

        /// <summary>
        /// Время в состоянии ошибки
        /// </summary>
        public const string E3 = "E3";

        /// <summary>
        /// Время пропадания питания
        /// </summary>
        public const string E4 = "E4";

        /// <summary>
        /// Время пропадания напряжения питания
        /// </summary>
        public const string E5 = "E5";

        /// <summary>
        /// Время, в течение которого скорость потока рабочей среды превышала Vмакс/2
        /// </summary>
        public const string E6 = "E6";

        /// <summary>
        /// Время, в течение которого скорость потока рабочей среды была в диапазоне Vном<V<Vмакс/2
        /// </summary>
        public const string E7 = "E7";

        /// <summary>
        /// Время, в течение которого скорость потока рабочей среды была в диапазоне Vном/100<V<Vном
        /// </summary>
        public const string E8 = "E8";

        /// <summary>
        /// Время, в течение которого скорость потока рабочей среды была в диапазоне 0<V<Vном/100
        /// </summary>
        public const string E9 = "E9";

        #endregion

        #region Internal

        internal const string DATE = "DATE";
        internal const string CLOCK = "CLOCK";

        #endregion

        private object[][] ParameterRegister = new object[][]
        {
            new object[] { DATE, 1003 },
            new object[] { CLOCK, 1002 },
            new object[] { T1, 86 },
            new object[] { T2, 87 },
            new object[] { DT, 89 },
            new object[] { V1, 68 },
            new object[] { M1, 72 },
            new object[] { V2, 69 },
            new object[] { M2, 73 },
            new object[] { P1, 91 },
            new object[] { P2, 92 },
            new object[] { Q, 60 },
            new object[] { INFO, 99 },
            new object[] { REG, 51 },
            new object[] { E2, 94 },
            new object[] { E3, 63 },
            new object[] { E4, 61 },
            new object[] { E5, 62 },
            new object[] { E6, 95 },
            new object[] { E7, 96 },
            new object[] { E8, 97 },
            new object[] { E9, 110 },
            new object[] { VA, 84 },
            new object[] { VB, 85 }
        };

        /// <summary>
        /// Возвращает имя параметра по его идентификатору.
        /// </summary>
        public string GetRegisterName(ushort registerId)
        {
            foreach (var param in ParameterRegister)
            {
                if ((int)param[1] == registerId)
                    return (string)param[0];
            }

            return null;
        }

        /// <summary>
        /// Возвращает идентификатор регистра по его имени.
        /// </summary>
        public ushort GetRegisterId(string parameterName)
        {
            foreach (var param in ParameterRegister)
            {
                if ((string)param[0] == parameterName)
                    return (ushort)(int)param[1];
            }

            return 0;
        }
    }
}
