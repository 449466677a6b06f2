/*
 * Connection settings for one PLC: PlcManager looks clients up by PlcIndex, getSiemensPLCS maps
 * SiemensType, and PlcItemParams lists the addressable items.
 */
using System.Collections.Generic;
using Com.Common;

namespace Com.Toolkit.SiemensS7
{
    public class PlcInfo
    {
        [XmlFiled]
        public int PlcIndex { get; set; }

        [XmlFiled]
        public string IpAddress { get; set; }

        [XmlFiled]
        public int Port { get; set; }

        [XmlFiled]
        public string SiemensType { get; set; }

        [XmlFiled]
        public int ConnectTimeOut { get; set; }

        [XmlListFiled]
        public List<PlcItemParam> PlcItemParams { get; set; }

    }
}
