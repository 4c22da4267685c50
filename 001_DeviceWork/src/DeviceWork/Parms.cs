using System;


namespace DeviceWork
{
    public struct Parms
    {
        public string NameP2;
        public string NameP3;
        public string NameP4;
        public string NameP5;
        public DateTime Date1;
        public DateTime Date2;
        public object DATA;
    }

    /// <summary>
    /// ответ отдачи данных  девайса
    /// </summary>
    /// <param name="owner">девайс который прислал ответ</param>
    /// <param name="DATA">  ответ в табличном  представление</param>
    public delegate void SendDataProc(Object owner, Object DATA);

}
