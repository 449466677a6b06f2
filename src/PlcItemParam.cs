/*
 * One PLC data item. ItemName is the lookup key, OpcKey is the address passed to reads and writes,
 * DataType and Length set the read width, and OperateType filters ReadValues.
 */
namespace Com.Toolkit.SiemensS7
{
    public class PlcItemParam
    {
        [Com.Common.XmlFiled]
        public int PlcIndex { get; set; }
        [Com.Common.XmlFiled]
        public string ItemName { get; set; }
        [Com.Common.XmlFiled]
        public string OpcKey { get; set; }
        [Com.Common.XmlFiled]
        public string OperateType { get; set; }
        [Com.Common.XmlFiled]
        public string DataType { get; set; }
        [Com.Common.XmlFiled]
        public int Length { get; set; }
        public int[] Data { get; set; }
    }
}
