using System;

namespace Agilent.ACE2.SharedNames
{
    /// <summary>The text form of <see cref="FavoriteValue"/> in API messages, and back.</summary>
    public static class FavoriteConversion
    {
        /// <summary>The value a text names (any of the value's names, without regard to case); not set otherwise.</summary>
        public static FavoriteValue DetermineInstrumentFavoriteSetting(string representation)
        {
            FavoriteValue value;
            if (!string.IsNullOrEmpty(representation) && Enum.TryParse(representation.Trim(), true, out value) &&
                Enum.IsDefined(typeof(FavoriteValue), value))
            {
                return value;
            }
            return FavoriteValue.NA;
        }

        public static string GenerateInstrumentFavoriteSettingRepresentation(FavoriteValue value)
        {
            switch (value)
            {
                case FavoriteValue.USER: return "USER";
                case FavoriteValue.SYSTEM: return "SYSTEM";
                case FavoriteValue.Invisible: return "Invisible";
                default: return "NA";
            }
        }
    }
}
