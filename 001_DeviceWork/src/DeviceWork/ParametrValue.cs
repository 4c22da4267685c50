using System;
using System.Collections.Generic;

namespace DeviceWork
{
    /// <summary>
    /// Значение параметра прибора: значение, качество (192 - норма, 12 - нет ответа, 4 - неверный параметр) и время.
    /// </summary>
    public class ParametrValue
    {
        public object Value;
        public int Qualit;
        public DateTime Time;
    }

    /// <summary>
    /// Типизированное значение параметра.
    /// </summary>
    public class ParameterValue<T>
    {
        public T Value;
        public int Qualit;
        public DateTime Time;
    }

    /// <summary>
    /// Запрос текущего параметра (NameP1 - адрес, NameP2 - параметр) и его значение.
    /// </summary>
    public class ParamVal
    {
        public string NameP1;
        public string NameP2;
        public string NameP3;
        public string NameP4;
        public string NameP5;
        public ParametrValue val;
    }

    /// <summary>
    /// Запрос архивного параметра за интервал и его значения:
    /// vals - ArrayList из ParametrValue, либо один ParametrValue с кодом ошибки.
    /// </summary>
    public class ParamValArh
    {
        public string NameP1;
        public string NameP2;
        public string NameP3;
        public string NameP4;
        public string NameP5;
        public DateTime DateStart;
        public DateTime DateEnd;
        public object vals;
    }

    /// <summary>
    /// Архив одного параметра из принятого пакета.
    /// </summary>
    public class ParametrValueArhivs
    {
        public string ParametrRead;
        public int typearh;
        public List<ParametrValue> Arhivs;
    }

    /// <summary>
    /// Значения, разобранные из пакета, присланного прибором.
    /// </summary>
    public class ParametrsValuesRecieved
    {
        public bool ParsingError;
        public string NetAdress;
        public int TypeDevice;
        public int FirmwareVersion;
        public DateTime DeviceDate;
        public List<ParametrValueArhivs> ArhivList;
    }

    /// <summary>
    /// Модели приборов: код модели задаёт программа чтения.
    /// </summary>
    public static class ModelDevice
    {
        /// <summary>
        /// Название модели прибора по её коду (отрицательный код - модель не определена).
        /// </summary>
        public static string DevName(int model)
        {
            return model < 0 ? "Неизвестный прибор" : "Прибор модели " + model;
        }
    }
}

namespace DeviceWork.DeviceStructure
{
    /// <summary>
    /// Биты маски поддержки параметра драйвером.
    /// </summary>
    public static class MaskSupportData
    {
        /// <summary>
        /// Параметр поддерживается драйвером и виден.
        /// </summary>
        public const int VisiblityParametr = 0x01;
    }
}
