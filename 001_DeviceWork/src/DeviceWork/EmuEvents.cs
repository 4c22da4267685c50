/*
 * Supplies the emulator's hook points through one lazily created, process-wide EmuEvents instance
 * whose virtual methods sleep, pass values through or do nothing until a subclass overrides them.
 * Per-thread state lives in a dictionary keyed by whatever the ThreadId delegate returns, and each
 * entry holds that thread's selected device. ThreadId must be assigned before CurrentThread or
 * CurrentDevice is used.
 */
namespace DeviceWork
{
    public static partial class Emulator
    {
        private static EmuEvents events;
        /// <summary>
        /// A get creates a default instance when none is set, so assigning null makes the next get
        /// build a fresh one.
        /// </summary>
        public static EmuEvents Events
        {
            get
            {
                if (events == null) events = new EmuEvents();
                return events;
            }
            set
            {
                events = value;
            }
        }

        public class EmuEvents
        {
            /// <summary>
            /// Tags for each hook kind; Recorder writes them at the start of each log line.
            /// </summary>
            protected const string CMD_Time = "get_time";
            protected const string CMD_SwitchDevice = "switch_device";
            protected const string CMD_CurrPar = "get_value";
            protected const string CMD_CurrPars = "get_values";
            protected const string CMD_ArhPar = "get_arhive";
            protected const string CMD_ArhPars = "get_archives";
            protected const string CMD_Protocol = "proto_stream";

            public delegate int ThreadIdExtractor();
            /// <summary>
            /// Null in the base class, so CurrentThread throws until a subclass assigns it.
            /// </summary>
            protected ThreadIdExtractor ThreadId;
            public virtual void Sleep(int ms)
            {
                System.Threading.Thread.Sleep(ms);
            }
            public virtual System.DateTime Time(System.DateTime dt)
            {
                return dt;
            }
            public virtual void SwitchDevice(DeviceBase device)
            {
            }
            public virtual void CurrPar(ParamVal PV)
            {
            }
            public virtual void CurrPars(ParamVal[] PVs)
            {
            }
            public virtual void ArhPar(ParamValArh PV)
            {
            }
            public virtual void ArhPars(ParamValArh[] PVs)
            {
            }
            public virtual byte[] Protocol(byte[] send, byte[] recv)
            {
                return recv;
            }

            public virtual SerialTepl.IConnectorSerial FilterSerial(SerialTepl.IConnectorSerial serial)
            {
                return serial;
            }

            /// <summary>
            /// Goes through Time, so an override sees, and may replace, every reading made through
            /// this property.
            /// </summary>
            public System.DateTime Now { get { return Time(System.DateTime.Now); } }

            /// <summary>
            /// Throws when the calling thread's entry has no device, so callers always get a
            /// non-null device.
            /// </summary>
            protected DeviceBase CheckDevice()
            {
                DeviceBase device = CurrentDevice;
                if (device == null) throw new System.InvalidOperationException("Device is null.");
                return device;
            }

            protected class ExtendedThread
            {
                public int id;
                public int lastCommand;
                public System.Threading.Thread realThread;
                public DeviceBase device;
            }


            /// <summary>
            /// Each call first drops entries whose recorded thread has ended, then finds or adds
            /// the entry for the current id. Keys are copied to an array so entries can be removed
            /// during the loop. If the extractor maps several threads to one id, the entry keeps
            /// the first real thread and is dropped once that thread ends.
            /// </summary>
            protected ExtendedThread CurrentThread
            {
                get
                {
                    if (ThreadId == null) throw new System.InvalidOperationException("ThreadIdExtractor not assigned.");
                    int id = ThreadId();
                    ExtendedThread t;
                    lock (this)
                    {
                        var keys = System.Linq.Enumerable.ToArray(threads.Keys);
                        for (int i = 0; i < keys.Length; i++) if (!threads[keys[i]].realThread.IsAlive) threads.Remove(keys[i]);
                        if (!threads.TryGetValue(id, out t))
                        {
                            t = new ExtendedThread()
                            {
                                realThread = System.Threading.Thread.CurrentThread
                            };
                            threads.Add(id, t);
                        }
                    }
                    t.id = id;
                    return t;
                }
            }

            /// <summary>
            /// Each id sees only the device set through its own entry, and a pruned entry loses its
            /// device.
            /// </summary>
            protected DeviceBase CurrentDevice
            {
                get
                {
                    return CurrentThread.device;
                }
                set
                {
                    CurrentThread.device = value;
                }
            }


            /// <summary>
            /// Guarded by lock (this) in CurrentThread.
            /// </summary>
            protected System.Collections.Generic.Dictionary<int, ExtendedThread> threads = new System.Collections.Generic.Dictionary<int, ExtendedThread>();
        }
    }
}
