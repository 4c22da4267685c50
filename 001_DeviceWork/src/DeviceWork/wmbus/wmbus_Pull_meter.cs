/*
 * Adapts the poller to a node network. It swaps in the "CurrNode" and "NodesList" parameter names
 * and parses the receiver's node list text into RemoteDeviceInfo entries tagged with the
 * receiver's address.
 */
using System;
using System.Collections.Generic;

namespace DeviceWork.wmbus
{
    public class wmbus_Pull_meter:wmbus_Pull
    {
       public wmbus_Pull_meter()
       {
           SetCurrentAddress = "CurrNode";
           GetListParametr = "NodesList";
       }

    protected override List<RemoteDeviceInfo> ParseList(string listRemoteDevices, string addr)
        {
            List<RemoteDeviceInfo> pulllist = new List<RemoteDeviceInfo>();
            // Splitting on CR and LF separately turns each CRLF into an empty entry, which the
            // check below skips.
            string[] lines = listRemoteDevices.Split("\r\n".ToCharArray());
            foreach (string s in lines)
            {
                if (s != "")
                {
                    string[] ss = s.Split(new char[] { ' ' });
                    try
                    {
                        RemoteDeviceInfo rdi = null;
                        // "1234 -70" gives Address "1234" and LevelSignal -70, with CountPack left
                        // at -1, while a third field sets CountPack. Lines with a single field are
                        // dropped, as are lines whose numbers fail int.Parse.
                        if (ss.Length == 2)
                        {
                            rdi = new RemoteDeviceInfo { Address = ss[0], LevelSignal = int.Parse(ss[1]), ParentDeviceAddress = addr};
                        }
                        if (ss.Length >= 3)
                        {
                            rdi = new RemoteDeviceInfo { Address = ss[0], LevelSignal = int.Parse(ss[1]), ParentDeviceAddress = addr, CountPack = int.Parse(ss[2]) };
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
