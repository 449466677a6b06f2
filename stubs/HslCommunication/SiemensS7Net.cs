// Working replacement of HslCommunication's SiemensS7Net, written from this project's callers and the
// public S7 protocol: S7 communication over ISO-on-TCP (RFC 1006: TPKT and COTP), with the jobs
// "setup communication", "read var" and "write var" for one item each.
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace HslCommunication.Profinet.Siemens
{
    public enum SiemensPLCS
    {
        S1200,
        S300,
        S400,
        S1500,
        S200Smart
    }

    public class SiemensS7Net
    {
        private readonly byte slot;     //  rack 0, the slot usual for the family
        private TcpClient tcp;
        private NetworkStream stream;
        private bool persistent;

        public int ConnectTimeOut { get; set; } = 10000;

        public string IpAddress { get; set; }

        public int Port { get; set; } = 102;

        public SiemensS7Net(SiemensPLCS plc)
        {
            slot = plc == SiemensPLCS.S300 ? (byte)2 : plc == SiemensPLCS.S400 ? (byte)3 : plc == SiemensPLCS.S200Smart ? (byte)1 : (byte)0;
        }

        //  keep one connection between calls, opened again after it broke
        public void SetPersistentConnection()
        {
            persistent = true;
        }

        public OperateResult ConnectServer()
        {
            ConnectClose();
            try
            {
                Open();
                return new OperateResult { IsSuccess = true };
            }
            catch (Exception ex)
            {
                ConnectClose();
                return new OperateResult { Message = ex.GetBaseException().Message };
            }
        }

        public OperateResult ConnectClose()
        {
            tcp?.Dispose();
            tcp = null;
            stream = null;
            return new OperateResult { IsSuccess = true };
        }

        public OperateResult<short> ReadInt16(string address)
        {
            return First(ReadInt16(address, 1));
        }

        public OperateResult<short[]> ReadInt16(string address, ushort length)
        {
            return Decode(Request(0x04, address, length * 2, []), 2, (b, i) => BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(i)));
        }

        public OperateResult<int> ReadInt32(string address)
        {
            return First(ReadInt32(address, 1));
        }

        public OperateResult<int[]> ReadInt32(string address, ushort length)
        {
            return Decode(Request(0x04, address, length * 4, []), 4, (b, i) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i)));
        }

        public OperateResult Write(string address, int[] values)
        {
            return Write(address, values.SelectMany(v => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }).ToArray());
        }

        public OperateResult Write(string address, short[] values)
        {
            return Write(address, values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray());
        }

        private OperateResult Write(string address, byte[] bytes)
        {
            int bits = bytes.Length * 8;    //  transport size 04: the length counts bits
            return Request(0x05, address, bytes.Length, [0x00, 0x04, (byte)(bits >> 8), (byte)bits, .. bytes]);
        }

        //  one read var (04) or write var (05) job for one item; a read gives the item's bytes
        private OperateResult<byte[]> Request(byte function, string address, int count, byte[] data)
        {
            // Only whole-byte addresses in a data block or in the I, Q, M and V areas match here;
            // HslCommunication also accepts bit addresses such as M100.1 and further areas, which
            // this stub answers with a failed result instead.
            Match m = Regex.Match(address ?? "", @"^(?:DB(\d+)\.|([IQMV]))(\d+)$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return new OperateResult<byte[]> { Message = "unsupported address: " + address };
            }
            string area = m.Groups[2].Value.ToUpper();
            int db = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : area == "V" ? 1 : 0;
            byte code = (byte)(area == "" || area == "V" ? 0x84 : 0x81 + "IQM".IndexOf(area));
            int bit = int.Parse(m.Groups[3].Value) * 8;
            byte[] item = [0x12, 0x0A, 0x10, 0x02, (byte)(count >> 8), (byte)count, (byte)(db >> 8), (byte)db, code, (byte)(bit >> 16), (byte)(bit >> 8), (byte)bit];
            try
            {
                if (stream == null)
                {
                    Open();
                }
                byte[] s7 = Job([function, 1, .. item], data);
                int at = 12 + (s7[6] << 8 | s7[7]);     //  data after the ack header and parameters
                if (s7[at] != 0xFF)
                {
                    return new OperateResult<byte[]> { Message = string.Format("item return code 0x{0:X2}", s7[at]) };
                }
                return new OperateResult<byte[]> { IsSuccess = true, Content = function == 0x04 ? s7[(at + 4)..(at + 4 + count)] : null };
            }
            catch (Exception ex)
            {
                ConnectClose();
                return new OperateResult<byte[]> { Message = ex.GetBaseException().Message };
            }
            finally
            {
                if (!persistent)
                {
                    ConnectClose();
                }
            }
        }

        //  TCP connect, COTP connection request and setup communication
        private void Open()
        {
            tcp = new TcpClient();
            if (!tcp.ConnectAsync(IpAddress, Port).Wait(ConnectTimeOut))
            {
                throw new TimeoutException(string.Format("connect to {0}:{1} timed out", IpAddress, Port));
            }
            stream = tcp.GetStream();
            stream.ReadTimeout = ConnectTimeOut;
            byte[] confirm = Send([0x11, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A, 0xC1, 2, 1, 0, 0xC2, 2, 1, slot]);
            if (confirm[1] != 0xD0)
            {
                throw new InvalidOperationException("unexpected answer to the connection request");
            }
            Job([0xF0, 0, 0, 1, 0, 1, 0x03, 0xC0], []);
        }

        //  one S7 job in a COTP data TPDU; gives the ack data
        private byte[] Job(byte[] parameter, byte[] data)
        {
            byte[] answer = Send([0x02, 0xF0, 0x80, 0x32, 0x01, 0, 0, 0, 1, (byte)(parameter.Length >> 8), (byte)parameter.Length,
                (byte)(data.Length >> 8), (byte)data.Length, .. parameter, .. data]);
            if (answer[1] != 0xF0 || answer[4] != 0x03 || answer[13] != 0 || answer[14] != 0)
            {
                throw new InvalidOperationException(string.Format("unexpected answer to job 0x{0:X2}", parameter[0]));
            }
            return answer[3..];
        }

        //  one TPKT out, one TPKT back
        private byte[] Send(byte[] payload)
        {
            stream.Write([3, 0, (byte)((payload.Length + 4) >> 8), (byte)(payload.Length + 4), .. payload]);
            byte[] header = new byte[4];
            stream.ReadExactly(header);
            byte[] answer = new byte[(header[2] << 8 | header[3]) - 4];
            stream.ReadExactly(answer);
            return answer;
        }

        private static OperateResult<T[]> Decode<T>(OperateResult<byte[]> read, int size, Func<byte[], int, T> value)
        {
            return new OperateResult<T[]> { IsSuccess = read.IsSuccess, Message = read.Message,
                Content = read.IsSuccess ? Enumerable.Range(0, read.Content.Length / size).Select(i => value(read.Content, i * size)).ToArray() : null };
        }

        private static OperateResult<T> First<T>(OperateResult<T[]> read)
        {
            return new OperateResult<T> { IsSuccess = read.IsSuccess, Message = read.Message, Content = read.IsSuccess ? read.Content[0] : default };
        }
    }
}
