using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DeviceWork.wmbus
{
    public class wmbus_Pull
    {
        #region Perimetrsc
        protected Thread readthread;
        protected EventHandler callreaded;
        // остановка опроса (Thread.Abort на этой платформе нет)
        protected volatile bool stopping;
        public DeviceBase wmdevice;

        public string SetCurrentAddres = "SetCurr";
        protected string GetListParametr = "GetList";

        //   обратная  реализация
        public Dictionary<string, RemoutDeviceInfo> AdrRemout_RemDevice = new Dictionary<string, RemoutDeviceInfo>();
        public EventHandler ErrorSender = null;
        #endregion
        #region read read
        protected void StopRead(Object p1, Object p2)
        {
            try { stopping = true; }
            catch (Exception) { }
        }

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
                    List<string> devicelist = new List<string>(pull.Keys.Count);
                    devicelist.AddRange(pull.Keys.Where(receiverDeviceInfo => receiverDeviceInfo.needRead).Select(receiverDeviceInfo => receiverDeviceInfo.Address));
                    int ii = 0;
                    do
                    {
                        foreach (string addres in devicelist)
                        {
                            if (stopping) break;
                            ReceiverDeviceInfo rq = pull.Keys.First(d => d.Address == addres);
                            pull[rq].Clear();
                            ParametrValue parametrValue = wmdevice.GetCurrPar(addres, GetListParametr, "", "", "");
                            rq.Qualit = parametrValue.Qualit;

                            if (parametrValue.Qualit == 192)
                            {
                                List<RemoutDeviceInfo> rdi = ParseList(parametrValue.Value.ToString(), addres);
                                if (rdi != null)
                                    pull[rq] = rdi;
                            }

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
                    CreateRealitation();
                    if (callreaded != null)
                        callreaded(this, null);

                }
            
        }

        protected virtual List<RemoutDeviceInfo> ParseList(string listremoutedevice, string addr)
        {
            return null;
        }

        public void CreateRealitation()
        {
            AdrRemout_RemDevice.Clear();
            foreach (ReceiverDeviceInfo rdev in pull.Keys)
            {
                List<RemoutDeviceInfo> l = pull[rdev];
                foreach (RemoutDeviceInfo rem in l)
                {

                    if (AdrRemout_RemDevice.ContainsKey(rem.Addres))
                    {
                        if (rem.LevelSignal > AdrRemout_RemDevice[rem.Addres].LevelSignal)
                            AdrRemout_RemDevice[rem.Addres] = rem;
                    }
                    else
                        AdrRemout_RemDevice.Add(rem.Addres, rem);
                }
            }
            
        }

        public class ReceiverDeviceReadArg : EventArgs
        {
            public ReceiverDeviceInfo Receiver { get; set; }
        }

        // таблица связей

        public Dictionary<ReceiverDeviceInfo, List<RemoutDeviceInfo>> pull = new Dictionary<ReceiverDeviceInfo, List<RemoutDeviceInfo>>();
        public int NN = 0;

        #endregion
    }
}
