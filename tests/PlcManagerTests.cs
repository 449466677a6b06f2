using System;
using System.Collections.Generic;
using System.Linq;
using Com.Toolkit.SiemensS7;
using PlcStandIn;
using Xunit;

namespace Com.Toolkit.SiemensS7.Tests
{
    //  each test drives a fresh manager against its own stand-in controller on loopback
    public class PlcManagerTests : IDisposable
    {
        /// <summary>
        /// Not readonly because StartAgain swaps in a new controller; Info reads its Port, so
        /// clients added earlier still reach the replacement.
        /// </summary>
        private S7StandIn controller = new S7StandIn(0);
        private readonly PlcManager manager = new PlcManager();

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an empty manager
        /// and a freshly started controller, which Dispose stops again.
        /// </summary>
        public PlcManagerTests()
        {
            controller.Start();
        }

        public void Dispose()
        {
            controller.Stop();
        }

        [Fact]
        public void AddClinet_ConnectsAndKeepsAClientThatNothingAnswered()
        {
            Assert.True(manager.AddClinet(Info(1, Item("speed", "DB1.0", "short"))));
            Assert.True(manager.ReadValue(1, "speed", out _));

            // With nothing listening, the connect fails and AddClinet reports false, yet
            // ReConnect(2) succeeds after StartAgain, so index 2 stayed registered.
            controller.Stop();
            Assert.False(manager.AddClinet(Info(2)));
            StartAgain();
            Assert.True(manager.ReConnect(2));
        }

        [Fact]
        public void ReConnect_BringsBackALostConnection()
        {
            // An index that was never added gives false rather than throwing.
            Assert.False(manager.ReConnect(9));
            manager.AddClinet(Info(1, Item("speed", "DB1.0", "short")));

            // While the controller is down, read, state query and reconnect all fail; after
            // StartAgain the same index recovers without being added again.
            controller.Stop();
            Assert.False(manager.ReadValue(1, "speed", out _));
            Assert.False(manager.GetOpcConnect(1));
            Assert.False(manager.ReConnect(1));

            StartAgain();
            Assert.True(manager.ReConnect(1));
            Assert.True(manager.GetOpcConnect(1));
            Assert.True(manager.ReadValue(1, "speed", out _));
        }

        [Fact]
        public void ReadValue_ReadsEachDataTypeAndRefusesUnknownOrFailedItems()
        {
            // Every item but far starts at DB1.0, so writing {0x00010002, -3} puts the bytes 00 01
            // 00 02 FF FF FF FD there and each item reads a prefix of them.
            manager.AddClinet(Info(1, Item("int[]", "DB1.0", "int[]", 2), Item("int", "DB1.0", "int"), Item("short", "DB1.0", "short"),
                Item("short[]", "DB1.0", "short[]", 2), Item("word", "DB1.0", "word", 3), Item("far", "DB1.65535", "int")));
            manager.WriteValue(1, "int[]", new[] { 0x00010002, -3 });

            int[] datas;
            Assert.True(manager.ReadValue(1, "int[]", out datas));
            Assert.Equal(new[] { 0x00010002, -3 }, datas);
            Assert.True(manager.ReadValue(1, "int", out datas));
            Assert.Equal(new[] { 0x00010002 }, datas);
            // short reads 00 01 as 1, widened into the int[] that ReadValue hands out for every
            // type.
            Assert.True(manager.ReadValue(1, "short", out datas));
            Assert.Equal(new[] { 1 }, datas);
            Assert.True(manager.ReadValue(1, "short[]", out datas));
            Assert.Equal(new[] { 1, 2 }, datas);
            // word with length 3 reads three 16-bit values, and FF FF comes back as -1, so they
            // are taken as signed.
            Assert.True(manager.ReadValue(1, "word", out datas));
            Assert.Equal(new[] { 1, 2, -1 }, datas);

            // An unknown index or item name is refused; far starts at byte 65535 and its read
            // fails at the controller, which also gives false and leaves datas null.
            Assert.False(manager.ReadValue(9, "int", out datas));
            Assert.False(manager.ReadValue(1, "missing", out datas));
            Assert.False(manager.ReadValue(1, "far", out datas));
            Assert.Null(datas);
        }

        [Fact]
        public void ReadAllValues_PoolsReadItemsOfAllControllersWithZerosForFailedReads()
        {
            // command is Write only and stays out of ReadAllValues, while Read and the lower-case
            // read of b both count; both clients reach the same controller but use different data
            // blocks.
            manager.AddClinet(Info(1, Item("a", "DB2.0", "short"), Item("command", "M0", "short", 1, "Write"),
                Item("far", "DB2.65535", "int[]", 2, "Read")));
            manager.AddClinet(Info(2, Item("b", "DB3.0", "int", 1, "read")));
            manager.WriteValue(1, "a", new short[] { 5 });
            manager.WriteValue(2, "b", new[] { 6 });

            Dictionary<string, int[]> all = manager.ReadAllValues();

            // Keys follow the order of clients, then items; the failed far read still gets an
            // entry of Length zeros, here two.
            Assert.Equal(new[] { "a", "far", "b" }, all.Keys);
            Assert.Equal(new[] { 5 }, all["a"]);
            Assert.Equal(new[] { 0, 0 }, all["far"]);
            Assert.Equal(new[] { 6 }, all["b"]);
        }

        [Fact]
        public void WriteValue_SendsIntsAndShortsOnly()
        {
            manager.AddClinet(Info(1, Item("pair", "DB1.0", "int"), Item("halves", "DB1.0", "short[]", 2)));
            int[] datas;

            // 0x00030004 goes out big-endian as 00 03 00 04, which halves splits into 3 and 4.
            Assert.True(manager.WriteValue(1, "pair", new[] { 0x00030004 }));
            Assert.True(manager.ReadValue(1, "halves", out datas));
            Assert.Equal(new[] { 3, 4 }, datas);

            // The shorts -1 and 2 give FF FF 00 02, which pair reads as 0xFFFF0002 = -65534.
            Assert.True(manager.WriteValue(1, "halves", new short[] { -1, 2 }));
            Assert.True(manager.ReadValue(1, "pair", out datas));
            Assert.Equal(new[] { -65534 }, datas);

            // A long[], an unknown item and an unknown index are all refused, and the final read
            // shows none of them changed the memory.
            Assert.False(manager.WriteValue(1, "pair", new long[] { 7 }));
            Assert.False(manager.WriteValue(1, "missing", new[] { 7 }));
            Assert.False(manager.WriteValue(9, "pair", new[] { 7 }));
            manager.ReadValue(1, "pair", out datas);
            Assert.Equal(new[] { -65534 }, datas);
        }

        [Fact]
        public void GetOpcConnect_GivesTheLastConnectOrReadOutcome()
        {
            manager.AddClinet(Info(1, Item("a", "DB1.0", "short"), Item("far", "DB1.65535", "short")));
            Assert.True(manager.GetOpcConnect(1));
            Assert.False(manager.GetOpcConnect(9));

            // The state follows the last read: a failed read turns it false and the next good read
            // turns it true again.
            manager.ReadValue(1, "far", out _);
            Assert.False(manager.GetOpcConnect(1));
            manager.ReadValue(1, "a", out _);
            Assert.True(manager.GetOpcConnect(1));
        }

        //  a new stand-in controller on the port of the stopped one
        private void StartAgain()
        {
            controller = new S7StandIn(controller.Port);
            controller.Start();
        }

        private PlcInfo Info(int plcIndex, params PlcItemParam[] items)
        {
            return new PlcInfo { PlcIndex = plcIndex, IpAddress = "127.0.0.1", Port = controller.Port, SiemensType = "S1500",
                ConnectTimeOut = 2000, PlcItemParams = items.ToList() };
        }

        private static PlcItemParam Item(string itemName, string opcKey, string dataType, int length = 1, string operateType = "ReadWrite")
        {
            return new PlcItemParam { ItemName = itemName, OpcKey = opcKey, DataType = dataType, Length = length, OperateType = operateType };
        }
    }
}
