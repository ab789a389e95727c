/*
 * Serves a fixed palette of 28 opaque colors, each as a Color and as a frozen SolidColorBrush,
 * created lazily on first request and then cached. Each public property passes a CacheSlot member
 * to GetColor or GetBrush. The slot's integer value indexes the packed ARGB table, the color
 * cache, the brush cache and the initialized-flag bits, so the enum order and the table order must
 * stay in step. GetBrush builds its brush through CreateBrush, which calls GetColor, so asking for
 * a brush also fills the color slot. Internal callers can also look up an index by color name or
 * read the raw table.
 */
#region USEPACKAGE statements

using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows.Media;

#endregion

namespace Agilent.Ccl.Application.Gui
{
    /// <summary>
    /// Gui agilent colors.
    /// </summary>
	public static class AgilentColors
	{
        /// <summary>
        /// The color agilent blue brush.
        /// </summary>
		public static SolidColorBrush BlueBrush { get { return GetBrush(CacheSlot.Blue); } }

        /// <summary>
        /// The color agilent pale gray brush.
        /// </summary>
		public static SolidColorBrush PaleGrayBrush { get { return GetBrush(CacheSlot.PaleGray); } }

        /// <summary>
        /// The color agilent light gray brush.
        /// </summary>
		public static SolidColorBrush LightGrayBrush { get { return GetBrush(CacheSlot.LightGray); } }

        /// <summary>
        /// The color agilent dark gray brush.
        /// </summary>
		public static SolidColorBrush DarkGrayBrush { get { return GetBrush(CacheSlot.DarkGray); } }

        /// <summary>
        /// The color agilent yellow brush.
        /// </summary>
		public static SolidColorBrush YellowBrush { get { return GetBrush(CacheSlot.Yellow); } }

        /// <summary>
        /// The color agilent mustard brush.
        /// </summary>
		public static SolidColorBrush MustardBrush { get { return GetBrush(CacheSlot.Mustard); } }

        /// <summary>
        /// The color agilent vibrant orange brush.
        /// </summary>
		public static SolidColorBrush VibrantOrangeBrush { get { return GetBrush(CacheSlot.VibrantOrange); } }

        /// <summary>
        /// The color agilent orange brush.
        /// </summary>
		public static SolidColorBrush OrangeBrush { get { return GetBrush(CacheSlot.Orange); } }

        /// <summary>
        /// The color agilent maroon brush.
        /// </summary>
		public static SolidColorBrush MaroonBrush { get { return GetBrush(CacheSlot.Maroon); } }

        /// <summary>
        /// The color agilent berry brush.
        /// </summary>
		public static SolidColorBrush BerryBrush { get { return GetBrush(CacheSlot.Berry); } }

        /// <summary>
        /// The color agilent vibrant violet brush.
        /// </summary>
		public static SolidColorBrush VibrantVioletBrush { get { return GetBrush(CacheSlot.VibrantViolet); } }

        /// <summary>
        /// The color agilent dark purple brush.
        /// </summary>
		public static SolidColorBrush DarkPurpleBrush { get { return GetBrush(CacheSlot.DarkPurple); } }

        /// <summary>
        /// The color agilent light blue brush.
        /// </summary>
		public static SolidColorBrush LightBlueBrush { get { return GetBrush(CacheSlot.LightBlue); } }

        /// <summary>
        /// The color agilent lime green brush.
        /// </summary>
		public static SolidColorBrush LimeGreenBrush { get { return GetBrush(CacheSlot.LimeGreen); } }

        /// <summary>
        /// The color agilent vibrant olive brush.
        /// </summary>
		public static SolidColorBrush VibrantOliveBrush { get { return GetBrush(CacheSlot.VibrantOlive); } }

        /// <summary>
        /// The color agilent brown brush.
        /// </summary>
		public static SolidColorBrush BrownBrush { get { return GetBrush(CacheSlot.Brown); } }

        /// <summary>
        /// The color agilent peach brush.
        /// </summary>
		public static SolidColorBrush PeachBrush { get { return GetBrush(CacheSlot.Peach); } }

        /// <summary>
        /// The color agilent vibrant red brush.
        /// </summary>
		public static SolidColorBrush VibrantRedBrush { get { return GetBrush(CacheSlot.VibrantRed); } }

        /// <summary>
        /// The color agilent rose brush.
        /// </summary>
		public static SolidColorBrush RoseBrush { get { return GetBrush(CacheSlot.Rose); } }

        /// <summary>
        /// The color agilent navy blue brush.
        /// </summary>
		public static SolidColorBrush NavyBlueBrush { get { return GetBrush(CacheSlot.NavyBlue); } }

        /// <summary>
        /// The color agilent vibrant green brush.
        /// </summary>
		public static SolidColorBrush VibrantGreenBrush { get { return GetBrush(CacheSlot.VibrantGreen); } }

        /// <summary>
        /// The color agilent sky blue brush.
        /// </summary>
		public static SolidColorBrush SkyBlueBrush { get { return GetBrush(CacheSlot.SkyBlue); } }

        /// <summary>
        /// The color agilent aqua brush.
        /// </summary>
		public static SolidColorBrush AquaBrush { get { return GetBrush(CacheSlot.Aqua); } }

        /// <summary>
        /// The color agilent vibrant blue brush.
        /// </summary>
		public static SolidColorBrush VibrantBlueBrush { get { return GetBrush(CacheSlot.VibrantBlue); } }

        /// <summary>
        /// The color agilent vibrant lavender brush.
        /// </summary>
		public static SolidColorBrush VibrantLavenderBrush { get { return GetBrush(CacheSlot.VibrantLavender); } }

        /// <summary>
        /// The color agilent red brush.
        /// </summary>
		public static SolidColorBrush RedBrush { get { return GetBrush(CacheSlot.Red); } }

        /// <summary>
        /// The color agilent light purple brush.
        /// </summary>
		public static SolidColorBrush LightPurpleBrush { get { return GetBrush(CacheSlot.LightPurple); } }

        /// <summary>
        /// The color agilent dark blue brush.
        /// </summary>
		public static SolidColorBrush DarkBlueBrush { get { return GetBrush(CacheSlot.DarkBlue); } }

        /// <summary>
        /// Gets the agilent blue.
        /// </summary>
		public static System.Windows.Media.Color Blue { get { return GetColor(CacheSlot.Blue); } }

        /// <summary>
        /// Gets the agilent pale gray.
        /// </summary>
		public static System.Windows.Media.Color PaleGray { get { return GetColor(CacheSlot.PaleGray); } }

        /// <summary>
        /// Gets the agilent light gray.
        /// </summary>
		public static System.Windows.Media.Color LightGray { get { return GetColor(CacheSlot.LightGray); } }

        /// <summary>
        /// Gets the agilent dark gray.
        /// </summary>
		public static System.Windows.Media.Color DarkGray { get { return GetColor(CacheSlot.DarkGray); } }

        /// <summary>
        /// Gets the agilent yellow.
        /// </summary>
		public static System.Windows.Media.Color Yellow { get { return GetColor(CacheSlot.Yellow); } }

        /// <summary>
        /// Gets the agilent mustard.
        /// </summary>
		public static System.Windows.Media.Color Mustard { get { return GetColor(CacheSlot.Mustard); } }

        /// <summary>
        /// Gets the agilent vibrant orange.
        /// </summary>
		public static System.Windows.Media.Color VibrantOrange { get { return GetColor(CacheSlot.VibrantOrange); } }

        /// <summary>
        /// Gets the agilent orange.
        /// </summary>
		public static System.Windows.Media.Color Orange { get { return GetColor(CacheSlot.Orange); } }

        /// <summary>
        /// Gets the agilent maroon.
        /// </summary>
		public static System.Windows.Media.Color Maroon { get { return GetColor(CacheSlot.Maroon); } }

        /// <summary>
        /// Gets the agilent berry.
        /// </summary>
		public static System.Windows.Media.Color Berry { get { return GetColor(CacheSlot.Berry); } }

        /// <summary>
        /// Gets the agilent vibrant violet.
        /// </summary>
		public static System.Windows.Media.Color VibrantViolet { get { return GetColor(CacheSlot.VibrantViolet); } }

        /// <summary>
        /// Gets the agilent dark purple.
        /// </summary>
		public static System.Windows.Media.Color DarkPurple { get { return GetColor(CacheSlot.DarkPurple); } }

        /// <summary>
        /// Gets the agilent light blue.
        /// </summary>
		public static System.Windows.Media.Color LightBlue { get { return GetColor(CacheSlot.LightBlue); } }

        /// <summary>
        /// Gets the agilent lime green.
        /// </summary>
		public static System.Windows.Media.Color LimeGreen { get { return GetColor(CacheSlot.LimeGreen); } }

        /// <summary>
        /// Gets the agilent vibrant olive.
        /// </summary>
		public static System.Windows.Media.Color VibrantOlive { get { return GetColor(CacheSlot.VibrantOlive); } }

        /// <summary>
        /// Gets the agilent brown.
        /// </summary>
		public static System.Windows.Media.Color Brown { get { return GetColor(CacheSlot.Brown); } }

        /// <summary>
        /// Gets the agilent peach.
        /// </summary>
		public static System.Windows.Media.Color Peach { get { return GetColor(CacheSlot.Peach); } }

        /// <summary>
        /// Gets the agilent vibrant red.
        /// </summary>
		public static System.Windows.Media.Color VibrantRed { get { return GetColor(CacheSlot.VibrantRed); } }

        /// <summary>
        /// Gets the agilent rose.
        /// </summary>
		public static System.Windows.Media.Color Rose { get { return GetColor(CacheSlot.Rose); } }

        /// <summary>
        /// Gets the agilent navy blue.
        /// </summary>
		public static System.Windows.Media.Color NavyBlue { get { return GetColor(CacheSlot.NavyBlue); } }

        /// <summary>
        /// Gets the agilent vibrant green.
        /// </summary>
		public static System.Windows.Media.Color VibrantGreen { get { return GetColor(CacheSlot.VibrantGreen); } }

        /// <summary>
        /// Gets the agilent sky blue.
        /// </summary>
		public static System.Windows.Media.Color SkyBlue { get { return GetColor(CacheSlot.SkyBlue); } }


        /// <summary>
        /// Gets the agilent aqua.
        /// </summary>
		public static System.Windows.Media.Color Aqua { get { return GetColor(CacheSlot.Aqua); } }

        /// <summary>
        /// Gets the agilent vibrant blue.
        /// </summary>
		public static System.Windows.Media.Color VibrantBlue { get { return GetColor(CacheSlot.VibrantBlue); } }

        /// <summary>
        /// Gets the agilent vibrant lavender.
        /// </summary>
		public static System.Windows.Media.Color VibrantLavender { get { return GetColor(CacheSlot.VibrantLavender); } }

        /// <summary>
        /// Gets the agilent red.
        /// </summary>
		public static System.Windows.Media.Color Red { get { return GetColor(CacheSlot.Red); } }

        /// <summary>
        /// Gets the agilent light purple.
        /// </summary>
		public static System.Windows.Media.Color LightPurple { get { return GetColor(CacheSlot.LightPurple); } }

        /// <summary>
        /// Gets the agilent dark blue.
        /// </summary>
		public static System.Windows.Media.Color DarkBlue { get { return GetColor(CacheSlot.DarkBlue); } }

        /// <summary>
        /// The list of colors by index.
        /// </summary>
        internal static uint[] ArbgValues
        {
            // Returns the live table rather than a copy; a write to it is seen only by slots whose
            // Color has not yet been created, since created colors and brushes stay cached.
            get { return _ArgbValues; }
        }

        /// <summary>
        /// get the Index of the color by name.
        /// </summary>
        /// <param name="name">The color name.</param>
        /// <returns>The color index.</returns>
        internal static int GetIndexForColorName(string name)
        {
            // Enum.TryParse without the ignore-case flag is case-sensitive, so "Blue" parses but
            // "blue" fails; numeric text also parses, so "5" returns 5 as is, and the member name
            // NumSlots returns 28, the slot count.
            CacheSlot slot;
            if (!Enum.TryParse<CacheSlot>(name, out slot))
            {
                // Unknown names, null or empty text all fail the parse and end here, so callers
                // get an ArgumentException rather than a default index.
                throw new ArgumentException("Invalid enum field name: " + name);
            }

            // The index equals the member's position in CacheSlot, e.g. "Mustard" gives 5,
            // matching the sixth entry of the ARGB table.
            return (int)slot;
        }


        /// <summary>
        /// Each member's value is its zero-based position and doubles as the index into every
        /// per-color array, so a new color needs a member added before NumSlots, its ARGB value at
        /// the same position in the table, and its public properties.
        /// </summary>
        private enum CacheSlot : UInt32
        {
            Blue,
            PaleGray,
            LightGray,
            DarkGray,
            Yellow,
            Mustard,
            VibrantOrange,
            Orange,
            Maroon,
            Berry,
            VibrantViolet,
            DarkPurple,
            LightBlue,
            LimeGreen,
            VibrantOlive,
            Brown,
            Peach,
            VibrantRed,
            Rose,
            NavyBlue,
            VibrantGreen,
            SkyBlue,
            Aqua,
            VibrantBlue,
            VibrantLavender,
            Red,
            LightPurple,
            DarkBlue,
            /// <summary>
            /// Not a color: its value, 28, is the count of the members above and sizes the caches
            /// and the flag bits.
            /// </summary>
            NumSlots
        }
		
        /// <summary>
        /// Gets the brush in the specified cache slot.  If this was
        /// the first access, initialize the brush acording to the
        /// values specified in _ArgbValues.
        /// </summary>
        private static SolidColorBrush GetBrush (CacheSlot slot)
        {
            // The brush slot starts null; EnsureInitialized fills it on the first call and
            // afterwards returns the stored brush.
            ValidateSlotParameter (slot);
	        // For reference types this overload takes no lock: two threads racing on an empty slot
	        // may both run CreateBrush, but only the first result is stored and both receive that
	        // same instance.
	        SolidColorBrush brush 
	            = LazyInitializer.EnsureInitialized (	ref _brushCache[ (int) slot],
					                                () =>{return CreateBrush (slot);});
	        return brush;
        }


        /// <summary>
        /// Creates a Freezable Brush in the specified slot.
        /// </summary>
        private static SolidColorBrush CreateBrush (CacheSlot slot)
        {
            ValidateSlotParameter (slot);
	        // Goes through GetColor, so the brush reuses the cached Color and also fills that
	        // color slot if it was still empty.
	        SolidColorBrush brush = new SolidColorBrush (GetColor (slot));
	        // Freezing makes the brush read-only, which lets the one cached instance be shared by
	        // every caller and used from any thread.
	        brush.Freeze();
	        return brush;
        }
		

        /// <summary>
        /// Gets the color in the specified cache slot.  If this was the first access,
        /// initialize the color according to the values specified in _ArgbValues.
        /// </summary>
        private static Color GetColor (CacheSlot slot)
        {
            ValidateSlotParameter (slot);
            var i = (int)slot;
            // A BitArray element cannot be passed by ref, so the slot's flag is copied into a
            // local for EnsureInitialized and written back afterwards.
            var init = _colorInitialized[i];
	        // Color is a struct with no null, so this overload relies on the flag: when it is
	        // false it takes _syncLock, runs CreateColor once, stores the result and sets the
	        // flag; when true it returns the stored color. First call for Blue: bit 0 is false,
	        // the lock is taken, _colorCache[0] is filled, and the write-back below sets bit 0, so
	        // later calls skip the lock.
	        Color color
	            = LazyInitializer.EnsureInitialized (	ref _colorCache[ (int)slot],
		       		                                    ref init,
		       		                                    ref _syncLock,
						                                () => {return CreateColor (slot);});
			// Without this write-back the flag would stay false and every call would take the lock
			// and create the color again.
			_colorInitialized[ (int)slot] = init;
	        return color;
        }


        /// <summary>
        /// Creates a Color in the specified slot.
        /// </summary>
        private static Color CreateColor (CacheSlot slot)
        {
            ValidateSlotParameter (slot);

			int i = (int) slot;
            // Each channel is one byte of the packed value, shifted down and masked: for
            // 0x80102030, alpha is 0x80 (128), red 0x10 (16), green 0x20 (32) and blue 0x30 (48).
            byte a 	= (byte) ((_ArgbValues[i] >> 24) & 0xFF);
 	        byte r 	= (byte) ((_ArgbValues[i] >> 16) & 0xFF);
 	        byte g 	= (byte) ((_ArgbValues[i] >> 8)  & 0xFF);
 	        byte b 	= (byte) ((_ArgbValues[i])       & 0xFF);
 	        // FromArgb keeps the alpha byte as given, so an entry whose top byte is not FF would
 	        // give a translucent color.
 	        return Color.FromArgb (a, r, g, b);           
        }


        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "CA you are wrong!  This method is getting called.")]
		[SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "slot")]	
        private static void ValidateSlotParameter (CacheSlot slot)
        {
	    }


		// the legal values of the enum correspond to indices in this array.
		// the actual colors are expressed as 32-bit uints, with alpha first, in the form ARGB.
		// for example, "Gray" (694C51) would be 0xFF 69 4C 51.  note the fixed alpha value of FF.
	    private static uint[] InitializeArgbValues ()
        {
            // Holds 28 entries in CacheSlot order; an entry out of place gives a property the
            // wrong color, and a shorter table throws IndexOutOfRangeException for the last slots.
            return new uint[]
            {
                0xFF0085D5,        // Blue
                0xFFE5E5E5,        // PaleGray
                0xFFB2B2B2,        // LightGray  
                0xFF777777,        // DarkGray
                0xFFFFD700,        // Yellow
                0xFFDB8E1E,        // Mustard
                0xFFFFBA00,        // VibrantOrange 
                0xFFF96C25,        // Orange 
                0xFF7A1C35,        // Maroon
                0xFFB3214F,        // Berry
                0xFF890C4C,        // VibrantViolet
                0xFF672069,        // DarkPurple
                0xFF8BAFE0,        // LightBlue 
                0xFF7EAC28,        // LimeGreen
                0xFF917700,        // VibrantOlive
                0xFF9E5316,        // Brown
                0xFFF2946B,        // Peach
                0xFFB21811,        // VibrantRed
                0xFFD06B87,        // Rose
                0xFF003972,        // NavyBlue
                0xFF2B7A5C,        // VibrantGreen
                0xFF9CDBD8,        // SkyBlue
                0xFF19B3B3,        // Aqua
                0xFF7A95D2,        // VibrantBlue 
                0xFF3B2F63,        // VibrantLavender
                0xFFE12B33,        // Red
                0xFFB16DCD,        // LightPurple
                0xFF335067         // DarkBlue
            };
        }

        /// <summary>
        /// Static initializers run once, before the class is first used, so every table exists
        /// before any property reads it.
        /// </summary>
        private static readonly uint[] _ArgbValues = InitializeArgbValues ();
        /// <summary>
        /// A null entry marks a brush not yet created; EnsureInitialized replaces it once and it is
        /// never cleared.
        /// </summary>
        private static readonly SolidColorBrush[] _brushCache = new SolidColorBrush[(int)CacheSlot.NumSlots];
        /// <summary>
        /// Unset entries hold default Color values that cannot be told apart from real ones by
        /// value, which is why the separate flag bits below track which slots are filled.
        /// </summary>
        private static readonly Color[] _colorCache = new Color[(int)CacheSlot.NumSlots];
        /// <summary>
        /// One bit per slot, all false at start; a bit turns true after its color is created and
        /// never turns back.
        /// </summary>
        private static readonly BitArray _colorInitialized = new BitArray ((int)CacheSlot.NumSlots);
        /// <summary>
        /// One lock for all slots, taken only while a color is first created; brush creation does
        /// not use it.
        /// </summary>
        private static object _syncLock = new object();
	}
}
