// Stand-in for the MDS AOTF drive (ZENLELIO.MTB.MicControl.MDS): lines with id, frequency range,
// frequency, power and availability taken from the MDS device's XML; setting a line stores it.
using System.Globalization;
using System.Linq;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl.MDS
{
    public class MTBRTCtrlMDSController
    {
        public MTBRTCtrlMDSController(XmlNode node)
        {
            IsControllable = bool.Parse(node.Attributes["Controllable"].Value);
            Channels = node.SelectNodes("Line").Cast<XmlNode>().Select(n => new MTBRTCtrlMDSLine(n)).ToArray();
        }

        public bool IsControllable { get; private set; }
        public MTBRTCtrlMDSLine[] Channels { get; private set; }
        public MTBAOTFControlMode ControlMode { get; private set; }

        public void SetControlMode(MTBAOTFControlMode mode)
        {
            ControlMode = mode;
        }
    }

    public class MTBRTCtrlMDSLine
    {
        public MTBRTCtrlMDSLine(XmlNode node)
        {
            MDSLineId = int.Parse(node.Attributes["MDSLineId"].Value, CultureInfo.InvariantCulture);
            MinFrequency = Read(node, "MinFrequency");
            MaxFrequency = Read(node, "MaxFrequency");
            Frequency = Read(node, "Frequency");
            Power = Read(node, "Power");
            IsAvailable = bool.Parse(node.Attributes["Available"].Value);
        }

        private static double Read(XmlNode node, string name)
        {
            return double.Parse(node.Attributes[name].Value, CultureInfo.InvariantCulture);
        }

        public int MDSLineId { get; private set; }
        public double MinFrequency { get; private set; }
        public double MaxFrequency { get; private set; }
        public double Frequency { get; private set; }
        public double Power { get; private set; }
        public bool IsAvailable { get; private set; }
        public MTBOnOff OnOff { get; private set; }

        public void SetLine(double frequency, double power, MTBOnOff onOff)
        {
            Frequency = frequency;
            Power = power;
            OnOff = onOff;
        }

        public void SetFrequency(double frequency)
        {
            Frequency = frequency;
        }

        public bool SetPower(double power)
        {
            Power = power;
            return true;
        }
    }
}
