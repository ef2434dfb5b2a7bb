/*
 * A laser mirror setting whose ID is fixed, with a Position (starting at 0) and a PortID (starting
 * empty) that can be changed. Clone goes through the copy constructor and returns a new object
 * with the same three values.
 */
using System;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTLaserMirrorDiracSetting : ICloneable
    {
        public readonly string ID;

        public int Position;

        public string PortID = string.Empty;

        public MTBRTLaserMirrorDiracSetting(string ID) { this.ID = ID; Position = 0; PortID = string.Empty; }

        public MTBRTLaserMirrorDiracSetting(MTBRTLaserMirrorDiracSetting other)
        {
            ID = other.ID;
            Position = other.Position;
            PortID = other.PortID;
        }
        public virtual Object Clone()
        {
            return new MTBRTLaserMirrorDiracSetting(this);
        }
    }
}
