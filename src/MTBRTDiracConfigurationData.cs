/*
 * Holds per-laser configuration records, keyed and ordered by StairIndex, together with one AOTF
 * DAC calibration. The string constructor picks one of the static preset tables and stores the
 * Clone() result of each entry. It then fills the AOTF calibration and every laser's DAC
 * calibration from inline text. The array constructor also stores clones but leaves the
 * calibrations as they were constructed, and the parameterless constructor starts with no records.
 * Callers read records by stair index or as a list of the available ones.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBRTDiracConfigurationData
  {
    // for each laser, a member of class MTBRTDiracLaserConfigurationData exists
    private SortedList<int, MTBRTDiracLaserConfigurationData> m_LaserConfigurations;
    /// <summary>
    /// Created together with the instance, but only the string constructor gives it an identifier
    /// and content.
    /// </summary>
    public readonly MTBRTDACCalibrationData AOTFDACCalibrationData = new MTBRTDACCalibrationData();

    public MTBRTDiracConfigurationData()
    {
        m_LaserConfigurations = new SortedList<int, MTBRTDiracLaserConfigurationData>();
    }

    public MTBRTDiracConfigurationData(MTBRTDiracLaserConfigurationData[] sample)
    {
        InitFrom(sample);
    }

    public MTBRTDiracConfigurationData(string baseConfiguration)
    {
        // Any string other than the four named ones, including null, selects the Rack_6 table.
        switch (baseConfiguration)
        {
            case "Tower":
                InitFrom(TowerConfigurationData);
                break;

            case "Rack_3":
                InitFrom(RackConfigurationData_3);
                break;

            case "Rack_4":
                InitFrom(RackConfigurationData_4);
                break;

            case "Rack_5":
                InitFrom(RackConfigurationData_5);
                break;

            default:    // Rack_6
                InitFrom(RackConfigurationData_6);
                break;
        }

        // This runs after the table has been loaded, so the loop below gives every record present
        // the same inline DAC calibration content.
        AOTFDACCalibrationData.CalibrationIdentifier = "FadingRtAOM9.cal";
        AOTFDACCalibrationData.InitFromFileContent("linear\r\n4\r\n1.0\t1.0\r\n0.1\t0.1\r\n0.01\t0.01\r\n0.001\t0.001");

        for (int i = 0; i < m_LaserConfigurations.Count; i++)
        {
            m_LaserConfigurations.ElementAt(i).Value.DACCalibrationData.InitFromFileContent("linear\r\n2\r\n0.0\t0.0\r\n1.0\t100.0");
        }
    }

    /// <summary>
    /// Replaces any existing records. Entries are keyed by StairIndex, so two sample entries with
    /// the same StairIndex make Add throw ArgumentException.
    /// </summary>
    private void InitFrom(MTBRTDiracLaserConfigurationData[] sample)
    {
        m_LaserConfigurations = new SortedList<int, MTBRTDiracLaserConfigurationData>();

        for (int i = 0; i < sample.Length; i++)
        {
            MTBRTDiracLaserConfigurationData laserConfigurationData = sample[i].Clone();
            m_LaserConfigurations.Add(laserConfigurationData.StairIndex, laserConfigurationData);
        }
    }

    /// <summary>
    /// The preset tables are static arrays shared by all instances; an instance stores only the
    /// Clone() results of their entries.
    /// </summary>
    private static MTBRTDiracLaserConfigurationData[] TowerConfigurationData = new MTBRTDiracLaserConfigurationData[]
        {
                new MTBRTDiracLaserConfigurationData(1, 18, "561 20mW", 561, 20, 6,
                "RtLine561.cal", 65.148f, 16.1, 1),
                new MTBRTDiracLaserConfigurationData(3, 20, "488 30mW", 488, 30, 5,
                "RtLine488.cal", 79.34f, 15.45, 2)
        };

    private static MTBRTDiracLaserConfigurationData[] RackConfigurationData_3 = new MTBRTDiracLaserConfigurationData[]
        {
                new MTBRTDiracLaserConfigurationData(3, 20, "561 50mW", 561, 50, 6,
                "RtLine561.cal", 65.148f, 16.1, 1),
                new MTBRTDiracLaserConfigurationData(4, 21, "488 100mW", 488, 100, 5,
                "RtLine488.cal", 79.34f, 15.45, 2),
                new MTBRTDiracLaserConfigurationData(5, 22, "405 20mW", 405, 20, 4,
                "RtLine405.cal", 103.09f, 12.8, 0)
        };

    private static MTBRTDiracLaserConfigurationData[] RackConfigurationData_4 = new MTBRTDiracLaserConfigurationData[]
        {
            new MTBRTDiracLaserConfigurationData(0, 17, "638 75mW", 633, 75, 9,
                "RtLine638.cal", 54.06f, 18.45, 4),
                new MTBRTDiracLaserConfigurationData(1, 18, "561 50mW", 561, 50, 4,
                "RtLine561.cal", 65.148f, 16.1, 1),
                new MTBRTDiracLaserConfigurationData(3, 20, "488 100mW", 488, 100, 5,
                "RtLine488.cal", 79.34f, 15.45, 2),
            new MTBRTDiracLaserConfigurationData(4, 21, "445 50mW", 445, 50, 7,
                "RtLine445.cal", 87.91f, 13.35, 3),
        };

    private static MTBRTDiracLaserConfigurationData[] RackConfigurationData_5 = new MTBRTDiracLaserConfigurationData[]
        {
            new MTBRTDiracLaserConfigurationData(0, 17, "638 75mW", 633, 75, 9,
                "RtLine638.cal", 54.06f, 18.45, 4),
                new MTBRTDiracLaserConfigurationData(1, 18, "561 50mW", 561, 50, 4,
                "RtLine561.cal", 65.148f, 16.1, 1),
                new MTBRTDiracLaserConfigurationData(2, 19, "514 50mW", 514, 50, 8,
                "RtLine514.cal", 71.322f, 22.4, 0),
                new MTBRTDiracLaserConfigurationData(3, 20, "488 100mW", 488, 100, 5,
                "RtLine488.cal", 79.34f, 15.45, 2),
                new MTBRTDiracLaserConfigurationData(5, 22, "405 20mW", 405, 20, 6,
                "RtLine405.cal", 103.09f, 12.8, 3),
        };

    private static MTBRTDiracLaserConfigurationData[] RackConfigurationData_6 = new MTBRTDiracLaserConfigurationData[]
        {
            new MTBRTDiracLaserConfigurationData(0, 17, "638 75mW", 638, 75, 9,
                "RtLine638.cal", 54.06f, 18.45, 4),
            new MTBRTDiracLaserConfigurationData(1, 18, "561 50mW", 561, 50, 6,
                "RtLine561.cal", 65.148f, 16.1, 1),
            new MTBRTDiracLaserConfigurationData(2, 19, "514 50mW", 514, 50, 8,
                "RtLine514.cal", 71.322f, 22.4, 0),
            new MTBRTDiracLaserConfigurationData(3, 20, "488 100mW", 488, 100, 5,
                "RtLine488.cal", 79.34f, 15.45, 2),
            new MTBRTDiracLaserConfigurationData(4, 21, "445 50mW", 445, 50, 7,
                "RtLine445.cal", 87.91f, 13.35, 3),
            new MTBRTDiracLaserConfigurationData(5, 22, "405 20mW", 405, 20, 4,
                "RtLine405.cal", 103.09f, 12.8, 0),
        };
    #region Interface

    /// <summary>
    /// Append a laser configuration.
    /// </summary>
    /// <param name="laserData">Configuration to append.</param>
    public void AddLaserConfiguration(MTBRTDiracLaserConfigurationData laserData)
    {
        // Stores the given object itself rather than a clone. A StairIndex that is already present
        // makes SortedList.Add throw ArgumentException.
        m_LaserConfigurations.Add(laserData.StairIndex, laserData);
    }

    /// <summary>
    /// Gets the number of configurations.
    /// </summary>
    /// <returns>The number of configurations (0..n).</returns>
    public int NumberOfLaserConfigurations()
    {
      return m_LaserConfigurations.Count;
    }

    /// <summary>
    /// Gets a list of available configurations.
    /// </summary>
    /// <returns>The list with all configurations.</returns>
    public ArrayList GetAvailableLaserConfigurations()
    {
      // Holds only the records whose IsAvailable is true, in ascending StairIndex order; the list
      // is empty if there are none.
      ArrayList laserConfigurationDataList = new ArrayList();

      for (int i = 0; i < m_LaserConfigurations.Count; i++)
      {
        if (m_LaserConfigurations.ElementAt(i).Value.IsAvailable)
          laserConfigurationDataList.Add(m_LaserConfigurations.ElementAt(i).Value);
      }

      return laserConfigurationDataList;
    }

    /// <summary>
    /// Gets the <see cref="MTBRTDiracLaserConfigurationData"/> for the given stair index.
    /// </summary>
    /// <returns>The <see cref="MTBRTDiracLaserConfigurationData"/> for the given stair index.</returns>
    public MTBRTDiracLaserConfigurationData GetLaserConfigurationForStairIndex(int StairIndex)
    {
      // Returns null rather than throwing when the stair index is unknown.
      if (!m_LaserConfigurations.ContainsKey(StairIndex))
        return null;

      return m_LaserConfigurations[StairIndex];
    }

    #endregion // Interface
  }
}
