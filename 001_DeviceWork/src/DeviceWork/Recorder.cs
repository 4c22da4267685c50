/*
 * Logs emulator activity to a text file, writing one tab-separated line per event with a command
 * tag, timestamp, thread id and details. Recorder overrides the EmuEvents hooks to write a line
 * and then return the value unchanged. FilterSerial wraps a serial connector in VirtualSerial, so
 * each SendArray exchange is logged as send and receive bytes through Protocol. Parameter logging
 * needs SwitchDevice to have set the calling thread's device first, and writes are serialized by
 * locking on the Recorder.
 */
namespace DeviceWork
{
    public static partial class Emulator
    {
        public class Recorder : EmuEvents
        {
            /// <summary>
            /// Returns true for devices whose events should not be logged.
            /// </summary>
            public delegate bool IgnoreDevice(DeviceBase dev);

            private System.IO.StreamWriter stream;
            private IgnoreDevice OnIgnoreDevice;

            /// <summary>
            /// If the file cannot be opened, the exception is swallowed and stream stays null.
            /// Every Write then does nothing, while the hooks still return their values.
            /// </summary>
            private Recorder(string FileName)
            {
                try
                {
                    stream = new System.IO.StreamWriter(FileName, false);
                    stream.AutoFlush = true;
                }
                catch
                { }
            }

            /// <summary>
            /// Uses managed thread ids as the per-thread key.
            /// </summary>
            public Recorder(string FileName, IgnoreDevice OnIgnoreDevice)
                : this(FileName)
            {
                this.OnIgnoreDevice = OnIgnoreDevice;
                ThreadId = () => System.Threading.Thread.CurrentThread.ManagedThreadId;
            }
            /// <summary>
            /// Leaves OnIgnoreDevice null, so every device is logged; the supplied extractor
            /// decides which threads share state.
            /// </summary>
            public Recorder(string FileName, ThreadIdExtractor OnGetThreadId)
                : this(FileName)
            {
                ThreadId = OnGetThreadId;
            }

            /// <summary>
            /// Closes the file when the Recorder is finalized; no other member closes it.
            /// </summary>
            ~Recorder()
            {
                if (stream != null) stream.Close();
            }

            /// <summary>
            /// Example: Write("get_time", "Time&lt;x&gt;") on managed thread 5 gives "get_time", a
            /// tab and two spaces, the current time, a tab and two spaces, "Thread&lt;5&gt;", a
            /// tab, then "  Time&lt;x&gt;". Null or empty parameters are left out. The timestamp
            /// reads DateTime.Now directly rather than Now, because Now calls Time, which would
            /// call Write again. Each written line bumps the thread's lastCommand; skipped lines do
            /// not.
            /// </summary>
            private void Write(string cmd, params string[] p)
            {
                if (stream == null) return;
                // A thread with no device yet is never skipped.
                if (OnIgnoreDevice != null && CurrentDevice != null && OnIgnoreDevice(CurrentDevice)) return;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(cmd);
                sb.AppendFormat("\t  {1}\t  Thread<{0}>\t", CurrentThread.id, System.DateTime.Now);
                foreach (string s in p) if (!string.IsNullOrEmpty(s)) sb.AppendFormat("  {0}", s);
                stream.WriteLine(sb.ToString());
                CurrentThread.lastCommand++;
            }

            /// <summary>
            /// Example: one ParamVal with NameP1 " T1 " and the other names null gives
            /// ["Device&lt;model&gt;", "Param&lt;T1, null, null, null, null&gt;"]. Archive entries
            /// also start with DateStart and DateEnd.
            /// </summary>
            private string[] ParamValsToString(ParamVal[] PVs, ParamValArh[] APVs)
            {
                System.Func<string, string> format = value =>
                {
                    if (string.IsNullOrEmpty(value)) return "null";
                    return value.Trim();
                };
                System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                // Throws when the calling thread has no device. Because this runs before Write, it
                // throws even when the file failed to open or the device would be ignored.
                list.Add(string.Format("Device<{0}>", CheckDevice().Model));
                if (PVs != null) foreach (ParamVal PV in PVs) list.Add(string.Format("Param<{0}, {1}, {2}, {3}, {4}>", format(PV.NameP1), format(PV.NameP2), format(PV.NameP3), format(PV.NameP4), format(PV.NameP5)));
                if (APVs != null) foreach (ParamValArh PV in APVs) list.Add(string.Format("Param<{0}, {1}, {2}, {3}, {4}, {5}, {6}>", PV.DateStart, PV.DateEnd, format(PV.NameP1), format(PV.NameP2), format(PV.NameP3), format(PV.NameP4), format(PV.NameP5)));
                return list.ToArray();
            }

            /// <summary>
            /// Logs the time the base returns and hands that same value back.
            /// </summary>
            public override System.DateTime Time(System.DateTime dt)
            {
                System.DateTime time = base.Time(dt);
                // CurrentThread also locks on this instance; Monitor locks are reentrant, so the
                // nested lock on the same thread does not block.
                lock (this) Write(CMD_Time, string.Format("Time<{0}>", time));
                return time;
            }
            public override void SwitchDevice(DeviceBase device)
            {
                if (device == null) throw new System.ArgumentException("Device is null.");
                lock (this)
                {
                    // Set before writing, so the ignore check and the Device tag see the new
                    // device.
                    CurrentDevice = device;
                    Write(CMD_SwitchDevice, string.Format("Device<{0}>", device.Model));
                }
            }
            public override void CurrPar(ParamVal PV)
            {
                lock (this) Write(CMD_CurrPar, ParamValsToString(new ParamVal[] { PV }, null));
            }
            public override void CurrPars(ParamVal[] PVs)
            {
                lock (this) Write(CMD_CurrPars, ParamValsToString(PVs, null));
            }
            public override void ArhPar(ParamValArh PV)
            {
                lock (this) Write(CMD_ArhPar, ParamValsToString(null, new ParamValArh[] { PV }));
            }
            public override void ArhPars(ParamValArh[] PVs)
            {
                lock (this) Write(CMD_ArhPars, ParamValsToString(null, PVs));
            }
            /// <summary>
            /// Bytes are shown as hex pairs separated by spaces, e.g. {0x01, 0xAB} gives
            /// "Send&lt;01 AB&gt;". A null reply is logged as "Recv&lt;null&gt;".
            /// </summary>
            public override byte[] Protocol(byte[] send, byte[] recv)
            {
                if (send == null) throw new System.ArgumentException("Send buffer is null.");
                lock (this)
                {
                    Write(CMD_Protocol,
                        string.Format("Send<{0}>", System.BitConverter.ToString(send).Replace('-', ' ')),
                        string.Format("Recv<{0}>", recv == null ? "null" : System.BitConverter.ToString(recv).Replace('-', ' ')));
                }
                return recv;
            }

            /// <summary>
            /// Every connector passed through here is wrapped, so exchanges on it are logged.
            /// </summary>
            public override SerialTepl.IConnectorSerial FilterSerial(SerialTepl.IConnectorSerial serial)
            {
                return new VirtualSerial(this, serial);
            }

            /// <summary>
            /// All members forward to the wrapped connector; only SendArray adds logging.
            /// </summary>
            private class VirtualSerial : SerialTepl.IConnectorSerial
            {
                private Recorder owner;
                private SerialTepl.IConnectorSerial realSerial;

                public bool Connect(object ConInf)
                {
                    return realSerial.Connect(ConInf);
                }
                public void Close()
                {
                    realSerial.Close();
                }
                public bool SetConfig(object ConfigInfo)
                {
                    return realSerial.SetConfig(ConfigInfo);
                }
                public object GetConfig()
                {
                    return realSerial.GetConfig();
                }

                public bool Connected
                {
                    get
                    {
                        return realSerial.Connected;
                    }
                }
                public int BefoTime
                {
                    get
                    {
                        return realSerial.BefoTime;
                    }
                    set
                    {
                        realSerial.BefoTime = value;
                    }
                }
                public int AfteTime
                {
                    get
                    {
                        return realSerial.AfteTime;
                    }
                    set
                    {
                        realSerial.AfteTime = value;
                    }
                }
                public int MaxRepeat
                {
                    get
                    {
                        return realSerial.MaxRepeat;
                    }
                    set
                    {
                        realSerial.MaxRepeat = value;
                    }
                }
                public SerialTepl.SerialBytes InfoSendBytes
                {
                    get
                    {
                        return realSerial.InfoSendBytes;
                    }
                    set
                    {
                        realSerial.InfoSendBytes = value;
                    }
                }
                public SerialTepl.SerialBytes InfoGetBytes
                {
                    get
                    {
                        return realSerial.InfoGetBytes;
                    }
                    set
                    {
                        realSerial.InfoGetBytes = value;
                    }
                }
                public SerialTepl.FindEnd FindE
                {
                    get
                    {
                        return realSerial.FindE;
                    }
                    set
                    {
                        realSerial.FindE = value;
                    }
                }
                public bool DTR
                {
                    set
                    {
                        realSerial.DTR = value;
                    }
                }
                public bool RTS
                {
                    set
                    {
                        realSerial.RTS = value;
                    }
                }
                public ReaderTepl.EventsHistory History
                {
                    get
                    {
                        return realSerial.History;
                    }
                    set
                    {
                        realSerial.History = value;
                    }
                }

                public VirtualSerial(Recorder owner, SerialTepl.IConnectorSerial realSerial)
                {
                    this.owner = owner;
                    this.realSerial = realSerial;
                }

                /// <summary>
                /// The real exchange runs first, so the line is written after the reply arrives,
                /// and the caller gets whatever Protocol returns.
                /// </summary>
                public byte[] SendArray(byte[] OutBytes)
                {
                    return owner.Protocol(OutBytes, realSerial.SendArray(OutBytes));
                }
                public byte[] SendArray(byte[] OutBytes, object readparam)
                {
                    return owner.Protocol(OutBytes, realSerial.SendArray(OutBytes, readparam));
                }
            }
        }
    }
}
