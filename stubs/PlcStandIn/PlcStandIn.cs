// Stand-in for a Siemens S7 controller, not a rebuilt one: on 127.0.0.1 it serves the server side
// of the S7 subset that stubs/HslCommunication speaks (COTP connect, setup communication, read var,
// write var) over memory areas I, Q, M and DB<n> of 65,536 bytes each, all zero at start.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

var standIn = new PlcStandIn.S7StandIn(args.Length > 0 ? int.Parse(args[0]) : 102);
standIn.Start();
Console.WriteLine("S7 stand-in controller listening on 127.0.0.1:" + standIn.Port);
Thread.Sleep(Timeout.Infinite);

namespace PlcStandIn
{
    public class S7StandIn
    {
        private readonly TcpListener listener;
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private readonly Dictionary<int, byte[]> areas = new Dictionary<int, byte[]>();   //  area code << 16 | DB number

        //  port 0 takes a free port
        public S7StandIn(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        //  the port listened on, kept after Stop
        public int Port { get; private set; }

        public void Start()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        //  stops listening and closes the open connections
        public void Stop()
        {
            listener.Stop();
            lock (connections)
            {
                connections.ForEach(c => c.Dispose());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    lock (connections)
                    {
                        connections.Add(c);
                    }
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
            {
                //  stopped, also before the first accept began
            }
        }

        //  one connection, one TPKT at a time, until the client closes it or the stand-in stops
        private void Serve(TcpClient c)
        {
            try
            {
                NetworkStream stream = c.GetStream();
                byte[] header = new byte[4];
                while (stream.ReadAtLeast(header, 4, false) == 4)
                {
                    byte[] request = new byte[(header[2] << 8 | header[3]) - 4];
                    stream.ReadExactly(request);
                    byte[] answer;
                    lock (areas)
                    {
                        answer = Answer(request);
                    }
                    stream.Write([3, 0, (byte)((answer.Length + 4) >> 8), (byte)(answer.Length + 4), .. answer]);
                }
            }
            catch (Exception)
            {
                //  the connection broke
            }
            lock (connections)
            {
                connections.Remove(c);
            }
            c.Dispose();
        }

        //  the COTP connection confirm, or the S7 ack data for one job
        private byte[] Answer(byte[] request)
        {
            if (request[1] == 0xE0)
            {
                return [0x06, 0xD0, request[4], request[5], 0x00, 0x01, 0x00];
            }
            byte[] s7 = request[3..];
            int count = s7[11], at = 10 + (s7[6] << 8 | s7[7]);
            List<byte> parameter = [s7[10], s7[11]], data = [];
            if (s7[10] == 0xF0)
            {
                parameter = [0xF0, 0, 0, 1, 0, 1, 0x03, 0xC0];   //  PDU size 960
                count = 0;
            }
            for (int i = 0; i < count; i++)
            {
                int item = 12 + 12 * i;
                int length = s7[item + 4] << 8 | s7[item + 5];
                int start = (s7[item + 9] << 16 | s7[item + 10] << 8 | s7[item + 11]) >> 3;
                int key = s7[item + 8] << 16 | s7[item + 6] << 8 | s7[item + 7];
                if (!areas.TryGetValue(key, out byte[] memory))
                {
                    areas[key] = memory = new byte[65536];
                }
                bool inRange = start + length <= memory.Length;
                if (s7[10] == 0x04)
                {
                    //  return code, transport size 04 (length in bits), the bytes, a fill byte between items
                    data.AddRange(inRange ? [0xFF, 0x04, (byte)(length >> 5), (byte)(length << 3)] : [0x05, 0, 0, 0]);
                    data.AddRange(inRange ? memory[start..(start + length)] : []);
                    data.AddRange(inRange && length % 2 == 1 && i < count - 1 ? [0] : []);
                }
                else
                {
                    if (inRange)
                    {
                        Array.Copy(s7, at + 4, memory, start, length);
                    }
                    data.Add(inRange ? (byte)0xFF : (byte)0x05);
                    int bytes = (s7[at + 2] << 8 | s7[at + 3]) / (s7[at + 1] == 0x04 ? 8 : 1);
                    at += 4 + bytes + bytes % 2;
                }
            }
            return [0x02, 0xF0, 0x80, 0x32, 0x03, 0, 0, s7[4], s7[5], (byte)(parameter.Count >> 8), (byte)parameter.Count,
                (byte)(data.Count >> 8), (byte)data.Count, 0, 0, .. parameter, .. data];
        }
    }
}
