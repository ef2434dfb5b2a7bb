// Stand-in for the calibration-file service (CZDataCalibrationLib): connects through the CAN port
// to the node at CanAddress and lists and reads that node's files.
using System.Collections.Generic;
using System.Linq;
using CZCANSRVLib;

namespace CZDataCalibrationLib
{
    public class DataCalibration
    {
        private Can29Node m_Node;
        private IEnumerator<string> m_Names;

        public CanPort Port { get; set; }
        public int ProcID { get; set; }
        public short SourceAddr { get; set; }
        public string IniPath { get; set; }
        public short CanAddress { get; set; }

        public bool Connect(bool readDirectory, out string info)
        {
            m_Node = Port != null ? Port.GetNode(CanAddress) : null;
            info = m_Node == null ? "no CAN29 node at address " + CanAddress : string.Empty;
            return m_Node != null;
        }

        public bool GetFirstFilename(out string filename)
        {
            m_Names = m_Node.Files.Keys.ToList().GetEnumerator();
            return GetNextFilename(out filename);
        }

        public bool GetNextFilename(out string filename)
        {
            bool found = m_Names.MoveNext();
            filename = found ? m_Names.Current : null;
            return found;
        }

        public void GetFile(string filename, out int size, out object data, out int headerLength)
        {
            Can29File file = m_Node.Files[filename];
            data = file.Data;
            size = file.Data.Length;
            headerLength = file.Header.Length;
        }
    }
}
