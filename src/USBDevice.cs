/*
 * Lists the serial port names the system reports and pairs each with a device caption found
 * through a WMI query on Plug and Play entities whose caption contains "(COM", so a port can be
 * shown by a readable name.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;


namespace ZalnoVik
{
    public class USBDevice
    {
        //取得裝置資源Port及描述
        public static List<ComPort> GetSerialPorts()
        {
            var ports = new List<ComPort>() { };

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
            {
                var portnames = System.IO.Ports.SerialPort.GetPortNames();
                var ports2 = searcher.Get().Cast<ManagementBaseObject>().ToList().Select(p => p["Caption"].ToString());

                foreach (string sname in portnames)
                {
                    // Matching on the name in parentheses keeps COM1 from matching a COM10
                    // caption; with no match the description is null.
                    var portdesc = ports2.FirstOrDefault(s => s.Contains("(" + sname + ")"));
                    ports.Add(new ComPort { PortName = sname, Description = portdesc });
                }
            }

            return ports;
        }

        public class ComPort
        {
            public string PortName;
            public string Description;

            public override string ToString()
            {
                return Description;
            }
        }
    }
}
