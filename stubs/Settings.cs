// Stand-in for the host framework's laser-module setting classes. Copies are deep.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTLaserLineSetting
    {
        public bool HasOnOff, HasIntensity;
        private MTBOnOff m_OnOff;
        private double m_Intensity;

        public MTBOnOff OnOff { get { return m_OnOff; } set { m_OnOff = value; HasOnOff = true; } }
        public double Intensity { get { return m_Intensity; } set { m_Intensity = value; HasIntensity = true; } }

        public MTBRTLaserLineSetting Copy()
        {
            return (MTBRTLaserLineSetting)MemberwiseClone();
        }
    }

    public class MTBRTLaserShutterSetting
    {
        public MTBRTLaserShutterSetting(string id) { ID = id; }
        public string ID { get; private set; }
        public bool IsOpen { get; set; }

        public MTBRTLaserShutterSetting Copy()
        {
            return new MTBRTLaserShutterSetting(ID) { IsOpen = IsOpen };
        }
    }

    public class MTBRTLaserSetting
    {
        public MTBRTLaserSetting(string id, bool hasOnOff, MTBOnOff onOff, MTBRTLaserShutterSetting shutter)
        {
            ID = id;
            HasOnOff = hasOnOff;
            OnOff = onOff;
            HasShutter = shutter != null;
            Shutter = shutter ?? new MTBRTLaserShutterSetting(null);
        }

        public string ID { get; private set; }
        public bool HasOnOff { get; private set; }
        public MTBOnOff OnOff { get; set; }
        /// <summary>Always present; HasShutter tells whether the laser has a shutter.</summary>
        public MTBRTLaserShutterSetting Shutter { get; private set; }
        public bool HasShutter { get; private set; }
        public bool ShutterIsOpen { get { return HasShutter && Shutter.IsOpen; } }

        public MTBRTLaserSetting Copy()
        {
            return new MTBRTLaserSetting(ID, HasOnOff, OnOff, HasShutter ? Shutter.Copy() : null);
        }
    }

    /// <summary>Per beam: on/off, intensity and the AOTF channel id (0 for none).</summary>
    public class MTBRTAOTFLaserLineSetting
    {
        public string BeamID;
        public MTBOnOff OnOff { get; set; }
        public double Intensity { get; set; }
        public int AOTFChannelId { get; set; }
        public int AllocationIndex { get; set; }

        public MTBRTAOTFLaserLineSetting Copy()
        {
            return (MTBRTAOTFLaserLineSetting)MemberwiseClone();
        }
    }

    public class MTBRTAOTFChannelSetting
    {
        public int AOTFChannelId { get; set; }
        public string BeamID { get; set; }
        public MTBOnOff OnOff { get; set; }
        public double Intensity { get; set; }

        public MTBRTAOTFChannelSetting Copy()
        {
            return (MTBRTAOTFChannelSetting)MemberwiseClone();
        }
    }

    /// <summary>Blanking on/off and intensity, the beams by beam ID and the channels by position.</summary>
    public class MTBRTAOTFSetting
    {
        public MTBRTAOTFSetting() { }

        public MTBRTAOTFSetting(MTBRTAOTFSetting other)
        {
            OnOff = other.OnOff;
            Intensity = other.Intensity;
            foreach (var pair in other.LineSettings)
                LineSettings.Add(pair.Key, pair.Value.Copy());
            foreach (var pair in other.ChannelSettings)
                ChannelSettings.Add(pair.Key, pair.Value.Copy());
        }

        public MTBOnOff OnOff { get; set; }
        public double Intensity { get; set; }
        public readonly SortedList<string, MTBRTAOTFLaserLineSetting> LineSettings = new SortedList<string, MTBRTAOTFLaserLineSetting>();
        public readonly SortedList<int, MTBRTAOTFChannelSetting> ChannelSettings = new SortedList<int, MTBRTAOTFChannelSetting>();
    }

    public class MTBRTLaserModuleSetting : IMTBRTLaserModuleSetting
    {
        public MTBRTLaserModuleSetting() { }

        public MTBRTLaserModuleSetting(MTBRTLaserModuleSetting other)
        {
            CopyLinesFrom(other);
            MainShutter = other.HasMainShutter ? other.MainShutter.Copy() : null;
            foreach (var pair in other.AOTFSettings)
                AOTFSettings.Add(pair.Key, new MTBRTAOTFSetting(pair.Value));
            foreach (var pair in other.LaserSettings)
                LaserSettings.Add(pair.Key, pair.Value.Copy());
        }

        private void CopyLinesFrom(MTBRTLaserModuleSetting other)
        {
            foreach (var pair in other.LineSettings)
                LineSettings.Add(pair.Key, pair.Value.Copy());
        }

        public SortedList<string, MTBRTLaserLineSetting> LineSettings { get; } = new SortedList<string, MTBRTLaserLineSetting>();
        public SortedList<int, MTBRTAOTFSetting> AOTFSettings { get; } = new SortedList<int, MTBRTAOTFSetting>();
        public SortedList<string, MTBRTLaserSetting> LaserSettings { get; } = new SortedList<string, MTBRTLaserSetting>();
        public MTBRTLaserShutterSetting MainShutter { get; set; }
        public bool HasMainShutter { get { return MainShutter != null; } }

        public virtual IMTBRTLaserModuleSetting Clone()
        {
            return new MTBRTLaserModuleSetting(this);
        }

        public IMTBRTLaserModuleSetting CloneLineSettings()
        {
            MTBRTLaserModuleSetting copy = new MTBRTLaserModuleSetting();
            copy.CopyLinesFrom(this);
            return copy;
        }

        private MTBRTLaserLineSetting Line(string lineID)
        {
            if (!LineSettings.ContainsKey(lineID))
                LineSettings.Add(lineID, new MTBRTLaserLineSetting());
            return LineSettings[lineID];
        }

        public string[] GetLineIDs()
        {
            return LineSettings.Keys.ToArray();
        }

        public bool GetLineOnOff(string lineID, out MTBOnOff onOff)
        {
            MTBRTLaserLineSetting line;
            bool present = LineSettings.TryGetValue(lineID, out line) && line.HasOnOff;
            onOff = present ? line.OnOff : MTBOnOff.MTBOff;
            return present;
        }

        public bool GetLineIntensity(string lineID, out double intensity)
        {
            MTBRTLaserLineSetting line;
            bool present = LineSettings.TryGetValue(lineID, out line) && line.HasIntensity;
            intensity = present ? line.Intensity : 0.0;
            return present;
        }

        public void SetLineOnOff(string lineID, MTBOnOff onOff)
        {
            Line(lineID).OnOff = onOff;
        }

        public void SetLineIntensity(string lineID, double intensity)
        {
            Line(lineID).Intensity = intensity;
        }

        /// <summary>The request becomes "all given lines off".</summary>
        public void Reset(string[] lineIDs)
        {
            LineSettings.Clear();
            foreach (string lineID in lineIDs)
                SetLineOnOff(lineID, MTBOnOff.MTBOff);
        }

        public string GetXmlString()
        {
            XElement root = new XElement("LaserModuleSetting");
            foreach (var pair in LineSettings)
            {
                XElement line = new XElement("Line", new XAttribute("ID", pair.Key));
                if (pair.Value.HasOnOff)
                    line.SetAttributeValue("OnOff", pair.Value.OnOff);
                if (pair.Value.HasIntensity)
                    line.SetAttributeValue("Intensity", pair.Value.Intensity.ToString("R", CultureInfo.InvariantCulture));
                root.Add(line);
            }
            return root.ToString();
        }

        public void InitFromXmlString(string xml)
        {
            LineSettings.Clear();
            foreach (XElement line in XElement.Parse(xml).Elements("Line"))
            {
                string id = (string)line.Attribute("ID");
                if (line.Attribute("OnOff") != null)
                    SetLineOnOff(id, (MTBOnOff)System.Enum.Parse(typeof(MTBOnOff), (string)line.Attribute("OnOff")));
                if (line.Attribute("Intensity") != null)
                    SetLineIntensity(id, double.Parse((string)line.Attribute("Intensity"), CultureInfo.InvariantCulture));
            }
        }
    }
}
