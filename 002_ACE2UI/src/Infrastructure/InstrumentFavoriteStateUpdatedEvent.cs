using Agilent.ACE2.SharedNames;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    /// <summary>
    /// Composite event sent when an instrument's favorite states has been updated.
    /// </summary>
    public class InstrumentFavoriteStateUpdatedEvent : CompositePresentationEvent<InstrumentFavoriteStateSetting>
    {
    }

    /// <summary>
    /// Class that can be sent with an InstrumentFavoriteStateUpdatedEvent to identify the 
    /// instrument and its favorite state.
    /// </summary>
    public class InstrumentFavoriteStateSetting
    {
        public InstrumentFavoriteStateSetting(string id, FavoriteValue setting)
        {
            InstrumentId = id;
            Setting = setting;
        }
        public string InstrumentId { get; set; }
        public FavoriteValue Setting { get; set; } 
    }
}
