// Stand-in for the host's simulation device (ZENLELIO.MTB.Simulation): records the events it is sent.
using System.Collections.Generic;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBRTSimBase : IMTBSimDevice
    {
        public readonly List<MTBSimEvent> Events = new List<MTBSimEvent>();

        public void OnSimEvent(MTBSimEvent simEvent)
        {
            Events.Add(simEvent);
        }
    }
}
