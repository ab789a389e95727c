/*
 * Reads and writes an instrument's favorite setting by id; the setter takes either a FavoriteValue
 * or a string.
 */
using Agilent.ACE2.SharedNames;
using Message = Agilent.ACE2.Public.Message;

namespace Agilent.ACE2.Shared.Interface_Definitions
{
    public interface IFavoriteSettings
    {
        FavoriteValue GetInstrumentFavoriteSettingValue(string id);
        void SetInstrumentFavoriteSetting(string id, FavoriteValue favorite);
        void SetInstrumentFavoriteSetting(string id, string favorite);
    }
}
