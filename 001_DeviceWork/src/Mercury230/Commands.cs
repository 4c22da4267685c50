/*
 * Builds request frames for the meter's serial protocol and decodes its replies. Each nested
 * command class passes an address and a function code to the Command base, fills Data with that
 * function's parameter bytes, and its Execute sends ToArray() through IConnectorSerial.SendArray
 * and unpacks fields from the reply. Most Execute methods first pass the reply through EhoOff,
 * which removes the request when the port echoes it back, so the decoders' offsets count from the
 * first byte the meter itself sent. CommandResponseLength turns a request's function and parameter
 * bytes into the reply length that end-of-frame detection waits for. The string constants are the
 * parameter-name prefixes the device class dispatches on.
 */
using System;
using System.Linq;
using System.Collections;

using SerialTepl;
using DeviceWork;

namespace Mercury230
{
public class Commands
{
  public const string O = "O";
  public const string C = "С";
  public const string P = "P";
  public const string Q = "Q";
  public const string S = "S";
  public const string I = "I";
  public const string U = "U";
  public const string H = "H";
  public const string K = "K";
  public const string F = "F";
  public const string AF = "AF";
  public const string AR = "AR";
  public const string RF = "RF";
  public const string RR = "RR";
  public const string D = "D";
  public const string d = "d";
  public const string N = "N";

  /// <summary>
  /// Strips the request from the front of the response only when the response is at least as long
  /// and every request byte matches. Example: request {1,2}, response {1,2,9,9} gives {9,9}, while
  /// response {1,3,9} is passed back as the same array. An empty request matches trivially, so a
  /// copy of the response is returned.
  /// </summary>
  public static void EhoOff(byte[] request, byte[] response, out byte[] response_out)
  {

    ArrayList responseAl = new ArrayList(response);
    bool ehoOnFlag = true;
    if (request.Length <= response.Length)
    {
      for (int i = 0; i < request.Length; i++)
      {
        if (request[i] != response[i])
        {
          ehoOnFlag = false;
          break;
        }
      }
    }
    else
      ehoOnFlag = false;

    if (ehoOnFlag)
    {
      responseAl.RemoveRange(0, request.Length);
      response_out = (byte[])responseAl.ToArray(typeof(byte));
    }
    else
      response_out = response;

  }

  public class CommandResponseLength
  {
    /// <summary>
    /// The request string carries one byte per char, with index 1 holding the function code.
    /// Strings shorter than two chars and unknown codes fall back to 4.
    /// </summary>
    public byte GetResponseLength(string request)
    {
      if (request.Length < 2) return 4;

      switch ((byte)request[1])
      {
        case OpenChannel.Code: return OpenChannel.ResponseLength;
        case CloseChannel.Code: return CloseChannel.ResponseLength;
        case ReadDateTime.Code: return ReadDateTime.ResponseLength;

        // Code 0x08 is shared by several reads, so the first parameter byte picks the length: 0x13
        // gives 12, 0x00 gives 10, and anything else gives 6.
        case ReadArchiveLastRecord.Code:
          if ((byte)request[2] == 0x13)
            return ReadArchiveLastRecord.ResponseLength;
          if(((byte)request[2] == 0x00))
            return ReadSerialNumber.ResponseLength;
          return ReadOddParameter.ResponseLength;

        // ReadMonthlyArchive declares no Code of its own, so this resolves to ReadArchive's 0x05.
        case ReadMonthlyArchive.Code: return ReadMonthlyArchive.ResponseLength;
        case ReadHalfHourArchive.Code: return ReadHalfHourArchive.ResponseLength;
        case SetDateTime.Code: return SetDateTime.ResponseLength;
      }

      return 4;
    }
  }

  public class OpenChannel : Command
  {
    public new const byte Code = 0x01;
    public new const byte ResponseLength = 4;

    /// <summary>
    /// Data is the level followed by one byte per password character. Each character is parsed as a
    /// decimal digit, so its value is 0–9 and not its character code, and only the first six are
    /// used. Example: level 1 with "123456" gives {1,1,2,3,4,5,6}. A non-digit character throws
    /// FormatException.
    /// </summary>
    public OpenChannel(byte address, byte level, string password)
      : base(address, Code)
    {
      ArrayList data = new ArrayList(7);
      data.Add(level);
      for (int i = 0; i < password.Length && i < 6; i++)
        data.Add(byte.Parse(password[i].ToString()));
      this.Data =  (byte[])data.ToArray(typeof(byte));
    }

    public bool Execute(IConnectorSerial comPort)
    {
      return this.GetAnswerCode(comPort) == AnswerCode.OK;
    }
  }

  public class CloseChannel : Command
  {
    public new const byte Code = 0x02;
    public new const byte ResponseLength = 4;

    public CloseChannel(byte address) : base(address, Code) { }

    public bool Execute(IConnectorSerial comPort)
    {
      return this.GetAnswerCode(comPort) == AnswerCode.OK;
    }
  }

  public class SetDateTime : Command
  {
    public new const byte Code = 0x03;
    public new const byte ResponseLength = 4;

    public const byte Parameter = 0x0C;
    public SetDateTime(byte address, DateTime datetime) : base(address, Code)
    {
      // Fields go in the order parameter, seconds, minutes, hours, weekday (DayOfWeek numbering,
      // Sunday = 0), day, month, two-digit year, and a final 1. Every field after the parameter
      // byte is packed BCD.
      this.Data = new byte[] { Parameter, 
        FromNormal(datetime.Second), FromNormal(datetime.Minute), FromNormal(datetime.Hour), 
        FromNormal((int)datetime.DayOfWeek), FromNormal(datetime.Day), FromNormal(datetime.Month), 
        FromNormal(datetime.Year-2000), FromNormal(1)
      };
    }

    /// <summary>
    /// Packs 0–99 as two BCD digits: 45 becomes (4 &lt;&lt; 4) + 5 = 0x45. Values of 100 or more do
    /// not fit in two digits.
    /// </summary>
    public byte FromNormal(int number)
    {
      return (byte)(((number / 10) << 4) + number % 10);
    }

    public bool Execute(IConnectorSerial comPort)
    {
      return this.GetAnswerCode(comPort) == AnswerCode.OK;
    }
  }

  public class ReadDateTime : Command
  {
    public new const byte Code = 0x04;
    public new const byte ResponseLength = 11;

    public ReadDateTime(byte address) : base(address, Code) { 
      byte[] d = {0};
      this.Data = d;
    }

    public DateTime Execute(IConnectorSerial comPort)
    {
      byte[] response_out;
      byte[] request = this.ToArray();
      byte[] response = comPort.SendArray(request);
      // After echo removal, bytes 1–3 hold seconds, minutes and hours, and bytes 5–7 hold day,
      // month and year. Byte 4 is skipped. A decoded date that is not a real date makes the
      // DateTime constructor throw.
      Commands.EhoOff(request, response, out response_out);

      DateTime datetime = new DateTime(
        2000+ToNormal(response_out[7]), ToNormal(response_out[6]), ToNormal(response_out[5]), //dd/mm/yyyy
        ToNormal(response_out[3]), ToNormal(response_out[2]), ToNormal(response_out[1])); //hh:mm:ss

      return datetime;
    }

    /// <summary>
    /// Inverse of FromNormal: 0x59 becomes 5 * 10 + 9 = 59.
    /// </summary>
    public byte ToNormal(byte number)
    {
      return (byte)((number >> 4) * 10 + (number & 0x0F));
    }
  }

  public class ReadSerialNumber : Command
  {
    public new const byte Code = 0x08;
    public new const byte ResponseLength = 10;

    public ReadSerialNumber(byte address)
      : base(address, Code)
    {
      byte[] d = { 0 }; 
      this.Data = d;
    }

    /// <summary>
    /// Reads reply bytes 1–4 straight from SendArray, without echo removal. Each byte is written as
    /// a decimal number padded to two digits and the pieces are joined: {_,12,3,45,6} gives
    /// "12034506", that is 12034506. A byte above 99 adds three digits instead of two.
    /// </summary>
    public int Execute(IConnectorSerial comPort)
    {
      byte[] request = this.ToArray();
      byte[] response = comPort.SendArray(request);
      string str = "";
      string str2;
      for (int i = 1; i < 5; i++)
      {
        str2 = response[i].ToString();
        if (str2.Length == 1)
        {
          str2 = "0" + str2;
        }
        str += str2;
      }
      int b = Convert.ToInt32(str);
      return b;
    }
  }

  public abstract class ReadArchive : Command
  {
    public new const byte Code = 0x05;
    public new const byte ResponseLength = 19;

    public ReadArchive(byte address) : base(address, Code) { }

    /// <summary>
    /// Decodes four 4-byte values, starting at reply offsets 1, 5, 9 and 13.
    /// </summary>
    public double[] Execute(IConnectorSerial comPort)
    {
      byte[] request = this.ToArray();
      byte[] response = comPort.SendArray(request);

      byte[] response_out;
      Commands.EhoOff(request, response, out response_out);

      double[] energies = new double[4];
      for (int i = 0; i < 4; i++)
        energies[i] = Decode(response_out, i * 4); 
      return energies;
    }

    /// <summary>
    /// Byte order from most to least significant is index+2, index+1, index+4, index+3, and the sum
    /// is divided by 1000. Example: bytes 0x00,0x01,0x02,0x03 at index+1..+4 give 0x01000302 =
    /// 16777986, that is 16777.986. A top byte of 0x80 or more makes the int sum negative.
    /// </summary>
    private double Decode(byte[] response, int index)
    {
      return ((response[index + 2] << 24) + (response[index + 1] << 16) + (response[index + 4] << 8) + response[index + 3]) / 1000.0;
    }
  }

  public class ReadMonthlyArchive : ReadArchive
  {
    public ReadMonthlyArchive(byte address, byte month, byte tariff)
      : base(address)
    {
      // The first byte is 0x30 plus the month, so month 2 sends 0x32.
      this.Data = new byte[] { (byte)(0x30 + month), tariff }; 
    }
  } 

  public class ReadArchiveLastRecord : Command
  {
    public new const byte Code = 0x08;
    public new const byte ResponseLength = 12;

    public ReadArchiveLastRecord(byte address) : base(address, Code) {
        // The single parameter byte 0x13 is what CommandResponseLength maps to this class's
        // 12-byte reply.
        this.Data = new byte[] { 0x13 };
    }

    public ushort Execute(IConnectorSerial comPort, out DateTime lastRecDate)
    {
        byte[] request = this.ToArray();
        byte[] response = comPort.SendArray(request);
        //ehoOff
        byte[] response_out;
        Commands.EhoOff(request, response, out response_out);

        //cnt
        ushort cnt = (ushort)((response_out[1] << 8) + response_out[2]);
        //datetime
        int year = 2000 + ToDec(response_out[8]);
        int month = ToDec(response_out[7]);
        int day = ToDec(response_out[6]);
        int hour = ToDec(response_out[4]);
        int minute = ToDec(response_out[5]);
        

        lastRecDate = new DateTime(year, month, day, hour, minute, 00);

        return cnt;
    }

    public byte ToDec(byte hex)
    {
        return (byte)((hex >> 4) * 10 + (hex & 0x0F));
    }
  }

  public class ReadHalfHourArchive : Command
  {
    public new const byte Code = 0x06;
    public new const byte ResponseLength = 18;

    public ReadHalfHourArchive(byte address, ushort memAddress)
      : base(address, Code)
    {
      // For example, memAddress 0x1234 is sent as 0x12 then 0x34.
      this.Data = new byte[] { 0x03, // Group Energy & Power
          (byte) (memAddress >> 8),  // MemAddressHi
          (byte)(memAddress & 0xFF), // MemAddressLo
          15 // Depth
      };
    }

    public double[] Execute(IConnectorSerial comPort, out DateTime recDateTime)
    {
      byte[] request = this.ToArray();
      byte[] response = comPort.SendArray(request);
      //ehoOff
      byte[] response_out;
      Commands.EhoOff(request, response, out response_out);

      double[] energies;
      int i = 0;
      energies = new double[4] {0, 0, 0, 0};
      for (i = 0; i < 4; i++)
        energies[i] = 0.0;

      recDateTime = DateTime.MinValue;

      // A record whose BCD year and month are both zero returns all-zero energies and leaves
      // recDateTime at MinValue. The caller compares that date with the slot it asked for and so
      // does not store the result.
      if(this.ToDec(response_out[6]) == 0 && this.ToDec(response_out[5]) == 0)
          return energies;


      // Timestamp bytes: 2 is hour, 3 minute, 4 day, 5 month and 6 year.
      recDateTime = new DateTime(2000 + this.ToDec(response_out[6]), this.ToDec(response_out[5]), this.ToDec(response_out[4]),
          this.ToDec(response_out[2]), this.ToDec(response_out[3]), 0); //hh:mm:ss

      for (i = 0; i < 4; i++)
      {
          energies[i] = Decode(response_out, i * 2);
      }
      return energies;
    }

    public byte ToDec(byte hex)
    {
        return (byte)((hex >> 4) * 10 + (hex & 0x0F));
    }

    private double Decode(byte[] response, int index)
    {
        // Four 2-byte values follow the timestamp, starting at reply offset 8 with a step of 2.
        index = index+8;
        // A 0xFFFF pair yields NaN. The caller's v >= 0 test is false for NaN, so such a value is
        // never stored.
        if ((response[index] == 255) && (response[index + 1] == 255))
        {
            return double.NaN;
        }

        // Big-endian 16-bit value, then scaled. Example: 0x01,0x00 gives 256 / 51200 * 1.38 / 6.8
        // ≈ 0.001015.
        double data = (response[index] << 8) + response[index + 1];
        return data / 51200.0 * 1.38 / 6.8;
    }

  }

  public class ReadEnergyFromReset : ReadArchive
  {
    public ReadEnergyFromReset(byte address, byte tariff) : base(address) {
        byte[] d = {0, tariff}; 
        this.Data = d;
    }
  }

  public abstract class ReadOddParameter : Command
  {
    public new const byte Code = 0x08;
    public new const byte ResponseLength = 6;

    public ReadOddParameter(byte address, byte parameter)
      : base(address, Code)
    {
      // Every subclass reuses the 0x11 selector and varies only the second byte.
      this.Data = new byte[] { 0x11, parameter }; 
    }

    public virtual double Execute(IConnectorSerial comPort)
    {
      byte[] request = this.ToArray();
      byte[] response = comPort.SendArray(request);

      byte[] response_out;
      Commands.EhoOff(request, response, out response_out);

      // Builds a 22-bit value with the low six bits of byte 1 on top, then byte 3, then byte 2,
      // and divides it by 100. Example: 0x40,0x10,0x27 gives 0x002710 = 10000, that is 100.0,
      // because the top two bits of byte 1 are masked off.
      return (((response_out[1] & 0x3F) << 16) + (response_out[3] << 8) + response_out[2]) / 100.0;
    }
  }

  public class ReadPower : ReadOddParameter
  {
    public const byte P = 0x00;
    public const byte Q = 0x01;
    public const byte S = 0x02;
    public const byte H = 0x04;

    public new const byte Parameter = 0x00;

    /// <summary>
    /// Packs the power type above a 2-bit phase field. Type Q (1) with phase 2 gives 0x06.
    /// </summary>
    public ReadPower(byte address, byte powerType, byte phase) : base(address, (byte)((powerType << 2) | phase)) { }
  }

  public class ReadVoltage : ReadOddParameter
  {
    public new const byte Parameter = 0x10;

    /// <summary>
    /// The phase is ORed into the low bits: phase 1 gives 0x11.
    /// </summary>
    public ReadVoltage(byte address, byte phase) : base(address, (byte)(Parameter | phase)) { }
  }

  public class ReadFrequency : ReadOddParameter
  {
    public new const byte Parameter = 0x40;

    public ReadFrequency(byte address, byte phase) : base(address, (byte)(Parameter | phase)) { }
  }

  public class ReadCurrent : ReadOddParameter
  {
    public new const byte Parameter = 0x20;

    public ReadCurrent(byte address, byte phase) : base(address, (byte)(Parameter | phase)) { }

    public override double Execute(IConnectorSerial comPort)
    {
      // Adds a further division by 10 to the base scale, so the raw value is divided by 1000 in
      // total.
      return base.Execute(comPort) / 10.0;
    }
  }

  public class ReadCoefficient : ReadOddParameter
  {
    public new const byte Parameter = 0x30;

    public ReadCoefficient(byte address, byte phase) : base(address, (byte)(Parameter | phase)) { }

    public override double Execute(IConnectorSerial comPort)
    {
      // Uses the same extra division by 10 as ReadCurrent.
      return base.Execute(comPort) / 10.0;
    }
  }

  public class ReadAngle : ReadOddParameter
  {
    public new const byte Parameter = 0x50;

    public ReadAngle(byte address, byte phase) : base(address, (byte)(Parameter | phase)) { }
  }
}
}
