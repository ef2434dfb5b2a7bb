/*
 * Builds and caches the per-stair laser and AOTF calibration setup of a Dirac laser module reached
 * over CAN29. ReadConfigurationData loads it once into m_DiracConfigurationData, and later calls
 * return the cached object. On hardware the data comes from device descriptors plus calibration
 * files downloaded from the device; in simulation it comes from files in a local directory.
 * InitDeviceFromHardware triggers the load after base initialization and fails when nothing was
 * stored. MTBRTDiracLaserConfigurationData holds one stair's laser values, its DAC calibration and
 * the AOTF calibration entry matched to it by wavelength, and IsAvailable decides whether that
 * stair counts as usable.
 */
using System;
using System.Collections.Generic;
using CZCANSRVLib;
using log4net;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.Api;
using CZDataCalibrationLib;
using System.Collections;
using System.Text;

namespace ZENLELIO.MTB.MicControl
{
   /// <summary>
   /// Extends MTBRTCtrlLVDSCan29Device with lazy Dirac configuration loading and a 16-bit LVDS
   /// register read built from two 8-bit CAN29 reads.
   /// </summary>
   public class MTBRTCtrlDeviceCan29Dirac : MTBRTCtrlLVDSCan29Device
   {
      /// <summary>
      /// Configuration starts unloaded; the first ReadConfigurationData call made while connected
      /// fills it.
      /// </summary>
      public MTBRTCtrlDeviceCan29Dirac(MTBCtrlRoot root):base(root)
      {
         m_DiracConfigurationData = null;         
      }

      /// <summary>
      /// Case-insensitive substring test on UniqueName, so "DIRAC10" also matches. In simulation
      /// this choice selects the Rack_3 default instead of Rack_6.
      /// </summary>
      public bool IsDirac1()
      {
         if (UniqueName.ToUpper().Contains("DIRAC1"))
         {
            return true;
         }
         return false;
      }

      /// <summary>
      /// Uses the same substring test for DIRAC2. IsDirac1 and IsDirac2 are independent checks, so
      /// for a given name both, one or neither can be true.
      /// </summary>
      public bool IsDirac2()
      {
         if (UniqueName.ToUpper().Contains("DIRAC2"))
         {
            return true;
         }
         return false;
      }


      /// <summary>
      /// Reads two consecutive byte registers. Offset 5 maps to register 5*2+256=266, which
      /// supplies the low byte, and register 267 supplies the high byte, giving low + high*256.
      /// fpgaValue is 0 when the first read fails, but it already holds the low byte if only the
      /// second read fails, so callers must check the return value.
      /// </summary>
      public override bool ReadLVDSRegister(ushort fpgaOffsetAddress, out ushort fpgaValue)
      {
         fpgaValue = 0;
         // fpga_Register = fpga_Adress * 2 + 256
         // 16 bit LVDS Data Register

         ushort fpga_Register = (ushort)(fpgaOffsetAddress * 2 + 256);

         // Accepts only registers 256..1022, which covers offsets 0..383. Stopping at 1022 leaves
         // room for the second read at 1023.
         if (fpga_Register < 256 || fpga_Register > 1022)
         {

            return false;
         }

         object rspData;
         // The register number is sent big-endian, high byte first, so 266 becomes {0x01, 0x0A}.
         byte[] args = new byte[2] { (byte)(fpga_Register >> 8 & (byte)255), (byte)(fpga_Register & (byte)255) };
         // Both reads send the same message parameters and differ only in args.
         bool res = m_CanPort.SendReadCan29Msg((short)m_CanNodeAddress, (short)16, (short)24, (short)17,
               (short)240, args, out rspData, m_CanProcID, 0);

         if (res == false)
         {
            return false;
         }
         if (rspData == null)
         {
            return false;
         }
         // Accepts only a 3- or 4-byte response; the data byte sits at index 2.
         if (((byte[])rspData).Length >= 5)
         {
            return false;
         }
         if (((byte[])rspData).Length < 3)
         {
            return false;
         }

         // take first 8 bit
         fpgaValue = ((byte[])rspData)[2];

         // add 1 to fpga_Register
         fpga_Register++;

         // args is reused, so both bytes are rewritten for the incremented register; 267 becomes
         // {0x01, 0x0B}.
         args[0] = (byte)(fpga_Register >> 8 & (byte)255);
         args[1] = (byte)(fpga_Register & (byte)255);

         res = m_CanPort.SendReadCan29Msg((short)m_CanNodeAddress, (short)16, (short)24, (short)17,
               (short)240, args, out rspData, m_CanProcID, 0);

         if (res == false)
         {
            return false;
         }
         if (rspData == null)
         {
            return false;
         }
         // Applies the same 3..4 byte rule to the second response.
         if (((byte[])rspData).Length >= 5)
         {
            return false;
         }
         if (((byte[])rspData).Length < 3)
         {
            return false;
         }

         // shift 8 bit to left
         fpgaValue += (ushort)(((byte[])rspData)[2] << 8);

         // Both halves are now combined; for example, bytes 0x34 then 0x12 give 0x1234.
         return true;
      }

      /// <summary>
      /// Runs base initialization first and skips the Dirac load if that fails.
      /// </summary>
      protected override bool InitDeviceFromHardware()
      {
         if (!base.InitDeviceFromHardware())
         {
            return false;
         }
         ReadConfigurationData();
         // A null result, such as when not connected, marks the configuration as changed and fails
         // init. A later call can retry because ReadConfigurationData only skips when data is
         // already cached.
         if (m_DiracConfigurationData == null)
         {
            ConfigurationHasChanged = true;
            return false;
         }
         return true;
      }

      /// <summary>
      /// Returns without change when not connected or when data is already cached. Otherwise it
      /// picks the simulation or descriptor source; both paths always assign a configuration
      /// object.
      /// </summary>
      protected void ReadConfigurationData()
      {         
         if (!IsConnected)
         {
            return;
         }
         if (m_DiracConfigurationData != null)
         {
            return;
         }
         if (Simulated)
         {
             GetConfigurationDataForSimulation();
             return;
         }         
         GetConfigurationDataFromDescriptors();         
      }

      /// <summary>
      /// Works in four steps: read each stair's laser descriptor, read the two calibration file
      /// names from the AOTF descriptor, download the matching files from the device's calibration
      /// directory, then parse them and attach AOTF entries to lasers by wavelength. Each step logs
      /// exceptions and continues, so a partial configuration is still stored. Because the object
      /// is assigned first, m_DiracConfigurationData is non-null even when every read fails.
      /// </summary>
      protected void GetConfigurationDataFromDescriptors()
      {
         m_DiracConfigurationData = new MTBRTDiracConfigurationData();
                  
         // Maps each calibration file name found in the descriptors to its content. Each entry
         // starts as an empty string and is filled only when the device directory holds a file
         // under that key. SortedList rejects duplicate keys, hence the ContainsKey check before
         // every Add.
         SortedList<string, string> calibrationFileIdentifiers = new SortedList<string, string>();
         // These two values track the field being read so the catch blocks can report where a read
         // failed.
         short descriptorAddress = (short)0;
         byte descriptorOffset = (byte)0;         
         
         // Read Laser configurations
         for (int stairIndex = 0; stairIndex < 6; stairIndex++)
         {
            // Stairs 0..5 use laser descriptors 17..22; for example, stair 2 reads descriptor 19.
            descriptorAddress = (short)(stairIndex + 17);
            MTBRTDiracLaserConfigurationData laserConfigData =
               new MTBRTDiracLaserConfigurationData(stairIndex, descriptorAddress);

            // Read ucLaserName from LX-HandPlate_Descriptor 
            try
            {
               // descriptorOffset is set before each read so an exception logs the offset that
               // failed. The fields are read at offsets 32, 35, 36, 37 and 34, in that order.
               descriptorOffset = (byte)(32 + 0); // uint 16[16]
               laserConfigData.LaserName = (string)ReadDescriptorCmd(true, (ushort)descriptorAddress, (ushort)(32 + 0),
                                              typeof(string), new bool[0]);
               // Read usLaserWaveLength from LX-HandPlate_Descriptor
               descriptorOffset = (byte)(32 + 3); //  uint16 
               laserConfigData.LaserWavelength = (ushort)ReadDescriptorCmd(true,
                                                (ushort)descriptorAddress, (ushort)(32 + 3),
                                                typeof(ushort), new bool[0]);
               // Read usLaserPower from LX-HandPlate_Descriptor
               descriptorOffset = (byte)(32 + 4); // uint16
               laserConfigData.LaserPower = (ushort)ReadDescriptorCmd(true,
                                                (ushort)descriptorAddress, (ushort)(32 + 4),
                                                typeof(ushort), new bool[0]);
               // Read usLaserOnOffSwitchBit from LX-HandPlate_Descriptor
               descriptorOffset = (byte)(32 + 5); // uint16 
               laserConfigData.LaserOnOffSwitchBit = (ushort)ReadDescriptorCmd(true,
                                                (ushort)descriptorAddress, (ushort)(32 + 5),
                                                typeof(ushort), new bool[0]);
               // Read ucCalNameBestAOTF from   LX-HandPlate_Descriptor 
               descriptorOffset = (byte)(32 + 2); // string 16[24]
               laserConfigData.CalibrationIdentifier = (string)ReadDescriptorCmd(true,
                                                (ushort)descriptorAddress, (ushort)(32 + 2),
                                                typeof(string), new bool[0]);
               
               // The message is built before validation so the same text can go to the error log
               // or the debug log.
               StringBuilder msg = new StringBuilder("Read laser data from descriptor: ");
               msg.Append(" StairIndex = " + stairIndex.ToString());
               msg.Append(", DescriptorId = " + descriptorAddress.ToString());
               msg.Append(", LaserName = " + ((!String.IsNullOrEmpty(laserConfigData.LaserName)) ? laserConfigData.LaserName : "(null)"));
               msg.Append(", Wavelength = " + laserConfigData.LaserWavelength.ToString());
               msg.Append(", Power = " + laserConfigData.LaserPower.ToString());
               msg.Append(", OnOffSwitchBit = " + laserConfigData.LaserOnOffSwitchBit.ToString());
               msg.Append(", CalibrationIdentifier = " + ((!String.IsNullOrEmpty(laserConfigData.CalibrationIdentifier)) ? laserConfigData.CalibrationIdentifier : "(null)"));               

               bool errorMsg = false;
               // A stair is kept only with a non-blank name, a non-zero wavelength and a switch
               // bit of 4..9, the same tests IsAvailable applies apart from AOTF data. A missing
               // or duplicate calibration name still keeps the laser but is logged as an error.
               // With a duplicate name, both lasers later parse the same downloaded content.
               if (!String.IsNullOrWhiteSpace(laserConfigData.LaserName) && !String.IsNullOrEmpty(laserConfigData.LaserName) &&
                      laserConfigData.LaserWavelength > 0 &&
                      laserConfigData.LaserOnOffSwitchBit >= 0x04 && laserConfigData.LaserOnOffSwitchBit <= 0x09)
               {                  
                  m_DiracConfigurationData.AddLaserConfiguration(laserConfigData);
                  if (!String.IsNullOrWhiteSpace(laserConfigData.CalibrationIdentifier) && !
                       String.IsNullOrEmpty(laserConfigData.CalibrationIdentifier))
                  {
                     if (!calibrationFileIdentifiers.ContainsKey(laserConfigData.CalibrationIdentifier))
                     {
                        calibrationFileIdentifiers.Add(laserConfigData.CalibrationIdentifier, String.Empty);
                     }
                     else
                     {
                        errorMsg = true;
                     }
                  }
                  else
                  {
                     errorMsg = true;
                  }
               }
               else
               {
                  errorMsg = true;
               }
               if (errorMsg)
               {
                  log.Error(msg.ToString() + " - MTBRTCtrlDeviceCan29Dirac");
               }
               else
               {
                  log.Debug(msg.ToString() + " - MTBRTCtrlDeviceCan29Dirac");
               }
            }
            catch (Exception ex)
            {
               // An exception on any field drops the whole stair, because AddLaserConfiguration
               // runs only after all five reads succeed. The loop then moves on to the next stair.
               log.Error("Exception on attempt to read descriptor(" + descriptorAddress.ToString() +
                          "," + descriptorOffset.ToString() + ")" + ", message: " + ex.Message, ex);
            }
         }

         // Read AOTF-Config

         MTBRTAOTFCalibrationData aotf_CalibrationData = new MTBRTAOTFCalibrationData();
         // Descriptor 32 holds module-wide data: offset 36 names the blanking DAC calibration file
         // and offset 35 names the AOTF calibration file.
         descriptorAddress = (short)32;
         try
         {
            // Read weDataCalNameBlankingDAC from LX-Descriptor : 
            // file name of the laser specific DAC calibration file
            descriptorOffset = (byte)(36); // string 16[24]
            // This value is written straight into the stored configuration, unlike the AOTF
            // identifier, which goes into the local aotf_CalibrationData used only to hand entries
            // to lasers.
            m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier =  (string)ReadDescriptorCmd(true,
                                             (ushort)descriptorAddress, (ushort)36, typeof(string), new bool[0]);
            if (!String.IsNullOrEmpty(m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier) &&
                 !String.IsNullOrWhiteSpace(m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier))
            {
               StringBuilder msg = new StringBuilder("Read identifier for Blanking DAC calibration data from descriptor: ");
               msg.Append(m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier); 
               
               bool errorMsg = false;
               // A name already collected from a laser is not added again and is logged as an
               // error, so both users share one downloaded file.
               if (!calibrationFileIdentifiers.ContainsKey(m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier))
               {
                  calibrationFileIdentifiers.Add(m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier, String.Empty);
               }
               else
               {
                  errorMsg = true;
               }
               if (errorMsg)
               {
                  log.Error(msg.ToString() + " - MTBRTCtrlDeviceCan29Dirac");
               }
               else
               {
                  log.Debug(msg.ToString() + " - MTBRTCtrlDeviceCan29Dirac");
               }
            }
            else
            {
               log.Error("Identifier for Blanking DAC calibration data missing in descriptor(" + descriptorAddress.ToString() +
                          "," + descriptorOffset.ToString() + ") - MTBRTCtrlDeviceCan29Dirac");
            }
            
         }
         catch (Exception ex)
         {
            log.Error("Exception on attempt to read identifier for Blanking DAC calibration data from descriptor(" + 
                      descriptorAddress.ToString() + "," + descriptorOffset.ToString() + ")" + ", message: " + ex.Message, ex);
         }

         // This read has its own try block, so a failure reading the blanking DAC name does not
         // prevent reading the AOTF name.
         try
         {
            // Read weDataCalName from LX-Descriptor : 
            // file name of the calibration file with AOTF frequencies and AOTF driver powers
            descriptorOffset = (byte)(35); // string 16[24]
            aotf_CalibrationData.CalibrationIdentifier = (string)ReadDescriptorCmd(true, 
                                                (ushort)descriptorAddress, (ushort)35, typeof(string), new bool[0]);
            if ( !String.IsNullOrEmpty(aotf_CalibrationData.CalibrationIdentifier) &&
                  !String.IsNullOrWhiteSpace(aotf_CalibrationData.CalibrationIdentifier))
            {
               StringBuilder msg = new StringBuilder("Read identifier for AOTF calibration data from descriptor: ");
               msg.Append(aotf_CalibrationData.CalibrationIdentifier);
               bool errorMsg = false;

               if (!calibrationFileIdentifiers.ContainsKey(aotf_CalibrationData.CalibrationIdentifier))
               {
                  calibrationFileIdentifiers.Add(aotf_CalibrationData.CalibrationIdentifier, String.Empty);
               }
               else
               {
                  errorMsg = true;
               }
               if (errorMsg)
               {
                  log.Error(msg.ToString() + " - MTBRTCtrlDeviceCan29Dirac");
               }
               else
               {
                  log.Debug(msg.ToString() + " - MTBRTCtrlDeviceCan29Dirac");
               }
            }
            else
            {
               log.Error("Identifier for AOTF calibration data missing in descriptor(" + descriptorAddress.ToString() +
                         "," + descriptorOffset.ToString() + ") - MTBRTCtrlDeviceCan29Dirac");
            }
         }
         catch (Exception ex)
         {
            log.Error("Exception on attempt to read identifier for AOTF calibration data from descriptor(" + 
                      descriptorAddress.ToString() + "," + descriptorOffset.ToString() + ")" + ", message: " + ex.Message, ex);
         }

         // Read calibration files from calibration file directory of remote CAN29-device

         try
         {
            string strReadInfo;
            // Downloads files through a DataCalibration component that shares this device's CAN
            // port, process ID and node address. The fixed IniPath and SourceAddr values are
            // passed in as they stand.
            DataCalibration dataCalibrationComponent = new DataCalibration();
            dataCalibrationComponent.Port = m_CanPort;
            dataCalibrationComponent.ProcID = CanProcID;
            dataCalibrationComponent.SourceAddr = (short)16;
            dataCalibrationComponent.IniPath = "C:\\ZEN\\CanCheck\\ini\\";
            dataCalibrationComponent.CanAddress = (short)CanNodeAddress;
            // If Connect fails, nothing is downloaded and every identifier keeps empty content, so
            // no calibration file is parsed below.
            if (dataCalibrationComponent.Connect(true, out strReadInfo))
            {
               #region Trace
               if (log.IsDebugEnabled)
               {
                  log.Debug("Reading calibration file directory from Can29 remote conection: MTBRTCtrlDeviceCan29Dirac");
               }
               #endregion
               string filename;
               // Walks the whole device directory with GetFirstFilename and GetNextFilename. Only
               // names found as keys among the collected identifiers are downloaded.
               if (dataCalibrationComponent.GetFirstFilename(out filename))
               {
                  do
                  {
                     #region Trace
                     if (log.IsDebugEnabled)
                     {                        
                        log.Debug(filename);
                     }
                     #endregion
                     // Check if this is the filename of a calibration file, we are looking for
                     if (calibrationFileIdentifiers.ContainsKey(filename))
                     {
                        // Read calibration file content with same filename as identifier                        
                        Object rspData;
                        Int32 size;
                        Int32 headerLength;
                        // A download counts as successful only when headerLength is greater than
                        // 0. Otherwise the entry stays empty and that calibration is skipped
                        // later. The raw bytes are turned into text by MTBTool.ByteArrayToString
                        // before parsing.
                        dataCalibrationComponent.GetFile(filename, out size, out rspData, out headerLength);
                        if (headerLength > 0)
                        {
                           string fileContent = MTBTool.ByteArrayToString((byte[])rspData);
                           calibrationFileIdentifiers[filename] = fileContent;
                        }
                     }
                  }
                  while (dataCalibrationComponent.GetNextFilename(out filename));
               }
               #region Trace
               if (log.IsDebugEnabled)
               {
                  log.Debug("Finished reading calibration file directory from Can29 remote conection: - MTBRTCtrlDeviceCan29Dirac");
               }
               #endregion
            }
            else
            {
               log.Error("CZDataCalibration.Connect failed: " + strReadInfo + " - MTBRTCtrlDeviceCan29Dirac");
            }
         }
         catch (Exception ex)
         {
            log.Error("Exception on attempt to read calibration files, message: " + ex.Message, ex);
         }

         // Create AOTF-Calibration data
         if (!String.IsNullOrWhiteSpace(aotf_CalibrationData.CalibrationIdentifier) && 
              !String.IsNullOrEmpty(calibrationFileIdentifiers[aotf_CalibrationData.CalibrationIdentifier]))
         {
            #region Trace
            if (log.IsDebugEnabled)
            {
               log.Debug("Content of AOTF calibration file: - MTBRTCtrlDeviceCan29Dirac");
               log.Debug(calibrationFileIdentifiers[aotf_CalibrationData.CalibrationIdentifier]);
            }
            #endregion
            // Reached only when the AOTF identifier is non-blank and its file content was
            // downloaded; otherwise nothing is parsed into aotf_CalibrationData.
            aotf_CalibrationData.InitFromFileContent(calibrationFileIdentifiers[aotf_CalibrationData.CalibrationIdentifier]);
         }
         // Matches each stored stair's LaserWavelength against the Lasers keys, so a 488 nm stair
         // takes the 488 entry. A stair without a match keeps AOTFLaserCalibrationData null, which
         // makes IsAvailable false, and its DAC file is not parsed even if it was downloaded.
         for (int stairIndex = 0; stairIndex < 6; stairIndex++)
         {
            MTBRTDiracLaserConfigurationData curConfigData = m_DiracConfigurationData.GetLaserConfigurationForStairIndex(stairIndex);
            if (curConfigData != null && aotf_CalibrationData.Lasers.ContainsKey(curConfigData.LaserWavelength))
            {
               curConfigData.AOTFLaserCalibrationData = aotf_CalibrationData.Lasers[curConfigData.LaserWavelength];
               if (!String.IsNullOrWhiteSpace(curConfigData.CalibrationIdentifier) && 
                    !String.IsNullOrEmpty(calibrationFileIdentifiers[curConfigData.CalibrationIdentifier]))
               {
                  curConfigData.DACCalibrationData.InitFromFileContent(
                       calibrationFileIdentifiers[curConfigData.CalibrationIdentifier]);
               }
            }
         }

         // Blanking-DAC-Calibration-Data
         if (!String.IsNullOrWhiteSpace(m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier) &&
              !String.IsNullOrEmpty(calibrationFileIdentifiers[m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier]))
         {            
            // The blanking DAC data is parsed under the same rule as the AOTF file: a non-blank
            // identifier and non-empty downloaded content.
            m_DiracConfigurationData.AOTFDACCalibrationData.InitFromFileContent(
                    calibrationFileIdentifiers[m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier]);
         }
      }

      /// <summary>
      /// Builds the configuration from files in a fixed local directory instead of the device. If
      /// the parsed AOTF file yields no laser entries, the default rack for this device is used
      /// unchanged. Otherwise the Rack_6 template is filtered to the stairs whose wavelength
      /// appears in the AOTF data. Those stairs are copied into new objects with descriptor
      /// 17+stair and given DAC calibration from a local file or defaults.
      /// </summary>
      protected void GetConfigurationDataForSimulation()
      {
        #region Load Dirac-Calib-Data
         // ZEN path
         string calibDataPath = "C:\\ZEN\\bin\\Laser_Module_DIRAC\\";

         MTBRTAOTFCalibrationData aotfCalibData = new MTBRTAOTFCalibrationData();
         // Order matters: AOTF Driver.cal wins over AOTFcal.bin when both exist, because the loop
         // stops at the first file found.
         foreach (string aotfFilename in new string[]{"AOTF Driver.cal", "AOTFcal.bin"})
         {
            if (System.IO.File.Exists(calibDataPath + aotfFilename))
            {
               aotfCalibData.CalibrationIdentifier = aotfFilename;
               string fileContent = System.IO.File.ReadAllText(calibDataPath + aotfFilename);
               aotfCalibData.InitFromFileContent(fileContent);
               break;
            }
         }
         // Also reached when neither file exists, since Lasers then stays as constructed.
         if (aotfCalibData.Lasers.Count <= 0)
         {
            // No AOTF calibration data available -> use default rack configuration
            string rackName = (IsDirac1()) ? "Rack_3" : "Rack_6";
            // IsDirac1 selects Rack_3; any other name, including one with DIRAC2, gets Rack_6.
            m_DiracConfigurationData = new MTBRTDiracConfigurationData(rackName);
            return;
         }

         // Create all possible laser configurations
         MTBRTDiracConfigurationData allLaserConfig = new MTBRTDiracConfigurationData("Rack_6");
         // Create Rack depending on given calibration data
         m_DiracConfigurationData = new MTBRTDiracConfigurationData();
         // Only stairs that are present in the Rack_6 template and matched by wavelength in the
         // AOTF data are added; the rest stay absent.
         for (int stairIndex = 0; stairIndex < 6; stairIndex++)
         {
            MTBRTDiracLaserConfigurationData curConfigData = allLaserConfig.GetLaserConfigurationForStairIndex(stairIndex);
            if (curConfigData != null && aotfCalibData.Lasers.ContainsKey(curConfigData.LaserWavelength))
            {
               short descriptorAddress = (short)(stairIndex + 17);
               // A new object gets its own DACCalibrationData, so the parsing below leaves the
               // template's calibration untouched.
               MTBRTDiracLaserConfigurationData laserConfigData =
                  new MTBRTDiracLaserConfigurationData(stairIndex, descriptorAddress);

               laserConfigData.LaserName = curConfigData.LaserName;
               laserConfigData.LaserWavelength = curConfigData.LaserWavelength;
               laserConfigData.LaserPower = curConfigData.LaserPower;
               laserConfigData.LaserOnOffSwitchBit = curConfigData.LaserOnOffSwitchBit;
               laserConfigData.CalibrationIdentifier = curConfigData.CalibrationIdentifier;               
               laserConfigData.AOTFLaserCalibrationData = aotfCalibData.Lasers[laserConfigData.LaserWavelength];
               m_DiracConfigurationData.AddLaserConfiguration(laserConfigData);               

               // The laser's calibration identifier is also its file name in the same directory;
               // if that file is missing, InitFromDefault is used instead.
               string laserCalibPath = calibDataPath + laserConfigData.CalibrationIdentifier;
               if (System.IO.File.Exists(laserCalibPath))
               {
                  string fileContent = System.IO.File.ReadAllText(laserCalibPath);
                  laserConfigData.DACCalibrationData.InitFromFileContent(fileContent);
               }
               else
               {
                  laserConfigData.DACCalibrationData.InitFromDefault();
               }
            }
         }

         // The blanking DAC identifier is taken from the Rack_6 template; when it is empty, the
         // blanking DAC calibration is left as constructed.
         if (!String.IsNullOrEmpty(allLaserConfig.AOTFDACCalibrationData.CalibrationIdentifier))
         {
            m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier = 
               allLaserConfig.AOTFDACCalibrationData.CalibrationIdentifier;
            string dacCalibPath = calibDataPath + m_DiracConfigurationData.AOTFDACCalibrationData.CalibrationIdentifier;
            if (System.IO.File.Exists(dacCalibPath))
            {
               string fileContent = System.IO.File.ReadAllText(dacCalibPath);
               m_DiracConfigurationData.AOTFDACCalibrationData.InitFromFileContent(fileContent);
            }
            else
            {
               // Fallback table text used when the named file is missing, so simulation still has
               // blanking DAC data.
               string defaultContent = "linear\r\n4\r\n1.0\t1.0\r\n0.1\t0.1\r\n0.01\t0.01\r\n0.001\t0.001";
               m_DiracConfigurationData.AOTFDACCalibrationData.InitFromFileContent(defaultContent);
            }
         }
         #endregion
      }

      /// <summary>
      /// Returns null when not connected; otherwise it loads on first use and delegates to the
      /// stored configuration.
      /// </summary>
      public ArrayList GetAvailableLaserConfigurations()
      {
         if (!IsConnected)
         {
            return null;
         }
         ReadConfigurationData();
         return m_DiracConfigurationData.GetAvailableLaserConfigurations();
      }

      /// <summary>
      /// Searches the full component configuration in order and returns the first Dirac laser
      /// shutter with this stair index, or null if none matches. It does not need a connection.
      /// </summary>
      public MTBRTCtrlLaserShutterDirac GetLaserShutterByStairIndex(int StairIndex)
      {
         for (int i = 0; i < GetComponentCountFullConfig(); i++)
         {
            MTBCtrlComponent comp = (MTBCtrlComponent)GetComponentFullConfig(i);
            if (comp is MTBRTCtrlLaserShutterDirac && ((MTBRTCtrlLaserShutterDirac)comp).StairIndex == StairIndex)
            {
               return (MTBRTCtrlLaserShutterDirac)comp;
            }
         }
         return null;
      }

      /// <summary>
      /// Like GetAvailableLaserConfigurations: returns null when not connected, otherwise the
      /// stored configuration's entry for that stair.
      /// </summary>
      public MTBRTDiracLaserConfigurationData GetLaserConfigurationForStairIndex(int StairIndex)
      {
         if (!IsConnected)
         {
            return null;
         }
         ReadConfigurationData();
         return m_DiracConfigurationData.GetLaserConfigurationForStairIndex(StairIndex);
      }

      /// <summary>
      /// Unlike the other getters, it has no connection check, so it returns null while nothing has
      /// been loaded and the device is not connected.
      /// </summary>
      public MTBRTDiracConfigurationData GetRuntimeConfigurationData()
      {
         ReadConfigurationData();
         return m_DiracConfigurationData;
      }

      /// <summary>
      /// Cached result of the first load; null until ReadConfigurationData stores one.
      /// </summary>
      private MTBRTDiracConfigurationData m_DiracConfigurationData;
      
      private static readonly log4net.ILog log =
         log4net.LogManager.GetLogger
          (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
   }

   /// <summary>
   /// One stair's laser settings: values from its descriptor, its own DAC calibration, and the AOTF
   /// entry matched by wavelength. CalibrationIdentifier is kept inside DACCalibrationData rather
   /// than in a field of its own.
   /// </summary>
   public class MTBRTDiracLaserConfigurationData
   {
      /// <summary>
      /// Stair 0..5 within the module; wherever this file builds the object, DescriptorId is 17 +
      /// StairIndex.
      /// </summary>
      public int StairIndex;
      public Int16 DescriptorId;

      public string LaserName;      // Name of the laser
      public UInt16 LaserWavelength;    // Wavelength of the laser in nm
      public UInt16 LaserPower;         // Laserpower mW
      public UInt16 LaserOnOffSwitchBit;   // Bit for On/Off operation of the laser
      /// <summary>
      /// The reference is readonly and created per instance, but its contents are still changed by
      /// InitFromFileContent and InitFromDefault.
      /// </summary>
      public readonly MTBRTDACCalibrationData DACCalibrationData = new MTBRTDACCalibrationData();
      
      /// <summary>
      /// The name is empty and the numbers are 0, so IsAvailable stays false until they are filled
      /// in.
      /// </summary>
      public MTBRTDiracLaserConfigurationData(int stairIndex, Int16 descriptorId)
      {
         StairIndex = stairIndex;
         DescriptorId = descriptorId;
         LaserName ="";
         LaserWavelength = 0;
         LaserPower = 0;
         LaserOnOffSwitchBit = 0;         
         AOTFLaserCalibrationData = null;
      }

      /// <summary>
      /// Sets only the wavelength; the object is not available until the name, switch bit and AOTF
      /// data are set.
      /// </summary>
      public MTBRTDiracLaserConfigurationData(int stairIndex, Int16 descriptorId, UInt16 Wavelength)
      {
         StairIndex = stairIndex;
         DescriptorId = descriptorId;
         LaserName = "";
         LaserWavelength = Wavelength;
         LaserPower = 0;
         LaserOnOffSwitchBit = 0;
         AOTFLaserCalibrationData = null;
      }

      /// <summary>
      /// Stores calibrationIdentifier in DACCalibrationData and leaves AOTF data null, so
      /// IsAvailable stays false until an AOTF entry is attached.
      /// </summary>
      public MTBRTDiracLaserConfigurationData(int stairIndex, Int16 descriptorId, string laserName, UInt16 Wavelength, UInt16 Power, UInt16 onOffSwitchBit, string calibrationIdentifier)
      {
         StairIndex = stairIndex;
         DescriptorId = descriptorId;
         LaserName = laserName;
         LaserWavelength = Wavelength;
         LaserPower = Power;
         LaserOnOffSwitchBit = onOffSwitchBit;
         DACCalibrationData.CalibrationIdentifier = calibrationIdentifier;
         AOTFLaserCalibrationData = null;
      }

      /// <summary>
      /// This is the only constructor that creates AOTF data, so an object built with a valid name,
      /// wavelength and switch bit is available at once.
      /// </summary>
      public MTBRTDiracLaserConfigurationData(int stairIndex, Int16 descriptorId, string laserName, UInt16 Wavelength, UInt16 Power, 
                       UInt16 onOffSwitchBit, string calibrationIdentifier, double aotfFrequency, double aotfPower, UInt16 aotfChannel)
      {
         StairIndex = stairIndex;
         DescriptorId = descriptorId;
         LaserName = laserName;
         LaserWavelength = Wavelength;
         LaserPower = Power;
         LaserOnOffSwitchBit = onOffSwitchBit;
         DACCalibrationData.CalibrationIdentifier = calibrationIdentifier;
         AOTFLaserCalibrationData = new MTBRTAOTFLaserCalibrationData(Wavelength, aotfFrequency, aotfPower, aotfChannel, aotfChannel);
      }

      /// <summary>
      /// Shallow copy: the clone shares DACCalibrationData and AOTFLaserCalibrationData with the
      /// original. Setting CalibrationIdentifier on the clone therefore also changes the
      /// original's.
      /// </summary>
      public MTBRTDiracLaserConfigurationData Clone()
      {
         return (MTBRTDiracLaserConfigurationData)MemberwiseClone();
      }

      public string CalibrationIdentifier
      {
         get { return DACCalibrationData.CalibrationIdentifier; }
         set { DACCalibrationData.CalibrationIdentifier = value; }
      }

      /// <summary>
      /// Frequency, power, channel and line all read 0 while no AOTF entry is attached.
      /// </summary>
      public double AOTFFrequency
      {
         get { return AOTFLaserCalibrationData != null ? AOTFLaserCalibrationData.Frequency : 0.0; }
      }

      public double AOTFPower
      {
         get { return AOTFLaserCalibrationData != null ? AOTFLaserCalibrationData.Power : 0.0; }
      }

      public UInt16 AOTFChannel
      {
         get { return (UInt16)(AOTFLaserCalibrationData != null ? AOTFLaserCalibrationData.Channel : 0); }
      }

      public UInt16 AOTFLine
      {
         get { return (UInt16)(AOTFLaserCalibrationData != null ? AOTFLaserCalibrationData.Line : 0); }
      }

      public MTBRTAOTFLaserCalibrationData AOTFLaserCalibrationData { get; set; }


      /// <summary>
      /// A stair is usable only with a name, a non-zero wavelength, a switch bit of 4..9 and
      /// attached AOTF data. For example, a 561 nm laser with bit 4 but no AOTF match is not
      /// available.
      /// </summary>
      public bool IsAvailable
      {
         get
         {
            return (  !String.IsNullOrEmpty(LaserName) && LaserWavelength > 0 &&
                       LaserOnOffSwitchBit >= 4 && LaserOnOffSwitchBit <= 9 && AOTFLaserCalibrationData != null);
         }
      }      
   }
}
