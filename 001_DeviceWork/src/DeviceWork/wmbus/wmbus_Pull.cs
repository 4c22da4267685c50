/*
 * Polls a set of receivers on a background thread. For each receiver marked needRead, it asks
 * wmdevice for the receiver's device list, and when the quality is 192 it stores the parsed list
 * as that receiver's entry in pull. After polling, it merges all lists into an address map that
 * keeps the strongest signal for each remote device. The caller must fill pull and set wmdevice
 * before starting, and reads results through the callback and AdrRemote_RemDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DeviceWork.wmbus
{
    public class wmbus_Pull
    {
        #region Perimetrsc
        /// <summary>
        /// Runs the parameterless RefreshPull. A new thread is created on every call to the
        /// EventHandler overload.
        /// </summary>
        protected Thread readthread;
        protected EventHandler callreaded;
        // остановка опроса (Thread.Abort на этой платформе нет)
        protected volatile bool stopping;
        public DeviceBase wmdevice;

        /// <summary>
        /// Parameter names passed to wmdevice. The first selects a remote device on a receiver
        /// (wmbus_spreader uses it), and the second asks a receiver for its device list; subclasses
        /// replace both.
        /// </summary>
        public string SetCurrentAddress = "SetCurr";
        protected string GetListParametr = "GetList";

        //   обратная  реализация
        public Dictionary<string, RemoteDeviceInfo> AdrRemote_RemDevice = new Dictionary<string, RemoteDeviceInfo>();
        public EventHandler ErrorSender = null;
        #endregion
        #region read read
        protected void StopRead(Object p1, Object p2)
        {
            try { stopping = true; }
            catch (Exception) { }
        }

        /// <summary>
        /// Stores the callback, clears stopping and starts the thread. The returned handler sets
        /// stopping, which the loop checks before each receiver and after each pass.
        /// </summary>
        public EventHandler RefreshPull(EventHandler call)
        {
            callreaded = call;
            stopping = false;
            readthread = new Thread(RefreshPull);
            readthread.Start();
            return this.StopRead;
        }

        public void RefreshPull()
        {
                try
                // обнвляем  уровни  сигналов
                {
                    // Addresses of receivers with needRead set, captured once before the passes
                    // begin.
                    List<string> devicelist = new List<string>(pull.Keys.Count);
                    devicelist.AddRange(pull.Keys.Where(receiverDeviceInfo => receiverDeviceInfo.needRead).Select(receiverDeviceInfo => receiverDeviceInfo.Address));
                    // The do-while always makes at least one pass, so an NN of 0 or 1 gives one
                    // pass and an NN of 3 gives three.
                    int ii = 0;
                    do
                    {
                        foreach (string address in devicelist)
                        {
                            if (stopping) break;
                            ReceiverDeviceInfo rq = pull.Keys.First(d => d.Address == address);
                            // The old list is cleared before the request, so a receiver that
                            // answers with a quality other than 192, or whose text fails to parse,
                            // ends up with an empty list.
                            pull[rq].Clear();
                            ParametrValue parametrValue = wmdevice.GetCurrPar(address, GetListParametr, "", "", "");
                            rq.Qualit = parametrValue.Qualit;

                            if (parametrValue.Qualit == 192)
                            {
                                List<RemoteDeviceInfo> rdi = ParseList(parametrValue.Value.ToString(), address);
                                if (rdi != null)
                                    pull[rq] = rdi;
                            }

                            // The callback receives this and a ReceiverDeviceReadArg after each
                            // receiver, and null as args once polling ends.
                            if (callreaded != null)
                            {
                                ReceiverDeviceReadArg arg = new ReceiverDeviceReadArg() {Receiver = rq};
                                callreaded(this, arg);
                            }
                        }
                        ii++;
                    } while (ii < NN && !stopping);
                }
                catch (ThreadAbortException)
                { }
                finally {
                    // Runs after a stop as well, so the address map reflects whatever lists the
                    // passes gathered.
                    CreateRealitation();
                    if (callreaded != null)
                        callreaded(this, null);

                }
            
        }

        /// <summary>
        /// The base version returns null, so entries in pull stay empty unless a subclass parses
        /// the text.
        /// </summary>
        protected virtual List<RemoteDeviceInfo> ParseList(string listRemoteDevices, string addr)
        {
            return null;
        }

        /// <summary>
        /// Rebuilds the address map from every receiver's list. An address heard by several
        /// receivers keeps the entry with the highest LevelSignal, and on a tie the first one met.
        /// wmbus_spreader reads ParentDeviceAddress from these entries.
        /// </summary>
        public void CreateRealitation()
        {
            AdrRemote_RemDevice.Clear();
            foreach (ReceiverDeviceInfo rdev in pull.Keys)
            {
                List<RemoteDeviceInfo> l = pull[rdev];
                foreach (RemoteDeviceInfo rem in l)
                {

                    if (AdrRemote_RemDevice.ContainsKey(rem.Address))
                    {
                        if (rem.LevelSignal > AdrRemote_RemDevice[rem.Address].LevelSignal)
                            AdrRemote_RemDevice[rem.Address] = rem;
                    }
                    else
                        AdrRemote_RemDevice.Add(rem.Address, rem);
                }
            }
            
        }

        public class ReceiverDeviceReadArg : EventArgs
        {
            public ReceiverDeviceInfo Receiver { get; set; }
        }

        // таблица связей

        public Dictionary<ReceiverDeviceInfo, List<RemoteDeviceInfo>> pull = new Dictionary<ReceiverDeviceInfo, List<RemoteDeviceInfo>>();
        /// <summary>
        /// Number of polling passes that RefreshPull makes.
        /// </summary>
        public int NN = 0;

        #endregion
    }
}
