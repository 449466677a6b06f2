/*
 * Wraps one HslCommunication SiemensS7Net connection for the PLC described by a PlcInfo, and
 * resolves each data item by its ItemName to the address stored in OpcKey. The constructor sets
 * the model, address, port, timeout and persistent mode, and ConnectServer then opens the link.
 * Reads go through converToData, which picks a read width from the item's DataType and stores each
 * result's success in the connect flag exposed as Connect. Writes accept only int or short arrays,
 * and the outcome is traced as info or error.
 */
using HslCommunication.Profinet.Siemens;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.Toolkit.SiemensS7
{
    class PlcClient : IDisposable
    {
        /// <summary>
        /// Set by ConnectServer and by every read in converToData, and cleared when the private
        /// ReadValue catches an exception. DisconnectServer leaves it unchanged.
        /// </summary>
        private bool connect;

        private PlcInfo plcInfo;        //  上下料信息

        private SiemensS7Net client;    //  plc

        #region public  方法
        public PlcInfo PlcInfo { get { return plcInfo; } }

        public bool Connect
        {
            get { return connect; }
        }

        //  构造函数创建客户端
        public PlcClient(PlcInfo info)
        {
            this.plcInfo = info;
            SiemensPLCS plcs = getSiemensPLCS(info.SiemensType);
            client = new SiemensS7Net(plcs);    //  实例化

            client.ConnectTimeOut = info.ConnectTimeOut;     //   设置超时连接时间
            client.IpAddress = info.IpAddress;      //  设置plc的ip地址
            client.Port = info.Port;    //  设置plc的端口号

            // The constructor never calls ConnectServer, so Connect stays false until
            // ConnectServer has run.
            client.SetPersistentConnection();   //  设置长连接
        }

        //  连接plc
        public bool ConnectServer()
        {
            try
            {
                // PlcManager.ReConnect also calls this method, so persistent mode is set again
                // before each attempt.
                client.SetPersistentConnection();   //  设置长连接
                var result = client.ConnectServer();    //  连接服务器

                if (!result.IsSuccess)  //   连接失败
                {
                    System.Diagnostics.Trace.Write(string.Format("连接plc服务失败,索引：{0} 地址：{1} 原因：{2}",
                        this.plcInfo.PlcIndex, this.plcInfo.IpAddress, result.Message), "error");
                }
                this.connect = result.IsSuccess;
                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write(string.Format("连接plc服务异常,索引：{0} 地址：{1} 原因：{2}",
                        this.plcInfo.PlcIndex, this.plcInfo.IpAddress, ex.Message), "error");
                // An exception returns false without touching connect, so Connect keeps the value
                // it had before this attempt.
                return false;
            }
        }
        //  断开连接
        public bool DisconnectServer()
        {
            try
            {
                // A null client counts as already closed and returns true. connect is not cleared
                // here, so Connect can still read true after a successful close.
                if (client != null)
                {
                    var result = client.ConnectClose();
                    if (!result.IsSuccess)
                    {
                        System.Diagnostics.Trace.Write(string.Format("断开连接oml_plc服务失败,索引：{0} 地址：{1} 原因：{2} ",
                            this.plcInfo.PlcIndex, this.plcInfo.IpAddress, result.Message), "error");
                    }
                    return result.IsSuccess;
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write(string.Format("断开连接oml_plc服务异常,索引：{0} 地址：{1} 原因：{2} ",
                    this.plcInfo.PlcIndex, this.plcInfo.IpAddress, ex.Message), "error");
                return false;
            }
        }
        //  供外部调用的方法
        public bool Write<T>(string itemName, T[] data)
        {
            HslCommunication.OperateResult write = null;
            try
            {
                // First throws if no item has this name, and the catch below turns that into a
                // failed result, so an unknown item returns false instead of throwing. Items are
                // matched by name only; OperateType is not checked.
                string address = plcInfo.PlcItemParams.First(x => x.ItemName == itemName).OpcKey;
                // The element type is compared by full name. T = int sends data as int[] and T =
                // short sends it as short[], while T = long or ushort gets a failure result
                // without touching the PLC.
                if (typeof(T).FullName == "System.Int32")
                {
                    write = client.Write(address, data as int[]);
                }
                else if (typeof(T).FullName == "System.Int16")
                {
                    write = client.Write(address, data as short[]);
                }
                else
                {
                    write = new HslCommunication.OperateResult();
                    write.IsSuccess = false;
                    write.Message = string.Format("不支持的数据类型{0}", typeof(T).FullName);
                }
            }
            catch (Exception ex)
            {
                write = new HslCommunication.OperateResult();
                write.IsSuccess = false;
                write.Message = ex.Message;
            }
            finally
            {
                // Runs on every path, so each write attempt leaves a trace entry. On success the
                // values are rendered by IntToString, so {5, 9} is logged as 5|9.
                string msg = write.IsSuccess ? string.Format("plcindex:{0} 数据项名称:{1} 数据写入成功,数据内容：" +
                    "{2}", plcInfo.PlcIndex, itemName, IntToString(data)) :
                    string.Format("plcindex:{0} 数据项名称:{1} 数据写入失败,原因：{2}",
                    this.plcInfo.PlcIndex, itemName, write.Message);
                System.Diagnostics.Trace.Write(msg, write.IsSuccess ? "info" : "error");
            }
            return write.IsSuccess;
        }
        //  读取实时数据
        public int[] ReadValue(string itemName)
        {
            // Unlike ReadValues, this reads any configured item regardless of OperateType. It
            // calls converToData directly, so exceptions from the read reach the caller and do not
            // clear connect.
            var param = this.plcInfo.PlcItemParams.FirstOrDefault(x => x.ItemName == itemName);
            if (param == null)
            {
                System.Diagnostics.Trace.Write(string.Format("oml配置文件中不存在【{0}】的数据项", itemName), "error");
                // null stands for both an unknown name and a failed read from converToData.
                return null;
            }
            else
            {
                return converToData(param);
            }
        }
        //  读取全部实时数据
        public Dictionary<string, int[]> ReadValues()
        {
            Dictionary<string, int[]> dic = new Dictionary<string, int[]>();
            // Only items whose OperateType contains "read" in any case are included, so
            // "ReadWrite" also qualifies. A null OperateType throws here.
            foreach (PlcItemParam item in this.plcInfo.PlcItemParams.Where(x => x.OperateType.ToLower().Contains("read")))
            {
                int[] v = ReadValue(item);
                // A failed read becomes a zero-filled array of the item's Length, so each readable
                // item still gets an entry; Length 4 gives {0,0,0,0}.
                if (v == null)
                    v = new int[item.Length];
                // Add throws if two items share an ItemName.
                dic.Add(item.ItemName, v);
            }
            return dic;
        }
        #endregion

        #region private 方法
        /// <summary>
        /// Catches exceptions from converToData, clears connect, logs them and returns null.
        /// Failures that come back as unsuccessful results are logged inside converToData instead.
        /// </summary>
        private int[] ReadValue(PlcItemParam param)
        {
            string msg = string.Empty;
            int[] datas = null;
            try
            {
                datas = converToData(param);
            }
            catch (Exception ex)
            {
                this.connect = false;
                msg = ex.Message;
            }
            finally
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    msg = string.Format("plcindex:{0} 数据项名称:{1} 数据读取失败,原因：{2}",
                    this.plcInfo.PlcIndex, param.ItemName, msg);
                    System.Diagnostics.Trace.Write(msg, "error");
                }
                msg = string.Empty;
            }
            return datas;
        }
        //  data转换函数
        private int[] converToData(PlcItemParam param)
        {
            int[] datas = null; //  返回值
            // DataType is lower-cased before matching, so "Short[]" and "short[]" select the same
            // case. A null DataType throws.
            string datatype = param.DataType.ToLower();
            switch (datatype)
            {
                // Single values are wrapped in one-element arrays, so every case returns int[].
                case "short":
                    var read_short = client.ReadInt16(param.OpcKey);
                    if (read_short.IsSuccess)
                        datas = new int[1] { read_short.Content };
                    else
                        System.Diagnostics.Trace.Write(read_short.Message, "error");

                    // Every case writes its read result into connect, so one failed read marks the
                    // PLC disconnected until the next successful read or ConnectServer.
                    connect = read_short.IsSuccess;
                    break;
                case "short[]":
                    // Length is cast to ushort without a range check, so 70000 wraps to 4464 and
                    // -1 to 65535.
                    var read_shorts = client.ReadInt16(param.OpcKey, (ushort)param.Length);

                    if (read_shorts.IsSuccess)
                        datas = read_shorts.Content.Select(x => (int)x).ToArray();
                    else
                        System.Diagnostics.Trace.Write(string.Format("converToData.client.ReadInt16,opcKey: {0} length: {1} msg:{2}",
                            param.OpcKey, param.Length, read_shorts.Message), "error");

                    connect = read_shorts.IsSuccess;
                    break;
                case "int":
                    var read_int = client.ReadInt32(param.OpcKey);
                    if (read_int.IsSuccess)
                        datas = new int[1] { read_int.Content };
                    else
                        System.Diagnostics.Trace.Write(read_int.Message, "error");
                    connect = read_int.IsSuccess;
                    break;
                case "int[]":
                    var read_ints = client.ReadInt32(param.OpcKey, (ushort)param.Length);
                    if (read_ints.IsSuccess)
                        datas = read_ints.Content;
                    else
                        System.Diagnostics.Trace.Write(read_ints.Message, "error");
                    connect = read_ints.IsSuccess;
                    break;
                // Any unlisted DataType is read like short[] using Length.
                default:
                    var read_other = client.ReadInt16(param.OpcKey, (ushort)param.Length);
                    if (read_other.IsSuccess)
                        datas = read_other.Content.Select(x => (int)x).ToArray();
                    else
                        System.Diagnostics.Trace.Write(read_other.Message, "error");
                    connect = read_other.IsSuccess;
                    break;
            }
            return datas;
        }

        //  数据转成字符串
        internal string IntToString(object data)
        {
            string msg = string.Empty;          //  参数
            if (data == null) return msg;       //  为空返回
            //  获取数组
            object[] datas = null;
            // Arrays such as int[] or short[] have Array as their BaseType. Any other object is
            // treated as a single value.
            if (data.GetType().BaseType == typeof(Array))
            {
                Array newData = (Array)data;
                if (newData != null)
                {
                    datas = new object[newData.Length];
                    newData.CopyTo(datas, 0);
                }
            }
            else   //  非数组
            {
                datas = new object[1];
                datas[0] = data;
            }

            foreach (object item in datas)
            {
                // Each value gets a trailing separator, so {3, 7} builds "3|7|" and the last
                // separator is trimmed below. A null element throws here.
                msg += item.ToString() + "|";
            }

            // An empty array leaves msg empty and returns an empty string.
            return !string.IsNullOrEmpty(msg) ? msg.Substring(0, msg.Length - 1) : string.Empty;
        }

        private SiemensPLCS getSiemensPLCS(string SiemensType)
        {
            // S1500 is used for null or any string not matched exactly, because the switch is
            // case-sensitive.
            SiemensPLCS plcs = SiemensPLCS.S1500;
            switch (SiemensType)
            {
                case "S1200":
                    plcs = SiemensPLCS.S1200;
                    break;
                case "S300":
                    plcs = SiemensPLCS.S300;
                    break;
                case "S400":
                    plcs = SiemensPLCS.S400;
                    break;
                case "S1500":
                    plcs = SiemensPLCS.S1500;
                    break;
                case "S200Smart":
                    plcs = SiemensPLCS.S200Smart;
                    break;
                default:
                    break;
            }
            return plcs;
        }

        #endregion

        #region IDisposable Support
        /// <summary>
        /// A second Dispose call does nothing.
        /// </summary>
        private bool disposedValue = false; // 要检测冗余调用

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (client != null)
                    {
                        // Only a Dispose() call reaches this close, and connect is not updated.
                        this.client.ConnectClose();
                    }
                }

                disposedValue = true;
            }
        }

        // 添加此代码以正确实现可处置模式。
        public void Dispose()
        {
            // 请勿更改此代码。将清理代码放入以上 Dispose(bool disposing) 中。
            Dispose(true);
        }
        #endregion
    }
}
