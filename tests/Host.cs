// Test helpers: the shipped configuration, its variants, and the host's start through the root.
using System;
using System.IO;
using System.Xml;
using ZENLELIO.MTB.MicControl;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZENLELIO.MTB.Tests
{
    /// <summary>
    /// Static helpers shared by the tests: each builds or edits its own configuration document,
    /// starts a root from it, or reaches a device of a started root through casts, so a wrong type
    /// shows up as an InvalidCastException.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Loads DiracConfiguration.xml from the test output directory again on every call, so a
        /// test can edit its copy without changing what other tests load.
        /// </summary>
        public static XmlDocument Configuration()
        {
            XmlDocument configuration = new XmlDocument();
            configuration.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DiracConfiguration.xml"));
            return configuration;
        }

        /// <summary>
        /// The order matters: prepare runs on the bare root before LoadConfiguration and Startup,
        /// so any hook it installs is in place while the configuration is read. A null
        /// configuration falls back to a fresh shipped document, and previous is handed on to
        /// LoadConfiguration.
        /// </summary>
        public static MTBCtrlRoot Start(XmlDocument configuration = null, Action<MTBCtrlRoot> prepare = null, MTBCtrlRoot previous = null)
        {
            MTBCtrlRoot root = new MTBCtrlRoot();
            if (prepare != null)
                prepare(root);
            root.LoadConfiguration(configuration ?? Configuration(), previous);
            root.Startup();
            return root;
        }

        public static XmlElement Node(this XmlDocument configuration, string xpath)
        {
            // An XPath that matches nothing gives null, while a match that is not an element (an
            // attribute, for example) makes the cast throw.
            return (XmlElement)configuration.SelectSingleNode(xpath);
        }

        public static XmlElement Component(this XmlDocument configuration, string id)
        {
            // Searches the whole document, so the first Component in document order whose MTBId
            // equals id is returned, whatever its depth.
            return configuration.Node("//Component[@MTBId='" + id + "']");
        }

        public static void Remove(this XmlNode node)
        {
            // The node must be attached: a node with no ParentNode throws here instead of being
            // ignored.
            node.ParentNode.RemoveChild(node);
        }

        public static MTBRTCtrlDeviceDirac Dirac(this MTBCtrlRoot root)
        {
            return (MTBRTCtrlDeviceDirac)root.GetDevice("Dirac");
        }

        public static MTBRTCtrlDeviceCan29Dirac Can29(this MTBCtrlRoot root)
        {
            return (MTBRTCtrlDeviceCan29Dirac)root.Dirac().Can29Device;
        }

        public static MTBRTCtrlLaserModuleDirac Module(this MTBCtrlRoot root)
        {
            return (MTBRTCtrlLaserModuleDirac)root.Dirac().LaserModule;
        }

        public static T Get<T>(this MTBCtrlDevice device, string id)
        {
            return (T)device.GetComponentFullConfig(id);
        }

        public static Interop.RTWrapperLib.RtHardwareTree Tree(this MTBCtrlRoot root)
        {
            // The hardware tree is reached through the LVDS device's wrapper manager; tests read
            // DAC and I/O port values from it to see what was programmed.
            return root.Dirac().LVDSDevice.RTWrapperManager.HardwareTree;
        }
    }
}

namespace ZENLELIO.MTB.Tests
{
    using ZENLELIO.MTB.Api;

    public static class Requests
    {
        /// <summary>A client's line request; an intensity of NaN leaves the intensity out.</summary>
        public static MTBRTLaserModuleSetting Lines(params (string line, MTBOnOff onOff, double intensity)[] lines)
        {
            MTBRTLaserModuleSetting request = new MTBRTLaserModuleSetting();
            foreach (var line in lines)
            {
                request.SetLineOnOff(line.line, line.onOff);
                // NaN never equals itself, so IsNaN is needed; a line given NaN gets only its
                // on/off state, which lets a request switch a line off without stating an
                // intensity.
                if (!double.IsNaN(line.intensity))
                    request.SetLineIntensity(line.line, line.intensity);
            }
            return request;
        }
    }
}
