using System;
using System.Collections;
using SerialTepl;

namespace Mercury230
{
    /// <summary>
    /// Класс представляющий команду для работы со счетчиком
    /// </summary>
    public abstract class Command
    {
        /// <summary>
        /// Сетевой адрес счетчика
        /// </summary>
        byte m_address = 0;

        /// <summary>
        /// Код команды
        /// </summary>
        byte m_commandCode = 0;

        /// <summary>
        /// Данные рамки
        /// </summary>
        byte[] m_data = new byte[0];

        /// <summary>
        /// Контрольная сумма рамки
        /// </summary>
        ushort m_crc = 0;

        /// <summary>
        /// Флаг, указывающий, посчитана ли CRC
        /// </summary>        
        bool m_crcCalculated = false;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="address">Сетевой адрес счетчика</param>
        /// <param name="code">Код команды</param>
        public Command(byte address, byte code)
        {
            m_address = address;
            m_commandCode = code;
		}

        /// <summary>
        /// Метод возвращает код ответа на команду
        /// </summary>
        public AnswerCode GetAnswerCode(IConnectorSerial comPort)
        {
            byte[] code = ToArray();
            byte[] resultCommand = comPort.SendArray(code);
            Commands.EhoOff(code, resultCommand, out resultCommand);
            if (resultCommand != null && resultCommand.Length >= 2 && resultCommand[0] == code[0])
                return (AnswerCode)resultCommand[1];
            else return AnswerCode.UnknownError;
        }
        /// <summary>
        /// Сетевой адрес
        /// </summary>
        public byte Address
		{
			get
			{
				return m_address;
			}
			set
			{
				m_address = value;
				m_crcCalculated=false;
            }
		}

        /// <summary>
        /// Код команды
        /// </summary>
        public byte CommandCode
        {
            get
            {
                return m_commandCode;
            }
            set
            {
                m_commandCode = value;
                m_crcCalculated=false;
            }
        }

        /// <summary>
        /// Данные рамки
        /// </summary>
        public byte[] Data
        {
            get
            {
                return m_data;
            }
            set
            {
                m_data = value;
                m_crcCalculated=false;
            }
        }
        
        /// <summary>
        /// Контрольная сумма рамки
        /// </summary>
        public UInt16 Crc
        {
            get
            {
                if (!m_crcCalculated)
                {
                    //Если её ещё не посчитали
                    ArrayList array=new ArrayList();
                    array.Add(m_address);
                    array.Add(m_commandCode);
                    array.AddRange(m_data);

                    CrcCalculator crcCalculator=new CrcCalculator();
                    m_crc = crcCalculator.CalculateCrc((byte[])array.ToArray(typeof(byte)));
                    m_crcCalculated = true;
                }
			    return m_crc;
            }
        }

        /// <summary>
        /// Метод для формирования массива, пригодного для передачи счетчику
        /// </summary>
        /// <returns>Массив, представляющий команду других заголовков</returns>
        public byte[] ToArray()
        {
            //Создаем массив
            byte[] outData = new byte[m_data.Length + 4];
            //Добавляем в него сетевой адрес
            outData[0] = m_address;
            //Добавляем в него код команды
            outData[1] = m_commandCode;
            //Добавляем в него данные
            Array.Copy(m_data, 0, outData, 2, m_data.Length);
            //Добавляем CRC в виде 2-х байтов
            outData[outData.Length - 2] = (byte)(Crc >> 8);
            outData[outData.Length - 1] = (byte)(Crc & 0xFF);
            return outData;
        }
    }
}
