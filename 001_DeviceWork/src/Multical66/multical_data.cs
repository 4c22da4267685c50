using System;

namespace Multical66
{
    public partial class Multical66
    {
        private partial class multical_data
        {
            /// <summary>
            /// Делит ответ счётчика (на /#B, /#C, /#D или запись архива), начиная с beginOffset, на поля через пробел
            /// до конца записи (0Dh) и кладёт первые retStr.Length полей в retStr. Запись без 0Dh или с меньшим
            /// числом полей ещё не принята целиком - false.
            /// </summary>
            protected bool ParseAnswer(ref string[] retStr, int beginOffset, ref string data)
            {
                int end = data.IndexOf('\r', beginOffset);
                if (end < 0) return false;
                string[] fields = data.Substring(beginOffset, end - beginOffset).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < retStr.Length) return false;
                Array.Copy(fields, retStr, retStr.Length);
                return true;
            }
        }
    }
}
