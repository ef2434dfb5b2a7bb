// Stand-in for the CAN server (CZCANSRVLib): a port holding simulated CAN29 nodes by node address.
// A node holds what a caller puts into it: FPGA register bytes, descriptor fields, files, firmware
// strings and monitor-diode readings. Nothing here is the real server.
using System;
using System.Collections.Generic;

namespace CZCANSRVLib
{
    public class CanPort
    {
        private readonly Dictionary<short, Can29Node> m_Nodes = new Dictionary<short, Can29Node>();

        /// <summary>Adds (or returns) the simulated node at the given address.</summary>
        public Can29Node AddNode(short address)
        {
            if (!m_Nodes.ContainsKey(address))
                m_Nodes[address] = new Can29Node();
            return m_Nodes[address];
        }

        public Can29Node GetNode(short address)
        {
            Can29Node node;
            return m_Nodes.TryGetValue(address, out node) ? node : null;
        }

        /// <summary>
        /// Only the FPGA register read (24/17/240, register address high byte first) is served: the
        /// reply is the address bytes followed by the register's bytes. No node or register, no answer.
        /// </summary>
        public bool SendReadCan29Msg(short destAddress, short sourceAddress, short command, short subCommand, short function,
                                     object data, out object response, int procId, int flags)
        {
            response = null;
            Can29Node node = GetNode(destAddress);
            byte[] args = data as byte[];
            if (node == null || args == null || args.Length != 2 || command != 24 || subCommand != 17 || function != 240)
                return false;
            byte[] value;
            if (!node.Registers.TryGetValue((ushort)((args[0] << 8) | args[1]), out value))
                return false;
            byte[] reply = new byte[2 + value.Length];
            args.CopyTo(reply, 0);
            value.CopyTo(reply, 2);
            response = reply;
            return true;
        }
    }

    /// <summary>A file in a node's calibration-file directory; an empty header marks it invalid.</summary>
    public class Can29File
    {
        public byte[] Header = new byte[0];
        public byte[] Data = new byte[0];
    }

    public class Can29Node
    {
        /// <summary>FPGA register address to the bytes it answers with.</summary>
        public readonly Dictionary<ushort, byte[]> Registers = new Dictionary<ushort, byte[]>();
        /// <summary>(descriptor, offset) to the field value.</summary>
        public readonly Dictionary<Tuple<ushort, ushort>, object> Descriptors = new Dictionary<Tuple<ushort, ushort>, object>();
        public readonly SortedDictionary<string, Can29File> Files = new SortedDictionary<string, Can29File>();
        /// <summary>Monitor-diode readings, taken one per read; the last one stays.</summary>
        public readonly Queue<int> DiodeReadings = new Queue<int>();
        public int LastDiodeReading;

        public string ApplicationName = string.Empty, ApplicationVersion = string.Empty, ApplicationDate = string.Empty;
        public string BIOSName = string.Empty, BIOSVersion = string.Empty, BIOSDate = string.Empty;
        public string CPUType = string.Empty, SerialNumber = string.Empty;

        public void SetDescriptor(ushort descriptor, ushort offset, object value)
        {
            Descriptors[Tuple.Create(descriptor, offset)] = value;
        }

        public void AddFile(string name, byte[] content)
        {
            Files[name] = new Can29File { Header = System.Text.Encoding.ASCII.GetBytes(name + "\0"), Data = content };
        }
    }
}
