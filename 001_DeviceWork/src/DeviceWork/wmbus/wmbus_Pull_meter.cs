using System;
using System.Collections.Generic;

namespace DeviceWork.wmbus
{
    public class wmbus_Pull_meter:wmbus_Pull
    {
       public wmbus_Pull_meter()
       {
           SetCurrentAddres = "CurrNode";
           GetListParametr = "NodesList";
       }

    protected override List<RemoutDeviceInfo> ParseList(string listremoutedevice, string addr)
        {
            List<RemoutDeviceInfo> pulllist = new List<RemoutDeviceInfo>();
            string[] lines = listremoutedevice.Split("\r\n".ToCharArray());
            foreach (string s in lines)
            {
                if (s != "")
                {
                    string[] ss = s.Split(new char[] { ' ' });
                    try
                    {
                        RemoutDeviceInfo rdi = null;
                        if (ss.Length == 2)
                        {
                            rdi = new RemoutDeviceInfo { Addres = ss[0], LevelSignal = int.Parse(ss[1]), ParentDeviceAdress = addr};
                        }
                        if (ss.Length >= 3)
                        {
                            rdi = new RemoutDeviceInfo { Addres = ss[0], LevelSignal = int.Parse(ss[1]), ParentDeviceAdress = addr, CountPack = int.Parse(ss[2]) };
                        }
                        if (rdi != null)
                            pulllist.Add(rdi);
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            return pulllist;
        }
    }
}
