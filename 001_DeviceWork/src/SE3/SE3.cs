/*
 * Talks to a meter over a serial link with register read and write frames. Each frame carries a
 * four-byte device address built by GetAdr, a command byte, a register address and a count or a
 * byte pair, and a CRC-16 from CRC, and is sent with ComPort.SendArray. GetCurrPar maps a
 * parameter name to a RAM address with ParamToRAMAdr and rebuilds the decimal value from BCD bytes
 * through BcdToDec. NewCurrPar works the other way: it splits a number into BCD digit pairs and
 * writes them register by register through WriteFloat and SetReg. Archive reads go from GetArhPar
 * to GetArhiv, which anchors the range on the device clock from GetDate, reads the archive pointer
 * and walks the records through GetPositionAdh, DataArhAdr and GetArh. WriteArr and ReadArr are
 * reassigned on every request.
 */
using System;
using System.Collections;

namespace SE3
{
	/// <summary>
	/// Device class on DeviceWork.DeviceBase. The overridden GetCurrPar, NewCurrPar, GetArhPar and
	/// FindE are its entry points. CRC and GetDate are also public, and the rest are private
	/// helpers for framing, BCD conversion and archive addressing.
	/// </summary>
	public class SE3 : DeviceWork.DeviceBase
	{
		/// <summary>
		/// Команды направленные устройству
		/// </summary>
		public class Se3Command
		{
			/// <summary>
			/// Команда чтения регистра RAM
			/// </summary>
			public const byte ReadRAM = 3;
			/// <summary>
			/// Команда записи регистра RAM
			/// </summary>
			public const byte WriteRAM = 6;
			/// <summary>
			/// Калибровка кварцевого генератора
			/// </summary>
			public const byte SetKvarc = 0x55;
			/// <summary>
			/// Чтения почасового архива
			/// </summary>
			public const byte ReadArh = 0x65;

		}
		/// <summary>
		/// Адреса регистров RAM
		/// </summary>
		public const ushort ADR_VOLUME1 = 0x200;
		/// <summary>
		/// These are byte addresses of values eight bytes long. GetCurrPar reads two registers
		/// (four BCD bytes of integer part) at the address and, for these totals, two more at
		/// address + 4 for the fraction, so consecutive values sit eight apart.
		/// </summary>
		public const ushort ADR_VOLUME2 = 0x208;
		public const ushort ADR_MASS1 = 0x210;
		public const ushort ADR_MASS2 = 0x218;
		public const ushort ADR_ENERGY1 = 0x220;
		public const ushort ADR_ENERGY2 = 0x228;
		public const ushort ADR_RASHOD1 = 0x23C;
		public const ushort ADR_RASHOD2 = 0x244;
		/// <summary>
		/// Clock block: minute and second at 0x2C0, day and hour at 0x2C2, year and month at 0x2C4,
		/// each as a BCD byte with a two-digit year. NewCurrPar writes this layout and GetDate
		/// reads it.
		/// </summary>
		public const ushort ADR_CURTIME = 0x2C0;
		public const ushort ADR_TEMPER1 = 0x24C;
		public const ushort ADR_TEMPER2 = 0x254;
		/// <summary>
		/// GetCurrPar reads this status before a temperature and tests mask 5 for channel 1 and
		/// mask 10 for channel 2.
		/// </summary>
		public const ushort ADR_TEMPER_STATUS = 0x2C7;
		/// <summary>
		/// These values sit six bytes apart: four integer bytes and two fraction bytes. That
		/// matches the three registers WriteFloat sends when FullFloatPart is false.
		/// </summary>
		public const ushort ADR_A1 = 0x2CA;
		public const ushort ADR_B1 = 0x2D0;
		public const ushort ADR_A2 = 0x2D6;
		public const ushort ADR_B2 = 0x2DC;
		/// <summary>
		/// K takes six BCD bytes, three integer pairs and three fraction pairs. RO at 0x270 takes
		/// five bytes, three integer pairs and two fraction pairs.
		/// </summary>
		public const ushort ADR_FACTOR_K = 0x264;
		public const ushort ADR_RO = 0x270;

		/// <summary>
		/// Start of each archive area. DataArhAdr repeats these values as literals, and the areas
		/// lie back to back: 0x100 + 1080*48 = 0xCB80 and 0xCB80 + 180*48 = 0xED40.
		/// </summary>
		public const ushort ADR_HOUR_ARH = 0x100;
		public const ushort ADR_DAY_ARH = 0xCB80;//52096
		public const ushort ADR_MONTH_ARH = 0xED40; //60736

		/// <summary>
		/// Параметр "Temperature 1"
		/// </summary>
		public const string PARAM_TEMPERATURE_1 = "T1";
		/// <summary>
		/// Параметр "Timperature 2"
		/// </summary>
		public const string PARAM_TEMPERATURE_2 = "T2";
		/// <summary>
		/// Параметр "Volume 1"
		/// </summary>
		public const string PARAM_VOLUME_1 = "V1";
		/// <summary>
		/// Параметр "Volume 2"
		/// </summary>
		public const string PARAM_VOLUME_2 = "V2";
		/// <summary>
		/// Параметр "Mass 1"
		/// </summary>
		public const string PARAM_MASS_1 = "M1";
		/// <summary>
		/// Параметр "Mass 2"
		/// </summary>
		public const string PARAM_MASS_2 = "M2";
		/// <summary>
		/// Параметр "Energy 1"
		/// </summary>
		public const string PARAM_ENERGY_1 = "E1";
		/// <summary>
		/// Параметр "Energy 2"
		/// </summary>
		public const string PARAM_ENERGY_2 = "E2";
		/// <summary>
		/// Параметр "Rashod 1"
		/// </summary>
		public const string PARAM_RASHOD_1 = "R1";
		/// <summary>
		/// Параметр "Rashod 2"
		/// </summary>
		public const string PARAM_RASHOD_2 = "R2";
		/// <summary>
		/// Параметр "Current Time"
		/// </summary>
		public const string PARAM_CURTIME = "D";
		/// <summary>
		/// Параметр "Pta 1"
		/// </summary>
		public const string PARAM_PTA_1 = "A1";
		/// <summary>
		/// Параметр "Pta 2"
		/// </summary>
		public const string PARAM_PTA_2 = "A2";
		/// <summary>
		/// Параметр "Ptb 1"
		/// </summary>
		public const string PARAM_PTB_1 = "B1";
		/// <summary>
		/// Параметр "Ptb 2"
		/// </summary>
		public const string PARAM_PTB_2 = "B2";
		/// <summary>
		/// Параметр "Factor K"
		/// </summary>
		public const string PARAM_FACTOR_K = "K";
		/// <summary>
		/// Параметр "RO"
		/// </summary>
		public const string PARAM_RO = "RO";

		/// <summary>
		/// Archive depths in records of 48 bytes each. DataArhAdr uses them to wrap the ring, and
		/// GetArhiv clamps requested ranges with the same numbers written as literals.
		/// </summary>
		public const int LEN_HOUR_ARC = 1080;
		public const int LEN_DAY_ARC = 180;
		public const int LEN_MONTH_ARC = 24;
		/// <summary>
		/// Указатель на первую часовую запись архива
		/// </summary>
		public const ushort PTR_HOUR_ARC = 0x2B4;
		/// <summary>
		/// Указатель на первую суточную запись архива
		/// </summary>
		public const ushort PTR_DAY_ARC = 0x2B6;
		/// <summary>
		/// Указатель на первую месячную запись архива
		/// </summary>
		public const ushort PTR_MONTH_ARC = 0x2B8;
		public SE3()
		{
		}
		/// <summary>
		/// Конвертирует массив из двоично-десятичного представления в десятичное
		/// </summary>
		/// <param name="Answ">Конвертируемый массив</param>
		private void BcdToDec(ref byte[] Answ)
		{
			int i;
			try//значения регисров могут быть белеберды.
				//В этом случае не выполнить конвертирование
			{
				// Each byte is printed as hex and reparsed as decimal, which turns packed BCD into
				// its value: 0x59 gives "59" and then 59, and 0x05 gives "5" and then 5. A nibble
				// A–F makes Convert.ToByte throw. The catch then zeroes the whole array, including
				// bytes already converted, so callers see zeros rather than a partly converted
				// array.
				for (i = 0;i<Answ.Length;i++)
				{
					string zn = Answ[i].ToString("x");
					Answ[i] = Convert.ToByte(zn);
				}
			}
			catch
			{
				for (i = 0;i<Answ.Length;i++)
					Answ[i] = 0;
			}
		}
		/// <summary>
		/// Расчитывает контрольную сумму переданного массива
		/// </summary>
		/// <param name="Arr">Массив</param>
		/// <param name="len">Размер массива</param>
		/// <returns>Массив из 2-х элементов с подсчитанной контрольной суммой</returns>
		public byte[] CRC(byte[] Arr,int len)
		{
			byte[] ret = new byte[2];
			UInt16 Crc16;
			int n;
		            
			// CRC-16 in reflected form: start at 0xFFFF, XOR each byte into the low end, then
			// shift right eight times and XOR 0xA001 whenever a 1 bit drops out. The result is
			// returned low byte first, the order in which GetRegisters and SetReg append it and
			// FindE compares it.
			Crc16 = 0xFFFF;
			n=0;
			do 
			{
				int i =0;
				byte c;
				c = Arr[n];
				Crc16 ^= c;
				do
				{
					bool CF = ((Crc16 & 0x01) == 0x01);
					Crc16 = (ushort)(Crc16 >> 1);
					if (CF == true) Crc16 ^= 0xA001;
					++i;
				} 
				while (i < 8);
				++n;
			} 
			while (n < len);
			ret[0] = (byte)(Crc16 & 0xff);
			ret[1] = (byte)(Crc16 >> 8);
			return ret;
		}
		/// <summary>
		/// Расчитывает контрольную сумму предоставленного массива
		/// </summary>
		/// <param name="Arr">Массив</param>
		/// <returns>Массив из 2-х элементов с подсчитанной контрольной суммой</returns>
		public byte[] CRC(byte[] Arr)
		{
			// GetRegisters uses this overload on its nine-byte header.
			return CRC(Arr,Arr.Length);
		}
		/// <summary>
		/// Case-sensitive match of a parameter name to the first byte address of its value. Any
		/// other name, including a lower-case one, yields 0xFFFF, which GetCurrPar treats as
		/// unknown and which NewCurrPar passes on to WriteFloat unchecked.
		/// </summary>
		private ushort ParamToRAMAdr(string s)
		{
			ushort adr = 0xFFFF;
			if (s==PARAM_VOLUME_1)	adr = ADR_VOLUME1;
			else if (s == PARAM_VOLUME_2) adr = ADR_VOLUME2;
			else if (s == PARAM_MASS_1) adr = ADR_MASS1;
			else if (s == PARAM_MASS_2) adr = ADR_MASS2;
			else if (s == PARAM_ENERGY_1) adr = ADR_ENERGY1;
			else if (s == PARAM_ENERGY_2) adr = ADR_ENERGY2;
			else if (s == PARAM_RASHOD_1) adr = ADR_RASHOD1;
			else if (s == PARAM_RASHOD_2) adr = ADR_RASHOD2;
			else if (s == PARAM_CURTIME) adr = ADR_CURTIME;
			else if (s == PARAM_TEMPERATURE_1) adr = ADR_TEMPER1;
			else if (s == PARAM_TEMPERATURE_2) adr = ADR_TEMPER2;
			else if (s == PARAM_PTA_1) adr = ADR_A1;
			else if (s == PARAM_PTA_2) adr = ADR_A2;
			else if (s == PARAM_PTB_1) adr = ADR_B1;
			else if (s == PARAM_PTB_2) adr = ADR_B2;
			else if (s == PARAM_FACTOR_K) adr = ADR_FACTOR_K;
			else if (s == PARAM_RO) adr = ADR_RO;
			return adr;
		}
		/// <summary>
		/// Устанавливает новое значение параметра
		/// </summary>
		/// <param name="DevAddress">Номер устройства</param>
		/// <param name="Parameter">Параметр</param>
		/// <param name="NameP3">Доп параметр</param>
		/// <param name="NameP4">Доп параметр</param>
		/// <param name="NameP5">Доп параметр</param>
		/// <param name="NewValue">Новое значение параметра</param>
		/// <returns>Записанное значение и качество</returns>
		public override DeviceWork.ParametrValue NewCurrPar(string DevAddress,string Parameter, 
															string NameP3, string NameP4, 
															string NameP5, object NewValue)
		{
			// Quality starts at 8 and becomes 192 only after every register write of the chosen
			// branch has succeeded. A failed write returns early with quality 8 and a bare object
			// as the value, and an unmatched name also returns 8.
			DeviceWork.ParametrValue ReturnValue = new DeviceWork.ParametrValue();
			ReturnValue.Qualit = 8;
			ReturnValue.Time = DateTime.Now;
			ReturnValue.Value = new object();

			if (Parameter == PARAM_ENERGY_1 || Parameter == PARAM_ENERGY_2 ||
				Parameter == PARAM_MASS_1 || Parameter == PARAM_MASS_2 ||
				Parameter == PARAM_RASHOD_1 || Parameter == PARAM_RASHOD_2 ||
				Parameter == PARAM_VOLUME_1 || Parameter == PARAM_VOLUME_2)//Если записываемый параметр
																			//относится к числовому формату, то!
			{
				// Totals are written with the full eight BCD bytes, four integer and four
				// fraction; see WriteFloat.
				float val = Convert.ToSingle(NewValue);
				if (WriteFloat(DevAddress,
					ParamToRAMAdr(Parameter),val,true))
				{
					ReturnValue.Qualit = 192;
					ReturnValue.Value = val;
				}
			}
			else if (Parameter == PARAM_CURTIME) //если записывается текущее время
			{
				DateTime dt = Convert.ToDateTime(NewValue);
				byte[] val = new byte[6];
				// Each field becomes two BCD digits. For example, 2024-02-15 09:05:30 gives
				// seconds 0x30, minutes 0x05, hours 0x09, day 0x15, month 0x02 and year 0x24.
				val[0] = getBCD((byte)(dt.Second ));
				val[1] = getBCD((byte)(dt.Minute));
				val[2] = getBCD((byte)(dt.Hour));
				val[3] = getBCD((byte)(dt.Day));
				val[4] = getBCD((byte)(dt.Month));
				val[5] = getBCD((byte)(dt.Year-2000));
				ushort adr = 0x2C0;
				// Each register is written high byte first: minute and second at 0x2C0, day and
				// hour at 0x2C2, year and month at 0x2C4. GetDate expects exactly this byte order.
				if (SetReg(ref DevAddress,ref adr,ref val[1],ref val[0])!=192) return ReturnValue;
				adr+=2;
				if (SetReg(ref DevAddress,ref adr,ref val[3],ref val[2])!=192) return ReturnValue;
				adr+=2;
				if (SetReg(ref DevAddress,ref adr,ref val[5],ref val[4])!=192) return ReturnValue;
				adr+=2;
				// The register at 0x2C6 is read first so that its second byte can be sent as the
				// high byte beside the new low byte. For February 2024, DaysInMonth gives 29 and
				// the low byte is BCD 0x30.
				byte[] Days = GetRegisters(ref DevAddress,Se3Command.ReadRAM,0x2C6,1);
				if (Days == null) return ReturnValue;
				byte DaysByte = ToBCD((byte)(DaysInMonth(dt)+1));
				if (SetReg(ref DevAddress,ref adr,ref Days[1],ref DaysByte)!=192) return ReturnValue;
				ReturnValue.Qualit = 192;
				ReturnValue.Value = dt;
			}
			else if (Parameter == PARAM_PTA_1 || Parameter == PARAM_PTA_2 ||
				Parameter == PARAM_PTB_1 || Parameter == PARAM_PTB_2)
			{
				// These values keep only six bytes: WriteFloat with FullFloatPart false sends the
				// four integer bytes and the first two fraction bytes. For example, 1.5 goes out
				// as registers (00,00), (00,01) and (50,00).
				float val = Convert.ToSingle(NewValue);
				if (WriteFloat(DevAddress,
					ParamToRAMAdr(Parameter),val,false))
				{
					ReturnValue.Value = val;
					ReturnValue.Qualit = 192;
				}
			}
			else if (Parameter.ToUpper()==PARAM_RO)
			{
				// The text of the value is split at ',' or '.'. The integer part is left-padded to
				// six digits and the fraction right-padded to four, and each digit pair is parsed
				// as hex so it becomes a BCD byte. For example, "1000.5" gives 00 10 00 and 50 00,
				// exactly the five bytes the buffer holds.
				char[] sp = new char[]{',', '.'};
				string[] zna = NewValue.ToString().Split(sp);
				while (zna[0].Length < 6) zna[0] = "0" +zna[0];
				if (zna.Length>1)
				{
					while (zna[1].Length < 4) zna[1] = zna[1] + "0";
				}
				byte[] Val = new byte[5];
				int	k=0;
				for (int x=0; x < zna[0].Length/2;x++)
					Val[k++] = Convert.ToByte(zna[0].Substring(x*2,2),16);
				if (zna.Length>1)
				{
					for (int x=0; x < zna[1].Length/2;x++)
						Val[k++] = Convert.ToByte(zna[1].Substring(x*2,2),16);
				}
				string addr = DevAddress.ToString();
				ushort RAM_adr = ADR_RO;
				// Three registers are written from ADR_RO upward. GetCurrPar rebuilds the integer
				// from the first three bytes and the fraction from the two bytes at ADR_RO + 4.
				if (SetReg(ref addr,ref RAM_adr,ref Val[0],ref Val[1] )!=192) return ReturnValue;
				RAM_adr+=2;
				if (SetReg(ref addr,ref RAM_adr,ref Val[2],ref Val[2] )!=192) return ReturnValue;
				RAM_adr+=2;
				if (SetReg(ref addr,ref RAM_adr,ref Val[3],ref Val[4] )!=192) return ReturnValue;
				ReturnValue.Qualit = 192;
				ReturnValue.Value = NewValue;
			}
			else if (Parameter.ToUpper()==PARAM_FACTOR_K)
			{
				// Same digit-pair encoding as RO, here with six integer and six fraction digits.
				// For example, "1.234567" gives 00 00 01 and 23 45 67, written as three registers,
				// and GetCurrPar reads it back as 1.23 + 0.004567.
				char[] sp = new char[]{',', '.'};
				string[] zna = NewValue.ToString().Split(sp);
				while (zna[0].Length < 6) zna[0] = "0" +zna[0];
				if (zna.Length>1)
				{
					while (zna[1].Length < 6) zna[1] = zna[1] + "0";
				}
				byte[] Val = new byte[6];
				int	k=0;
				for (int x=0; x < zna[0].Length/2;x++)
					Val[k++] = Convert.ToByte(zna[0].Substring(x*2,2),16);
				if (zna.Length>1)
				{
					for (int x=0; x < zna[1].Length/2;x++)
						Val[k++] = Convert.ToByte(zna[1].Substring(x*2,2),16);
				}
				string addr = DevAddress.ToString();
				ushort RAM_adr = ADR_FACTOR_K;
				if (SetReg(ref addr,ref RAM_adr,ref Val[0],ref Val[1] )!=192) return ReturnValue;
				RAM_adr+=2;
				if (SetReg(ref addr,ref RAM_adr,ref Val[2],ref Val[3] )!=192) return ReturnValue;
				RAM_adr+=2;
				if (SetReg(ref addr,ref RAM_adr,ref Val[4],ref Val[5] )!=192) return ReturnValue;
				ReturnValue.Qualit = 192;
				ReturnValue.Value = NewValue;
			}

			return ReturnValue;

		}
		/// <summary>
		/// Converts decimal to packed BCD by reading the decimal digits as hex, so 59 becomes 0x59.
		/// A value above 99 gives three digits that do not fit a byte, and Convert.ToByte throws.
		/// </summary>
		private byte getBCD(byte b)
		{
			string bs = b.ToString();
			return Convert.ToByte(bs,16);
		}
		/// <summary>
		/// Same conversion as getBCD. It is used for the days-in-month byte.
		/// </summary>
		private byte ToBCD(byte b)
		{
			string bs = b.ToString();
			return Convert.ToByte(bs,16);
		}
        		
		/// <summary>
		/// Every year divisible by 4 counts as a leap year. For the two-digit years 2000–2099 that
		/// the clock stores, this agrees with the calendar.
		/// </summary>
		private int DaysInMonth(DateTime dt)
		{
			if (dt.Month == 1) return 31;
			if (dt.Month == 2)
			{
				if (dt.Year%4 != 0) return 28;
				return 29;
			}
			if (dt.Month == 3) return 31;
			if (dt.Month == 4) return 30;
			if (dt.Month == 5) return 31;
			if (dt.Month == 6) return 30;
			if (dt.Month == 7) return 31;
			if (dt.Month == 8) return 31;
			if (dt.Month == 9) return 30;
			if (dt.Month == 10) return 31;
			if (dt.Month == 11) return 30;
			return 31;
		}

		/// <summary>
		/// val.ToString() is split at ',' or '.', so either separator works. The integer part is
		/// left-padded to eight digits and the fraction right-padded to eight, and each pair is
		/// parsed as hex. For example, 123.45 gives 00 00 01 23 and 45 00 00 00, sent as (00,00),
		/// (01,23), (45,00) and, with FullFloatPart, (00,00) at consecutive addresses. The method
		/// returns false at the first failed write, and the registers written before it stay
		/// written.
		/// </summary>
		private bool WriteFloat(string DevAddr, ushort RAMAddr, float val, bool FullFloatPart)
		{
			char[] sp = new char[]{',', '.'};
			string[] zna = val.ToString().Split(sp);
			while (zna[0].Length < 8) zna[0] = "0" +zna[0];
			if (zna.Length>1)
			{
				while (zna[1].Length < 8) zna[1] = zna[1] + "0";
			}
			byte[] Val = new byte[8];
			int	k=0;
			for (int x=0; x < zna[0].Length/2;x++)
				Val[k++] = Convert.ToByte(zna[0].Substring(x*2,2),16);
			if (zna.Length>1)
			{
				for (int x=0; x < zna[1].Length/2;x++)
					Val[k++] = Convert.ToByte(zna[1].Substring(x*2,2),16);
			}
			string addr = DevAddr;
			ushort RAM_adr = RAMAddr;
			if (SetReg(ref addr,ref RAM_adr,ref Val[0],ref Val[1] )!=192) return false;
			RAM_adr+=2;
			if (SetReg(ref addr,ref RAM_adr,ref Val[2],ref Val[3] )!=192) return false;
			RAM_adr+=2;
			if (SetReg(ref addr,ref RAM_adr,ref Val[4],ref Val[5] )!=192) return false;
			if (FullFloatPart)
			{
				RAM_adr+=2;
				if (SetReg(ref addr,ref RAM_adr,ref Val[6],ref Val[7] )!=192) return false;
			}			
			return true;
		}

		/// <summary>
		/// Проверяет правильность полученной посылки
		/// </summary>
		/// <param name="sbIn">Октправленная посылка</param>
		/// <param name="sbOut">Полученная посылка</param>
		public override int FindE(string sbIn, string sbOut)
		{
			// Only replies of 10 to 12 characters are checked. Each char is taken as one byte, and
			// the CRC of all but the last two is compared with them, low byte first; a match gives
			// NoError. Any other length or a mismatch gives NoEnd, and sbIn plays no part. A char
			// above 255 makes Convert.ToByte throw.
			if (sbOut.Length==12 || sbOut.Length==11 || sbOut.Length==10)
			{
				byte[] arr = new byte[sbOut.Length-2];
				for (int i=0;i<arr.Length;i++)
					arr[i] = Convert.ToByte(sbOut[i]);
				byte[] crc = CRC(arr);
				if (crc[0] == Convert.ToByte(sbOut[sbOut.Length-2]) &&
					crc[1] == Convert.ToByte(sbOut[sbOut.Length-1])
					) return SerialTepl.ErrorFindEnd.NoError; 
				else return SerialTepl.ErrorFindEnd.NoEnd;
			}
			else return SerialTepl.ErrorFindEnd.NoEnd;
		}

		/// <summary>
		/// Читает текущие параметры:
		/// -объем кубический с 1-ого расходомера
		/// -объем кубический со 2-ого расходомера
		/// -тепловая энергия по 1-ому каналу
		/// -тепловая энергия по 2-ому каналу
		/// -температура1
		/// -температура2
		/// -масса по первому расходомеру
		/// -масса по второму расходомеру
		/// -расход по первому расходомеру
		/// -расход по второму расходомеру
		/// </summary>
		/// <param name="NameP1">Номер устройства</param>
		/// <param name="NameP2">Параметр</param>
		/// <param name="NameP3">Доп параметр</param>
		/// <param name="NameP4">Доп параметр</param>
		/// <param name="NameP5">Доп параметр</param>
		/// <returns>Подсчитанное по формуле значение</returns>
		public override DeviceWork.ParametrValue GetCurrPar(string NameP1, string NameP2, 
															   string NameP3,string NameP4,string NameP5)
		{
			// Quality stays 8 when the port is not connected or the name is unknown. It becomes 12
			// before any read, so every failed read returns 12. It is 0x10 when the temperature
			// status flags the channel, and 192 on success.
			DeviceWork.ParametrValue ret = new DeviceWork.ParametrValue();
			ret.Qualit = 8;
			ret.Time = DateTime.Now;
			if (!ComPort.Connected) return ret;
			// Upper-casing lets lower-case names match, since ParamToRAMAdr compares
			// case-sensitively.
			string Param = NameP2.ToUpper();
			ushort Addr = ParamToRAMAdr(Param);
			if (Addr == 0xffff) return ret;
			ret.Qualit = 12;
			ret.Time = DateTime.Now;
			byte[] ByteData;
			byte[] ByteData2;
			int Integerr;
			int Floatt;
			int mn;
			if (Param == PARAM_VOLUME_1 ||
				Param == PARAM_VOLUME_2 ||
				Param == PARAM_MASS_1 ||
				Param == PARAM_MASS_2 ||
				Param == PARAM_ENERGY_1 ||
				Param == PARAM_ENERGY_2 ||
				Param == PARAM_RASHOD_1
				||Param == PARAM_RASHOD_2
				)

			{
				ByteData = GetRegisters(ref NameP1, Se3Command.ReadRAM, Addr, 2); 
				if (ByteData == null) return ret;

				ByteData2 = GetRegisters(ref NameP1, Se3Command.ReadRAM, (ushort)(Addr+4), 2); 
				if (ByteData2 == null) return ret;

				BcdToDec(ref ByteData);
				BcdToDec(ref ByteData2);

				// Integer bytes come most significant first, so they are reversed and summed in
				// powers of 100. For example, 00 00 01 23 becomes 23, 1, 0, 0, and 23 + 1*100 =
				// 123.
				for (int i=0;i<ByteData.Length/2;i++)
				{
					byte z = ByteData[i];
					ByteData[i] = ByteData[ByteData.Length-i-1];
					ByteData[ByteData.Length-i-1] = z;
				}
				Integerr = 0;
				mn = 1;
				for (int i=0;i<ByteData.Length;i++)
				{
					Integerr += ByteData[i]*mn;
					mn*=100;
				}

				// Fraction bytes are weighted from 10^6 down to 1 and then divided by 10^8. For
				// example, 45 00 00 00 gives 45000000, which is 0.45, so the total is 123.45.
				Floatt = 0;
				mn = 1000000;
				for (int i=0;i<ByteData2.Length;i++)
				{
					Floatt += ByteData2[i]*mn;
					mn/=100;
				}

				ret.Value = Integerr + (Single)Floatt/100000000;
				ret.Qualit = 192;
			}
			else if (Param == "D") //Время
			{
				// GetDate sets its own quality, including 8 on a failed read.
				return GetDate(NameP1);
			}
			else if (Param == PARAM_TEMPERATURE_1 || Param == PARAM_TEMPERATURE_2)
			{
				byte[] Status = GetRegisters(ref NameP1,Se3Command.ReadRAM,ADR_TEMPER_STATUS,1);
				if (Status == null) return ret;
				// Mask 5 tests bits 0 and 2 of the first status byte for channel 1, and mask 10
				// tests bits 1 and 3 for channel 2. Any set bit returns quality 0x10 without
				// reading the temperature.
				byte bit = 0xff;
				if (Param == PARAM_TEMPERATURE_1) bit = (byte)(5 & Status[0]);
				else if (Param == PARAM_TEMPERATURE_2) bit = (byte)(10 & Status[0]);
				if (bit != 0) 
				{
					ret.Qualit = 0x10;
					return ret;
				}
				ByteData = GetRegisters(ref NameP1, Se3Command.ReadRAM, Addr, 2); 
				if (ByteData == null) return ret;

				BcdToDec(ref ByteData);
				// The four bytes are read most significant first, weighted 10^6 down to 1, then
				// divided by 100. For example, 00 00 21 50 gives 2150, which is 21.5.
				Integerr = 0;
				mn = 1000000;
				for (int i=0;i<ByteData.Length;i++)
				{
					Integerr += ByteData[i]*mn;
					mn/=100;
				}
				ret.Value = (Single)Integerr/100;
				ret.Qualit = 192;

			}
			else if (Param == PARAM_PTA_1 || Param == PARAM_PTA_2 ||
			Param == PARAM_PTB_1 || Param == PARAM_PTB_2)
			{
				ByteData = GetRegisters(ref NameP1, Se3Command.ReadRAM, Addr, 2); 
				if (ByteData == null) return ret;

				// Only one fraction register is read, matching the six bytes written for these
				// values. For example, fraction 50 00 gives 50*10^6 / 10^8 = 0.5.
				ByteData2 = GetRegisters(ref NameP1, Se3Command.ReadRAM, (ushort)(Addr+4), 1); 
				if (ByteData2 == null) return ret;

				BcdToDec(ref ByteData);
				BcdToDec(ref ByteData2);

				for (int i=0;i<ByteData.Length/2;i++)
				{
					byte z = ByteData[i];
					ByteData[i] = ByteData[ByteData.Length-i-1];
					ByteData[ByteData.Length-i-1] = z;
				}
				Integerr = 0;
				mn = 1;
				for (int i=0;i<ByteData.Length;i++)
				{
					Integerr += ByteData[i]*mn;
					mn*=100;
				}

				Floatt = 0;
				mn = 1000000;
				for (int i=0;i<ByteData2.Length;i++)
				{
					Floatt += ByteData2[i]*mn;
					mn/=100;
				}

				ret.Value = Integerr + (Single)Floatt/100000000;
				ret.Qualit = 192;
			}
			else if (Param == PARAM_FACTOR_K)
			{
				ByteData = GetRegisters(ref NameP1, Se3Command.ReadRAM, Addr, 2); 
				if (ByteData == null) return ret;

				ByteData2 = GetRegisters(ref NameP1, Se3Command.ReadRAM, (ushort)(Addr+4), 1); 
				if (ByteData2 == null) return ret;

				BcdToDec(ref ByteData);
				BcdToDec(ref ByteData2);

				// The four bytes at Addr hold three integer pairs and the first fraction pair, so
				// they are divided by 100. The two bytes at Addr + 4 hold fraction pairs two and
				// three, weighted 10^6 and 10^4 and divided by 10^10. For example, 00 00 01 23 and
				// 45 67 give 1.23 + 0.004567.
				int mantissa = 0;
				int exponent = 0;
				
				mn = 1000000;
				for (int i=0;i<ByteData.Length;i++)
				{
					mantissa += ByteData[i]*mn;
					mn/=100;
				}
				mn = 1000000;
				for (int i=0;i<ByteData2.Length;i++)
				{
					exponent += ByteData2[i]*mn;
					mn/=100;
				}

				ret.Value = mantissa/100f + exponent/1e10f;
				ret.Qualit = 192;

			}
			else if (Param == PARAM_RO)
			{
				byte[] val1 = GetRegisters(ref NameP1, Se3Command.ReadRAM, Addr, 2); 
				if (val1 == null) return ret;

				byte[] val2 = GetRegisters(ref NameP1, Se3Command.ReadRAM, (ushort)(Addr+4), 2); 
				if (val2 == null) return ret;
                // A leading zero turns the first three bytes into a six-digit integer, and the
                // first two bytes at Addr + 4 form a four-digit fraction padded with zeros. For
                // example, 00 10 00 and 50 00 give 1000 + 0.5.
                ByteData = new byte[]{0,val1[0],val1[1],val1[2]};
				ByteData2 = new byte[]{val2[0],val2[1],0,0};
				
				BcdToDec(ref ByteData);
				BcdToDec(ref ByteData2);

				for (int i=0;i<ByteData.Length/2;i++)
				{
					byte z = ByteData[i];
					ByteData[i] = ByteData[ByteData.Length-i-1];
					ByteData[ByteData.Length-i-1] = z;
				}
				Integerr = 0;
				mn = 1;
				for (int i=0;i<ByteData.Length;i++)
				{
					Integerr += ByteData[i]*mn;
					mn*=100;
				}

				Floatt = 0;
				mn = 1000000;
				for (int i=0;i<ByteData2.Length;i++)
				{
					Floatt += ByteData2[i]*mn;
					mn/=100;
				}
				ret.Value = Integerr + (Single)Floatt/100000000;
				ret.Qualit = 192;
			}
			return ret;
		}

		/// <summary>
		/// Читает текущую дату и время на устройстве
		/// </summary>
		/// <param name="address">Адрес устройства</param>
		/// <returns>Значение - значение даты и время, значение качества - качество</returns>
		public DeviceWork.ParametrValue GetDate(string address)
		{
			DeviceWork.ParametrValue ret = new DeviceWork.ParametrValue();
			ret.Qualit = 8;
			ret.Time = DateTime.Now;
			// Two reads cover the clock: minute, second, day and hour at ADR_CURTIME, then year
			// and month at ADR_CURTIME + 4.
			byte[] Data = GetRegisters(ref address,Se3Command.ReadRAM,ADR_CURTIME,2); 
			if (Data==null) return ret;
			byte[] Data2 = GetRegisters(ref address,Se3Command.ReadRAM, ADR_CURTIME + 4, 2);
			if (Data2==null) return ret;
			// The last two bytes of the second read are not part of the date. Zeroing them before
			// conversion keeps a non-BCD byte there from making BcdToDec zero the year and month
			// as well.
			Data2[2] = 0;
			Data2[3] = 0;
			BcdToDec(ref Data);
			BcdToDec(ref Data2);
			byte Second = Data[1];
			byte Minute = Data[0];
			byte Hour = Data[3];
			byte Day = Data[2];
			byte Month = Data2[1];
			byte Year = Data2[0];
			// The year is counted from 2000. If conversion zeroed the bytes, month and day are 0
			// and the DateTime constructor throws ArgumentOutOfRangeException instead of returning
			// quality 8.
			DateTime dt = new DateTime(2000+Year,Month,Day,Hour,Minute,Second,0);
			ret.Time = DateTime.Now;
			ret.Value = dt;
			ret.Qualit = 192;
			return ret;
		}
				/// <summary>
		/// Читает архив из устройства
		/// </summary>
		/// <param name="NameP1">Адрес устройства</param>
		/// <param name="NameP2">Параметр (Volume1(2), Mass1(2), Energy1(2))</param>
		/// <param name="NameP3">Тип архива (час, день, месяц)</param>
		/// <param name="NameP4">Не задействован</param>
		/// <param name="NameP5">Не задействован</param>
		/// <param name="DateStart">Начальная дата</param>
		/// <param name="DateEnd">Конечная дата</param>
		public override object GetArhPar(string NameP1,string NameP2,string NameP3,
										 string NameP4,string NameP5,	
										 DateTime DateStart,DateTime DateEnd)
		{
			string address = NameP1;
			// The text after the first character is parsed before the name is checked. "V1" yields
			// 1, but a name whose tail is not a number throws FormatException here.
			string alias = NameP2.Substring(1, NameP2.Length-1);
			ushort NumberOfReadCounter = Convert.ToUInt16(alias);
			// Any archive type other than "1", "2" or "3" stays 0.
			int ArchiveType = 0;
			if(NameP3 == "1"){ArchiveType = 1;} //часовой
			else if(NameP3 == "2"){ArchiveType = 2;} //сутки
			else if(NameP3 == "3"){ArchiveType = 3;} //месяц

			ushort OffSet = 0;

			object ret = null;
			// The offset picks a field inside a 48-byte record. Each value takes eight bytes (four
			// integer, four fraction) in the order V1, V2, M1, M2, E1, E2, and any other name
			// returns null.
			if(NameP2 == PARAM_VOLUME_1) {OffSet =0;}
			else if(NameP2 == PARAM_VOLUME_2) {OffSet = 8;}
			else if(NameP2 == PARAM_MASS_1) {OffSet =16;}
			else if(NameP2 == PARAM_MASS_2) {OffSet = 24;}
			else if(NameP2 == PARAM_ENERGY_1) {OffSet =32;}
			else if(NameP2 == PARAM_ENERGY_2) {OffSet =40;}
			else {return ret;}

			// GetArhiv returns an ArrayList of ParametrValue, or a single ParametrValue for an
			// empty range or a failed pointer read. It returns null only when the clock read
			// fails, and that case becomes a quality 0 value here.
			ret = GetArhiv(ref DateStart, ref DateEnd, ref ArchiveType, OffSet, ref address);
			if(ret == null)
			{
				DeviceWork.ParametrValue _ParametrValue = new DeviceWork.ParametrValue();
				_ParametrValue.Qualit = 0;
				_ParametrValue.Value = null;
				_ParametrValue.Time = DateTime.Now;
				return _ParametrValue;
			}
			
			return ret;
		}

		/// <summary>
		/// Читает массив значений архива и формирует массив объектов ParametrValue
		/// </summary>
		/// <param name="Date1">Начальная дата</param>
		/// <param name="Date2">Конечная дата</param>
		/// <param name="TypeArh">Тип архива</param>
		/// <param name="RecOffset">Смещение</param>
		/// <param name="numb">Адрес устройства</param>
		private object GetArhiv(ref DateTime Date1, ref DateTime Date2, ref	int TypeArh,ushort RecOffset, ref string numb)
		{
			// StopRead is cleared on entry and checked after each read pass. If it becomes true,
			// the loop ends and the records gathered so far are returned.
			StopRead = false;
			// The device clock anchors the range, because record positions are counted back from
			// the device's current period.
			DeviceWork.ParametrValue retDate = GetDate(numb);
			if (retDate.Qualit != 192) return null;
			DateTime DateCurr = (DateTime)retDate.Value;

			//округление даты начала до целого часа
			DateTime DateArh1;
			DateTime DateArh2;
			TimeSpan tsRange;
			DateTime DateMinusIndex;
			switch (TypeArh)
			{
				case 1:
					// The start rounds up to the next whole hour and the end rounds down to its
					// hour. The start is then pulled forward to fit 1080 records. For example,
					// with the device at 10:37 and a start 2000 hours before 10:00, tsRange is
					// 2001 hours and overhours is -921, so the start moves to 1079 hours before
					// 10:00.
					DateArh1 = new DateTime(Date1.Year, Date1.Month, Date1.Day, Date1.Hour,0,0,0);
					if (Date1.Minute>0 || Date1.Second>0 || Date1.Millisecond>0)
						DateArh1 = DateArh1.AddHours(1);
					DateArh2 = new DateTime(Date2.Year, Date2.Month, Date2.Day, Date2.Hour,0,0,0);
					DateMinusIndex = new DateTime(DateCurr.Year, DateCurr.Month, DateCurr.Day, DateCurr.Hour,0,0,0);
					tsRange = DateMinusIndex.AddHours(1)-DateArh1;
					int overhours = 1080-(int)(tsRange.TotalHours);
					if (overhours<0)DateArh1 = DateArh1.AddHours(-overhours);
					break;
				case 2:
					// Same clamping in days, to 180 records, with the start rounded up to the next
					// midnight.
					DateArh1 = new DateTime(Date1.Year, Date1.Month, Date1.Day,0,0,0,0);
					if (Date1.Hour>0 || Date1.Minute>0 || Date1.Second>0 || Date1.Millisecond>0)
						DateArh1 = DateArh1.AddDays(1);
					DateArh2 = new DateTime(Date2.Year, Date2.Month, Date2.Day,0,0,0,0);
					DateMinusIndex = new DateTime(DateCurr.Year, DateCurr.Month, DateCurr.Day,0,0,0,0);
					tsRange = DateMinusIndex.AddDays(1)-DateArh1;
					int overdays = 180-(int)(tsRange.TotalDays);
					if (overdays<0)DateArh1 = DateArh1.AddDays(-overdays);
					break;
				case 3:
					// The start rounds up to the next month. MonthIndex advances while the start
					// is no later than 24 months before the current month. For example, with
					// current March 2024 and start January 2022, it steps past January, February
					// and March 2022 to April 2022, leaving 24 months.
					DateArh1 = new DateTime(Date1.Year, Date1.Month, 1,0,0,0,0);
					if (Date1.Day>1 || Date1.Hour>0 || Date1.Minute>0 || Date1.Second>0 || Date1.Millisecond>0)
						DateArh1 = DateArh1.AddMonths(1);
					DateArh2 = new DateTime(Date2.Year, Date2.Month, 1,0,0,0,0);
					DateMinusIndex = new DateTime(DateCurr.Year, DateCurr.Month, 1,0,0,0,0);
					int MonthIndex = 0;
					if (DateArh1<DateMinusIndex)
						while (DateArh1.AddMonths(MonthIndex) <= DateMinusIndex.AddMonths(-24))
							MonthIndex++;
					DateArh1 = DateArh1.AddMonths(MonthIndex);
					break;
				default:
					DateArh1 = new DateTime(0);
					DateArh2 = new DateTime(0);
					DateMinusIndex = new DateTime(1);
					break;
			}
			// The end cannot go past the current period.
			if (DateArh2>DateMinusIndex)
				DateArh2 = new DateTime(DateMinusIndex.Ticks);

			// An empty range returns a single ParametrValue with quality 2097152 instead of a
			// list.
			if (DateArh1>DateArh2)
			{
				DeviceWork.ParametrValue Err = new DeviceWork.ParametrValue();
				Err.Qualit = 2097152;
				Err.Time = DateTime.Now;
				return Err;
			}			
			//Чтение указателя архива
			//Чтение массива начиная от первой записи до конечной

			ushort AddressIndexArh;
			switch (TypeArh)
				{
				case 1:
					AddressIndexArh = PTR_HOUR_ARC;
					break;
				case 2:
					AddressIndexArh = PTR_DAY_ARC;
					break;
				case 3:
					AddressIndexArh = PTR_MONTH_ARC;
					break;
				default:
					AddressIndexArh = PTR_HOUR_ARC;
					break;
				}

			// The pointer is one register read big-endian, so bytes 01 20 give 0x0120. DataArhAdr
			// uses it as the byte offset of the current period's record from the start of the
			// area.
			byte[] IndexArh = GetRegisters(ref numb,Se3Command.ReadRAM, AddressIndexArh, 1);
			if (IndexArh == null)
			{
				DeviceWork.ParametrValue Err = new DeviceWork.ParametrValue();
				Err.Time = DateTime.Now;
				Err.Qualit = 12;
				DeviceError = 12;
				return Err;
			}
			ushort PointerArchive = (ushort)(IndexArh[0] * 0x100 + IndexArh[1]);

			//Цикл по считыванию элементов из архива: сначала по переменной дата,
			//время, то есть тип элемента, потом элементы

			int len_err = 4;//4 байта
			ushort NumberOfReadCounter = 4;
			
			ArrayList ret = new ArrayList();
			DateTime Stamp;
			Stamp = DateArh1;
			byte[] readbin = new byte[len_err];
			long d;
			float f;
			TimeSpan ts = DateArh2 - DateArh1;
			int ind = 0;
			ushort AdrIndArh;
			switch (TypeArh)
			{
				case 1:
					// ind counts the records: whole hours or days between the aligned ends plus
					// one, so 07:00 to 10:00 gives 4. Months are counted by stepping one month at
					// a time.
					ind = (ushort)(ts.TotalHours+1);
					AdrIndArh = PTR_HOUR_ARC;
					break;
				case 2:
					ind = (ushort)(ts.TotalDays+1);
					AdrIndArh = PTR_DAY_ARC;
					break;
				case 3:
					AdrIndArh = PTR_MONTH_ARC;
					ind = 0;
					while (Stamp<=DateArh2)
					{
						Stamp = Stamp.AddMonths(1);
						ind++;
					}
					Stamp = DateArh1;
					break;
				default:
					AdrIndArh = 0;
					break;
			}

			ushort CountReadRec = 0;
			// PositionArh is how many periods the start lies behind the current one. Each pass
			// subtracts CountReadRec, so reading moves from the oldest requested record toward the
			// newest.
			ushort PositionArh = GetPositionAdh(ref DateMinusIndex, ref DateArh1, ref TypeArh);
			do
			{
				// NumberOfReadCounter is 4 and readbin is four bytes, so readLen is 1 and each
				// pass reads one record.
				ushort readLen = (ushort)(NumberOfReadCounter/readbin.Length);
				if (CountReadRec+readLen>=ind) readLen = (ushort)(ind - CountReadRec);

				ushort AddressnArh = (ushort)(PositionArh - CountReadRec);
				ushort addr = DataArhAdr(ref PointerArchive, ref AddressnArh, ref TypeArh, RecOffset);
				ushort addrEnd;
				// With readLen 1, addrEnd equals AddressnArh, so adrEnd equals addr, n is 0 and
				// the length adjustment below is skipped.
				if (ind-(readLen+CountReadRec)>=0) addrEnd = (ushort)(AddressnArh-readLen+1);
				else addrEnd = (ushort)(PositionArh - ind+1);
				ushort adrEnd = DataArhAdr(ref PointerArchive,ref addrEnd,ref TypeArh, RecOffset);
				int n = addr - adrEnd;
				if (n>0) readLen = (ushort)(readLen - (adrEnd - AdrIndArh)/(ushort)readbin.Length -1);
				ushort count = (ushort)(readLen*readbin.Length);
				// Each field is read as two registers of integer BCD at addr and two of fraction
				// at addr + len_err.
				byte[] bData1 = GetRegisters(ref numb, Se3Command.ReadArh, addr , (ushort)(count/2));
				byte[] bData2 = GetRegisters(ref numb, Se3Command.ReadArh, (ushort)(addr + len_err),(ushort)(count/2));
				// A failed read sets DeviceError to 12 and returns the records gathered so far.
				if(bData1 == null || bData2 == null)
				{
					DeviceError = 12;
					return ret;
				}

				for (int i=0;i<readLen;i++)
				{
					d = GetArh(bData1, true);
					f = (float)GetArh(bData2, false) / 100000000;
					DeviceWork.ParametrValue par_v =  new DeviceWork.ParametrValue();
					// A negative integer part gives quality 4 with no time or value. Stamp still
					// advances, so later records keep their dates.
					if(d < 0)
					{
						par_v.Qualit = 4;
					}
					else
					{
						par_v.Time = Stamp;
						par_v.Value = d + f;
						par_v.Qualit = 192;
					}
					ret.Add(par_v);

					switch (TypeArh)
					{
						case 1:
							Stamp = Stamp.AddHours(1);
							break;
						case 2:
							Stamp = Stamp.AddDays(1);
							break;
						case 3:
							Stamp = Stamp.AddMonths(1);
							break;
					}
				}
				CountReadRec =Convert.ToUInt16(CountReadRec+readLen);
				if (StopRead)
				{
					break;
				}
			} while (CountReadRec<ind);

			// Both a complete read and a StopRead exit set DeviceError to 192.
			DeviceError=192;
			return ret;
		}
		/// <summary>
		/// Converts the caller's array in place, then swaps each adjacent pair of bytes. For the
		/// integer part the bytes are then reversed and summed in powers of 100: raw 34 12 78 56
		/// becomes 12 34 56 78 after the swap, giving 12345678. For the fraction they are weighted
		/// 10^6 down to 1: raw 00 50 00 00 gives 50000000, which GetArhiv divides by 10^8 to get
		/// 0.5.
		/// </summary>
		private long GetArh(byte[] bData1, bool IntOrFloat)
		{
			BcdToDec(ref bData1);

			for (int i = 0; i < bData1.Length / 2; i++)
			{
				if (i*2+1 >= bData1.Length)
				{
					break;
				}
				byte c = bData1[i*2];
				bData1[i*2] = bData1[i*2+1];
				bData1[i*2+1] = c;
			}
			if (IntOrFloat)
			{
				for (int i = 0; i < bData1.Length / 2; i++)
				{
					byte c = bData1[i];
					bData1[i] = bData1[bData1.Length - i - 1];
					bData1[bData1.Length - i - 1] = c;
				}
				int Integer = 0;
				int mn = 1;
				for (int i = 0; i < bData1.Length; i++)
				{
					Integer += bData1[i]*mn;
					mn *= 100;
				}
				return Integer;
			}
			else
			{
				int Floatt = 0;
				int mn = 1000000;

				for (int i = 0; i < bData1.Length; i++)
				{
					Floatt += bData1[i]*mn;
					// The loop stops once only zero bytes remain, which leaves the sum unchanged.
					if (bData1[i] == 0 && Array.FindIndex(bData1, i, b => b != 0) < 0)
					{
						break;
					}
					mn /= 100;
				}
				return Floatt;
			}
		}

		/// <summary>
		/// All three archives use 48-byte records. The address steps back PositionArh records from
		/// begin + PointArh and wraps to the end of the ring when it falls below begin. For
		/// example, hourly with PointArh 96 and PositionArh 3 gives x = -48 and 0x100 + 1080*48 -
		/// 48 = 0xCB50, the last hourly record. offset then selects the field.
		/// </summary>
		private ushort DataArhAdr(ref ushort PointArh, ref ushort PositionArh, ref int TypeArh,ushort offset)
		{
			//Адрес начала архивов
			int	LenArhHour = 48;
			int Adr;
			ushort begin;
			switch (TypeArh)
			{
				case 1: 
					begin = 0x100;
					Adr = begin + PointArh - LenArhHour * PositionArh;
					int x = Adr - begin;
					if (x<0) Adr = (ushort)(begin + LEN_HOUR_ARC*LenArhHour+x);
					break;
				case 2:
					begin = 0xCB80;
					Adr = begin + PointArh - LenArhHour * PositionArh;
					x = Adr - begin;
					if (x<0) Adr = begin + LEN_DAY_ARC*LenArhHour+x;
					break;
				case 3:
					begin = 0xED40;
					Adr = begin + PointArh - LenArhHour * PositionArh;
					x = Adr - begin;
					if (x<0) Adr = begin + LEN_MONTH_ARC*LenArhHour+x;
					break;
				default:
					Adr = 0;
					break;
			}
			Adr = Adr+offset;
			return (ushort)Adr;
		}
		/// <summary>
		/// Counts whole periods from DateArh to DateCurr; for example, 07:00 to 10:00 hourly gives
		/// 3. Months are counted by stepping DateArh forward until it reaches DateCurr, and any
		/// other type gives 0.
		/// </summary>
		private ushort GetPositionAdh(ref DateTime DateCurr,
			ref DateTime DateArh, 
			ref int TypeArh)
		{
			ushort PositionArh = 0;
			TimeSpan ts;
			ts = DateCurr-DateArh;
			switch (TypeArh)
			{
				case 1:
					PositionArh = (ushort)ts.TotalHours;
					break;
				case 2:
					PositionArh = (ushort)ts.TotalDays;
					break;
				case 3:
					PositionArh = 0;
					DateTime Buzy = DateArh;
					while (Buzy<DateCurr) 
					{
						Buzy = Buzy.AddMonths(1);
						PositionArh ++;
					}
					break;

			}
			return PositionArh;
		}

		/// <summary>
		/// The device address text is trimmed, left-padded to eight hex digits and split into four
		/// bytes, so "1A2B" gives 00 00 1A 2B. Only the first eight characters are used, and a pair
		/// that is not hex becomes 0 instead of throwing.
		/// </summary>
		private void GetAdr(string NamePar, ref byte[] Adr)
		{
			string Stroka = "";
            
			NamePar = NamePar.Trim();
			while (NamePar.Length < 8)
			{
				NamePar = "0" +NamePar;
			}
			for (int m = 0; m < 4; m++)
			{
				Stroka = NamePar.Substring(2 * m, 2);
				try
				{
					Adr[m] = Convert.ToByte(Stroka, 16);
				}
				catch
				{
					Adr[m] = 0;
				}
			}
		}
		/// <summary>
		/// The read frame is four address bytes, the command, the register address high then low, a
		/// zero, the low byte of NReg, then the CRC low byte first. From the reply, 2*NReg bytes
		/// starting at offset 6 are returned, so the reply must hold at least 6 + 2*NReg bytes. A
		/// null or empty reply returns null.
		/// </summary>
		private byte[] GetRegisters(ref string numb, byte com, ushort Adr, ushort NReg)
		{
			WriteArr = new byte [11];
			byte[] ret = new byte[9];

			GetAdr(numb,ref ret);
			ret[4] = com;
			ret[5] = (byte) (Adr>>8);
			ret[6] = (byte) Adr;
			ret[7] = 0x0;
			ret[8] = (byte) NReg;
			byte[] bCrc = CRC(ret);

			ret.CopyTo(WriteArr,0);
			WriteArr[9]=bCrc[0];
			WriteArr[10]=bCrc[1];

			ReadArr = ComPort.SendArray(WriteArr);
			if (ReadArr==null)return null;
			if (ReadArr.Length==0)return null;
			byte[] Ret = new byte[2*NReg];
			int dataOffset = 6;
			for (int i= 0;i<Ret.Length;i++)
				Ret[i]=ReadArr[i+dataOffset];
			return Ret;
		}

		/// <summary>
		/// Writes b as consecutive registers: bytes 0 and 1 at RAMAdr, bytes 2 and 3 at RAMAdr + 2,
		/// and so on. It stops at the first result other than 192, and an odd last byte is not
		/// sent.
		/// </summary>
		private short SetRegs(ref string DevAdr, ref ushort RAMAdr, ref byte[] b)
		{
			int ii = b.Length/2;
			short ret = 192;
			while (ii > 0 && ret == 192)
			{
				byte high = b[2*(b.Length/2 - ii)];
				byte low = b[2*(b.Length/2 - ii)+1];
				ushort adr = (ushort)(RAMAdr + 2*(b.Length/2 - ii));
				ret=SetReg(ref DevAdr, ref adr, ref high, ref low);
				ii--;
			}
			return ret;
		}

		/// <summary>
		/// The write frame is the address bytes, command 6 (the value of Se3Command.WriteRAM), the
		/// register address, then the high and low byte, with the CRC of the first nine bytes in
		/// the last two. Any non-null reply counts as success (192), and a null reply gives 12.
		/// </summary>
		private short SetReg(ref string DevAdr, ref ushort RAMAdr,ref byte high,ref byte low)
		{
			WriteArr = new byte [11];
			GetAdr(DevAdr, ref WriteArr);
			WriteArr[4] = 6;
			WriteArr[5] = (byte) (RAMAdr>>8);
			WriteArr[6] = (byte) RAMAdr;
			WriteArr[7] = high;
			WriteArr[8] = low;
			byte[] Rr = CRC(WriteArr,WriteArr.Length-2);
			WriteArr.CopyTo(WriteArr,0);
			Rr.CopyTo(WriteArr,WriteArr.Length-2);
			ReadArr = ComPort.SendArray(WriteArr);

			if (ReadArr!=null) 
				return 192;
			else return 12;
		}

	}
}
