/*
 * Acts as a device that reaches remote meters through the receivers that reported them. It looks
 * up each meter address in pull.AdrRemote_RemDevice to find its receiver, selects the meter on
 * that receiver with SetCurrentAddress, and then sends the actual request to pull.wmdevice
 * addressed to the receiver. The address map must be built by CreateRealitation beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceWork.wmbus
{
    // моржно перебрасывать запросы
    public class wmbus_spreader : DeviceBase
    {
        protected wmbus_Pull pull;
        public wmbus_spreader(wmbus_Pull p)
        {
            pull = p;
        }

        /// <summary>
        /// Passes straight through to the receiver's device.
        /// </summary>
        public override int FindE(string sbIn, string sbOut)
        {
            return pull.wmdevice.FindE(sbIn, sbOut);
        }


        #region команды общего назначения



        /// <summary>
        /// Wraps one request in a one-element batch so that single reads and batch reads share the
        /// grouping path.
        /// </summary>
        public override ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5)
        {

            // переводим текущий  в набор команд
            // другими словами переводим в один GetCurrPars
            
            ParamVal a = new ParamVal { NameP1 = NameP1, NameP2 = NameP2, NameP3 = NameP3, NameP4 = NameP4, NameP5 = NameP5 };
            ParamVal[] PVs = new[] { a };
            GetCurrPars(PVs);
            return PVs[0].val;
        }

        public override void GetCurrPars(ParamVal[] PVs)
        {
            // An empty batch sends nothing.
            if (PVs.Length <= 0) return;
            // на самом деле трудная задача - элементы  нужно группировать по адресу, потом по команде
            System.Array.Sort(PVs,
                              (ParamVal p1, ParamVal p2) => ( String.Compare(p1.NameP1 , p2.NameP1)));
            
            // After sorting by NameP1, requests for the same meter sit next to each other, and
            // each run of equal addresses is collected here as one group.
            List<ParamVal> cur_list = new List<ParamVal>();
            string addrcurr = PVs[0].NameP1; 

            // Handles one group. It finds the meter's receiver in the address map (a missing
            // address throws KeyNotFoundException), selects the meter on it, and sends the group
            // as one batch. The meter address is read as decimal and its digits reused as hex, so
            // "1234" selects 0x1234 (4660).
            Action runGetCurrPars = () =>
            {
                if (cur_list.Count <= 0) return;
                string addr = pull.AdrRemote_RemDevice[cur_list[0].NameP1].ParentDeviceAddress;

                // устанавливаем  ретранслятор 
                ParametrValue selected = pull.wmdevice.NewCurrPar(addr, pull.SetCurrentAddress, string.Empty, string.Empty, string.Empty,
                    Convert.ToInt32(int.Parse(cur_list[0].NameP1).ToString(System.Globalization.CultureInfo.InvariantCulture), 16));
                // ретранслятор не переключился - счётчику достаётся его качество, а не чужие значения
                if (selected.Qualit != 192)
                {
                    // On a failed selection, each request gets a value that carries only that
                    // quality and the current time.
                    foreach (ParamVal p in cur_list) p.val = new ParametrValue { Qualit = selected.Qualit, Time = DateTime.Now };
                    cur_list.Clear();
                    return;
                }

                // The copies carry only the receiver address and NameP2. Answers are copied back
                // by index, so wmdevice must fill l[i].val in place.
                ParamVal[] l = new ParamVal[cur_list.Count];

                // набор комманд передаём целый пакетом
                for (int i = 0; i < cur_list.Count; i++) 
                    l[i] = new ParamVal { NameP1 = addr, NameP2 = cur_list[i].NameP2 };
                pull.wmdevice.GetCurrPars(l);

                // распределение ответов на ответ
                for (int i = 0; i < cur_list.Count; i++)
                    cur_list[i].val = l[i].val;
                cur_list.Clear();
            };

            // A change of address flushes the group built so far before starting the next one.
            foreach (ParamVal pv in PVs)
            {
                if (pv.NameP1 != addrcurr)
                {
                    runGetCurrPars();
                    addrcurr = pv.NameP1;
                }
                cur_list.Add(pv);
            }
            // Flushes the last group, which the loop never closes.
            runGetCurrPars();
        }

        /// <summary>
        /// Handles each request on its own. It selects the meter on its receiver, and only when the
        /// selection returns quality 192 does it forward one archive request addressed to the
        /// receiver and copy back vals. Otherwise that element's vals is left as it was.
        /// </summary>
        public override void GetArhPars(ParamValArh[] PVs)
        {
            if (PVs.Length > 0)
            {
                // на самом деле нужно группировать по счётчикам и состояниям чтобы ускорить процедуру
                // в качестве  гениратора состояний  буду использовать порядковый номер  состояния
                for (int i = 0; i < PVs.Length; i++)
                {
                    // узнаём  адрес остойчива 
                    string addrdevice = pull.AdrRemote_RemDevice[PVs[i].NameP1].ParentDeviceAddress;
                    int j = int.Parse(PVs[i].NameP1);
                    j = Convert.ToInt32(j.ToString(System.Globalization.CultureInfo.InvariantCulture), 16);
                    
                    // устанавливаем  ретранслятор 
                    // и  обращаемся  к  счётчику 
                    
                    ParametrValue parametrValue = pull.wmdevice.NewCurrPar(addrdevice, pull.SetCurrentAddress, "", "", "", j);
                    if (parametrValue.Qualit == 192)
                    {
                        ParamValArh a = new ParamValArh
                                            {
                                                NameP1 = addrdevice,
                                                NameP2 = PVs[i].NameP2,
                                                NameP3 = PVs[i].NameP3,
                                                DateStart = PVs[i].DateStart,
                                                DateEnd = PVs[i].DateEnd
                                            };
                        ParamValArh[] PVs2 = new[]{a};
                        pull.wmdevice.GetArhPars(PVs2);
                        PVs[i].vals = a.vals;
                    }

                }

            }
        }

        #endregion
        
    }
}
