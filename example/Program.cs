// Example host program: fills one PlcInfo in code and calls the library's jobs on the controller
// whose IP address and port are its arguments, e.g. the stand-in controller in stubs/PlcStandIn.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Com.Toolkit.SiemensS7;

Trace.Listeners.Add(new LineTraceListener());   //  the library's log lines
PlcInfo info = new PlcInfo
{
    PlcIndex = 1,
    IpAddress = args[0],
    Port = int.Parse(args[1]),
    SiemensType = "S1200",
    ConnectTimeOut = 3000,
    PlcItemParams = new List<PlcItemParam>
    {
        new PlcItemParam { PlcIndex = 1, ItemName = "Speed", OpcKey = "DB1.0", OperateType = "ReadWrite", DataType = "short", Length = 1 },
        new PlcItemParam { PlcIndex = 1, ItemName = "Counts", OpcKey = "DB1.2", OperateType = "ReadWrite", DataType = "int[]", Length = 3 },
        new PlcItemParam { PlcIndex = 1, ItemName = "Command", OpcKey = "M10", OperateType = "Write", DataType = "short[]", Length = 2 },
    }
};
PlcManager manager = PlcManager.Instance;
Console.WriteLine("AddClinet: " + manager.AddClinet(info));
Console.WriteLine("WriteValue Speed: " + manager.WriteValue(1, "Speed", new short[] { 1500 }));
Console.WriteLine("WriteValue Counts: " + manager.WriteValue(1, "Counts", new int[] { 7, -8, 70000 }));
Console.WriteLine("WriteValue Command: " + manager.WriteValue(1, "Command", new short[] { 1, 2 }));
bool read = manager.ReadValue(1, "Speed", out int[] speed);
Console.WriteLine("ReadValue Speed: " + read + " " + string.Join("|", speed ?? new int[0]));
foreach (KeyValuePair<string, int[]> pair in manager.ReadAllValues())
{
    Console.WriteLine("ReadAllValues " + pair.Key + ": " + string.Join("|", pair.Value));
}
Console.WriteLine("GetOpcConnect: " + manager.GetOpcConnect(1));

//  one line for each log entry
class LineTraceListener : ConsoleTraceListener
{
    public override void Write(string message, string category)
    {
        WriteLine(message, category);
    }
}
