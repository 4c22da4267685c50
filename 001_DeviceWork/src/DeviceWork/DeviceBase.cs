using System;
using System.Collections;
using System.Collections.Generic;
using SerialObbelix;
using SerialTepl;

namespace DeviceWork
{
    /// <summary>
    /// Базовый класс драйвера прибора. Групповые запросы выполняют одиночные для каждого параметра;
    /// запрос, который драйвер не переопределил, отвечает качеством "неверный параметр" (4).
    /// </summary>
    public abstract class DeviceBase
    {
        private IConnectorSerial comPort;

        /// <summary>Массив последнего запроса к прибору.</summary>
        protected byte[] WriteArr;
        /// <summary>Массив последнего ответа прибора.</summary>
        protected byte[] ReadArr;
        /// <summary>Качество последнего обмена с прибором.</summary>
        protected int DeviceError;
        /// <summary>Прервать чтение архива.</summary>
        public bool StopRead;
        /// <summary>Границы интервала чтения архива.</summary>
        protected DateTime BeginLoc, EndLoc;

        /// <summary>Код модели прибора.</summary>
        public virtual int Model { get; set; }

        public SerialBytes InfoSendBytes { get; set; }
        public SerialBytes InfoGetBytes { get; set; }

        /// <summary>
        /// Канал связи с прибором; получает от драйвера поиск конца ответа и уведомления о байтах.
        /// </summary>
        public IConnectorSerial ComPort
        {
            get { return comPort; }
            set
            {
                comPort = value;
                if (comPort == null) return;
                comPort.FindE = FindE;
                comPort.InfoSendBytes = InfoSendBytes;
                comPort.InfoGetBytes = InfoGetBytes;
            }
        }

        /// <summary>
        /// Поиск конца ответа (коды <see cref="ErrorFindEnd"/>): по умолчанию ответ - любые принятые байты.
        /// </summary>
        public virtual int FindE(string sbIn, string sbOut)
        {
            return sbOut.Length > 0 ? ErrorFindEnd.NoError : ErrorFindEnd.NoEnd;
        }

        private static ParametrValue BadParametr()
        {
            return new ParametrValue { Qualit = Qualities.OPC_QUALITY_CONFIG_ERROR, Time = DateTime.Now };
        }

        public virtual ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5)
        {
            return BadParametr();
        }

        /// <summary>
        /// Архив параметра: ArrayList из ParametrValue либо ParametrValue с кодом ошибки.
        /// </summary>
        public virtual object GetArhPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, DateTime DateStart, DateTime DateEnd)
        {
            return BadParametr();
        }

        public virtual ParametrValue NewCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, object NewValue)
        {
            return BadParametr();
        }

        public virtual void GetCurrPars(ParamVal[] PVs)
        {
            foreach (ParamVal PV in PVs)
                PV.val = GetCurrPar(PV.NameP1, PV.NameP2, PV.NameP3, PV.NameP4, PV.NameP5);
        }

        public virtual void GetArhPars(ParamValArh[] PVs)
        {
            foreach (ParamValArh PV in PVs)
                PV.vals = GetArhPar(PV.NameP1, PV.NameP2, PV.NameP3, PV.NameP4, PV.NameP5, PV.DateStart, PV.DateEnd);
        }

        /// <summary>
        /// Запись параметров: новое значение - PV.val.Value, результат записи кладётся в PV.val.
        /// </summary>
        public virtual ParametrValue[] NewCurrPars(ParamVal[] PVs)
        {
            ParametrValue[] ret = new ParametrValue[PVs.Length];
            for (int i = 0; i < PVs.Length; i++)
                ret[i] = PVs[i].val = NewCurrPar(PVs[i].NameP1, PVs[i].NameP2, PVs[i].NameP3, PVs[i].NameP4, PVs[i].NameP5, PVs[i].val == null ? null : PVs[i].val.Value);
            return ret;
        }

        /// <summary>
        /// Разбор пакета, присланного прибором по своей инициативе.
        /// </summary>
        public virtual ParametrsValuesRecieved ParsePacket(ref byte[] bs)
        {
            return new ParametrsValuesRecieved { ParsingError = true };
        }

        /// <summary>
        /// Параметр, по которому проверяется тестируемый (пустая строка - проверки нет).
        /// </summary>
        public virtual string GetTestParametr(string TestedParametr)
        {
            return string.Empty;
        }

        /// <summary>
        /// Время, которым драйвер ограничивает чтение архива: текущее время через Emulator (при записи сеанса
        /// оно пишется в журнал, при воспроизведении берётся из него).
        /// </summary>
        protected DateTime InternalTime
        {
            get { return Emulator.Events.Now; }
        }

        /// <summary>
        /// Вычисляемый параметр: SUMM_A_B... - сумма, DIFF_A_B... - A минус остальные, OR_A_B... - 1, если хоть одно
        /// не 0. Слагаемые читаются GetCurrPar; первое из них с плохим качеством возвращается вместо результата.
        /// </summary>
        protected ParametrValue SUMMParametr(string NameP1, string NameP2)
        {
            string[] names = NameP2.Split('_');
            double result = 0;
            for (int i = 1; i < names.Length; i++)
            {
                ParametrValue pv = GetCurrPar(NameP1, names[i], "", "", "");
                if (pv.Qualit != Qualities.OPC_QUALITY_GOOD) return pv;
                double v = Convert.ToDouble(pv.Value);
                if (names[0] == "OR") result = result != 0 || v != 0 ? 1 : 0;
                else result += names[0] == "DIFF" && i > 1 ? -v : v;
            }
            if (names.Length < 2) return BadParametr();
            return new ParametrValue { Value = result, Qualit = Qualities.OPC_QUALITY_GOOD, Time = DateTime.Now };
        }

        /// <summary>
        /// Группы архивных запросов по типу архива NameP3 (1 - часовой, 2 - суточный, 3 - месячный, 4 - итоговый);
        /// прочие - в группе 0.
        /// </summary>
        protected List<ParamValArh>[] GroupParamArh(ParamValArh[] PVs)
        {
            List<ParamValArh>[] groups = new List<ParamValArh>[5];
            for (int i = 0; i < groups.Length; i++) groups[i] = new List<ParamValArh>();
            foreach (ParamValArh PV in PVs)
            {
                int type;
                if (!int.TryParse(PV.NameP3, out type) || type < 0 || type >= groups.Length) type = 0;
                groups[type].Add(PV);
            }
            return groups;
        }

        /// <summary>
        /// Общий интервал архивных запросов: самое раннее начало и самый поздний конец.
        /// </summary>
        protected void FindMinMaxInterval(ParamValArh[] PVs, out DateTime Start, out DateTime End)
        {
            Start = DateTime.MaxValue;
            End = DateTime.MinValue;
            foreach (ParamValArh PV in PVs)
            {
                if (PV.DateStart < Start) Start = PV.DateStart;
                if (PV.DateEnd > End) End = PV.DateEnd;
            }
        }
    }
}
