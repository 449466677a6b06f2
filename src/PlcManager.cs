/*
 * Keeps a process-wide list of PlcClient objects, reached through the Instance created on first
 * access, and routes each call by PlcIndex to the first client with that index. AddClinet creates
 * and connects a client and ReConnect retries a stored one. The read, write and status methods
 * delegate to the matching client and return false or null when none matches. ReadAllValues merges
 * every client's readable items into one dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.Toolkit.SiemensS7
{
    public class PlcManager
    {
        private List<PlcClient> clients;
        private static PlcManager _instance = null;
        public static PlcManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PlcManager();
                }
                return _instance;
            }
        }

        internal PlcManager()
        {
            clients = new List<PlcClient>();
        }

        //  添加并连接一个数控系统客户端
        public bool AddClinet(PlcInfo info)
        {
            bool b = false;
            try
            {
                PlcClient c = new PlcClient(info);
                // The client is stored before connecting, so it stays in the list if the first
                // connect fails and ReConnect can retry it later. Adding the same PlcIndex twice
                // keeps both, but lookups find only the first.
                clients.Add(c);
                b = c.ConnectServer();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write(string.Format("连接OML服务[{0}]异常，原因：{1}", info.IpAddress, ex.Message), "error");
            }
            return b;
        }

        //  重新连接
        public bool ReConnect(int plcIndex)
        {
            bool b = false;
            try
            {
                PlcClient client = getOpcClient(plcIndex);
                if (client == null) return b;
                b = client.ConnectServer();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write(string.Format("连接plc[{0}]服务异常，原因：{1}", plcIndex, ex.Message), "error");
            }
            return b;
        }

        #region 数据读取和写入
        //  获取单个客户端的实时数据
        public bool ReadValue(int plcIndex, string itemName, out int[] datas)
        {
            bool b = false;
            PlcClient client = getOpcClient(plcIndex);
            datas = null;
            if (client != null)
            {
                datas = client.ReadValue(itemName);
                // false covers both an unknown item name and a failed read.
                b = datas != null;
            }
            return b;
        }

        //  获取所有上客户端实时数据
        public Dictionary<string, int[]> ReadAllValues()
        {
            Dictionary<string, int[]> dicAllData = new Dictionary<string, int[]>();
            foreach (PlcClient client in clients)
            {
                Dictionary<string, int[]> dicData = client.ReadValues();
                foreach (string key in dicData.Keys)
                {
                    // Item names must be unique across all PLCs, because a name repeated on two
                    // clients makes Add throw.
                    dicAllData.Add(key, dicData[key]);
                }
            }
            return dicAllData;
        }

        //  向plc写数据
        public bool WriteValue<T>(int plcIndex, string itemName, T[] datas)
        {
            bool b = false;
            PlcClient client = getOpcClient(plcIndex);
            if (client != null)
            {
                b = client.Write(itemName, datas);
            }
            return b;
        }
        #endregion

        //  获取连接状态
        public bool GetOpcConnect(int plcIndex)
        {
            bool b = false;
            PlcClient client = getOpcClient(plcIndex);
            if (client != null)
            {
                // Returns the last recorded state from ConnectServer or a read, not a live check.
                b = client.Connect;
            }
            else
            {
                System.Diagnostics.Trace.Write(string.Format("不存在索引为{0}的plc", plcIndex), "error");

            }
            return b;
        }

        //  依据index查找plc客户端
        private PlcClient getOpcClient(int plcIndex)
        {
            // Returns the earliest added client with this index, or null when none matches.
            return clients.Where(c => c.PlcInfo.PlcIndex == plcIndex).FirstOrDefault();
        }
    }
}
