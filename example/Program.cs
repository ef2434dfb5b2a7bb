// The start: does the host's part and no more. Loads the shipped configuration (or the path given;
// a second path is the previous configuration it is compared with), runs the host's init sequence
// through the stand-in root, prints the tree and disposes it.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Example
{
    /// <summary>
    /// Main returns 0 whenever it completes; a load or startup that fails surfaces as an unhandled
    /// exception rather than as a non-zero exit code.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DiracConfiguration.xml");
            // The previous tree is built and started first so that Start can hand it to the new
            // root for comparison. With only one argument it is null, which a using statement
            // accepts and then does not dispose. The nested usings dispose root before previous.
            using (MTBCtrlRoot previous = args.Length > 1 ? Start(args[1], null) : null)
            using (MTBCtrlRoot root = Start(path, previous))
            {
                foreach (MTBCtrlDevice device in root.Devices)
                {
                    PrintDevice(device, "");
                    MTBRTCtrlDeviceDirac dirac = device as MTBRTCtrlDeviceDirac;
                    if (dirac == null)
                        continue;
                    // Slave devices that this Dirac device does not have are null and are filtered
                    // out. The others print one level deeper, under their container.
                    foreach (MTBCtrlDevice slave in new MTBCtrlDevice[] { dirac.LVDSDevice, dirac.Can29Device, dirac.MDSDevice }.Where(d => d != null))
                        PrintDevice(slave, "  ");
                    // The cast yields null when LaserModule is null, and PrintLasers then prints
                    // nothing.
                    PrintLasers((MTBRTCtrlLaserModuleDirac)dirac.LaserModule);
                }
            }
            return 0;
        }

        /// <summary>Loads a configuration, compared with the previous one if there is one, and runs the init sequence.</summary>
        private static MTBCtrlRoot Start(string path, MTBCtrlRoot previous)
        {
            XmlDocument configuration = new XmlDocument();
            // Load throws on a missing file or malformed XML, which ends the program before any
            // root exists for this path.
            configuration.Load(path);
            MTBCtrlRoot root = new MTBCtrlRoot();
            root.LoadConfiguration(configuration, previous);
            // Startup must follow LoadConfiguration, because it initialises only the devices that
            // the configuration has already built.
            root.Startup();
            return root;
        }

        private static void PrintDevice(MTBCtrlDevice device, string indent)
        {
            Console.WriteLine("{0}Device {1} ({2}) changed={3}", indent, device.UniqueName, device.GetType().Name, device.ConfigurationHasChanged);
            // Walks the full configuration, so components taken out of the hardware tree still
            // print. The GetComponent lookup below flags them as removed.
            for (int i = 0; i < device.GetComponentCountFullConfig(); i++)
            {
                IMTBComponent component = device.GetComponentFullConfig(i);
                Console.WriteLine("{0}  {1} ({2}) changed={3}{4}", indent, component.ID, component.GetType().Name, component.ConfigurationHasChanged,
                                  device.GetComponent(component.ID) == null ? " removed" : "");
            }
        }

        private static void PrintLasers(MTBRTCtrlLaserModuleDirac module)
        {
            if (module == null)
                return;
            foreach (MTBRTCtrlLaser laser in module.Lasers)
            {
                // Pairs the laser with an AOTF line through the ID of its first beam. When no line
                // matches, or the line has no channel, the channel prints as none.
                MTBRTCtrlAOTFLaserLine line = module.AOTF.LaserLines.FirstOrDefault(l => l.BeamID == laser.LaserBeams[0].ID);
                Console.WriteLine("Laser {0}: \"{1}\" {2} nm, {3} mW, shutter {4}, on/off bit {5}, AOTF channel {6}{7}",
                    laser.ID, laser.Name, laser.LaserBeams[0].Wavelength, laser.Power,
                    laser.HasShutter ? ((MTBCtrlComponent)laser.LaserShutter).ID : "none",
                    laser.OnOffSwitch == null ? "none" : ((MTBRTCtrlRTOnOffSwitch)laser.OnOffSwitch).OnOffSwitchBit.ToString(),
                    line == null || line.AOTFChannel == null ? "none" : line.AOTFChannel.AOTFChannelId.ToString(),
                    laser.ConfigurationHasChanged ? " (changed)" : "");
            }
        }
    }
}
