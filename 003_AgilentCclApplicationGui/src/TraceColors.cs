namespace Agilent.Ccl.Application.Gui
{
    using System;
    using System.Collections;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Media;

    /// <summary>
    /// Static class that provides access to the Brushes and Colors defined for traces within the Common Controls Library.
    /// </summary>
    public static class TraceColors
    {
        /// <summary>
        /// Gets the SolidColorBrush for Trace1.
        /// </summary>
        public static SolidColorBrush Trace1Brush
        {
            get { return GetBrush(CacheSlot.Trace1); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace2.
        /// </summary>
        public static SolidColorBrush Trace2Brush
        {
            get { return GetBrush(CacheSlot.Trace2); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace3.
        /// </summary>
        public static SolidColorBrush Trace3Brush
        {
            get { return GetBrush(CacheSlot.Trace3); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace4.
        /// </summary>
        public static SolidColorBrush Trace4Brush
        {
            get { return GetBrush(CacheSlot.Trace4); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace5.
        /// </summary>
        public static SolidColorBrush Trace5Brush
        {
            get { return GetBrush(CacheSlot.Trace5); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace6.
        /// </summary>
        public static SolidColorBrush Trace6Brush
        {
            get { return GetBrush(CacheSlot.Trace6); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace7.
        /// </summary>
        public static SolidColorBrush Trace7Brush
        {
            get { return GetBrush(CacheSlot.Trace7); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace8.
        /// </summary>
        public static SolidColorBrush Trace8Brush
        {
            get { return GetBrush(CacheSlot.Trace8); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace9.
        /// </summary>
        public static SolidColorBrush Trace9Brush
        {
            get { return GetBrush(CacheSlot.Trace9); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace10.
        /// </summary>
        public static SolidColorBrush Trace10Brush
        {
            get { return GetBrush(CacheSlot.Trace10); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace11.
        /// </summary>
        public static SolidColorBrush Trace11Brush
        {
            get { return GetBrush(CacheSlot.Trace11); }
        }

        /// <summary>
        /// Gets the SolidColorBrush for Trace12.
        /// </summary>
        public static SolidColorBrush Trace12Brush
        {
            get { return GetBrush(CacheSlot.Trace12); }
        }

        /// <summary>
        /// Gets the Color for Trace1.
        /// </summary>
        public static Color Trace1Color
        {
            get { return GetColor(CacheSlot.Trace1); }
        }

        /// <summary>
        /// Gets the Color for Trace2.
        /// </summary>
        public static Color Trace2Color
        {
            get { return GetColor(CacheSlot.Trace2); }
        }

        /// <summary>
        /// Gets the Color for Trace3.
        /// </summary>
        public static Color Trace3Color
        {
            get { return GetColor(CacheSlot.Trace3); }
        }

        /// <summary>
        /// Gets the Color for Trace4.
        /// </summary>
        public static Color Trace4Color
        {
            get { return GetColor(CacheSlot.Trace4); }
        }

        /// <summary>
        /// Gets the Color for Trace5.
        /// </summary>
        public static Color Trace5Color
        {
            get { return GetColor(CacheSlot.Trace5); }
        }

        /// <summary>
        /// Gets the Color for Trace6.
        /// </summary>
        public static Color Trace6Color
        {
            get { return GetColor(CacheSlot.Trace6); }
        }

        /// <summary>
        /// Gets the Color for Trace7.
        /// </summary>
        public static Color Trace7Color
        {
            get { return GetColor(CacheSlot.Trace7); }
        }

        /// <summary>
        /// Gets the Color for Trace8.
        /// </summary>
        public static Color Trace8Color
        {
            get { return GetColor(CacheSlot.Trace8); }
        }

        /// <summary>
        /// Gets the Color for Trace9.
        /// </summary>
        public static Color Trace9Color
        {
            get { return GetColor(CacheSlot.Trace9); }
        }

        /// <summary>
        /// Gets the Color for Trace10.
        /// </summary>
        public static Color Trace10Color
        {
            get { return GetColor(CacheSlot.Trace10); }
        }

        /// <summary>
        /// Gets the Color for Trace11.
        /// </summary>
        public static Color Trace11Color
        {
            get { return GetColor(CacheSlot.Trace11); }
        }

        /// <summary>
        /// Gets the Color for Trace12.
        /// </summary>
        public static Color Trace12Color
        {
            get { return GetColor(CacheSlot.Trace12); }
        }

        /// <summary>
        /// Gets the trace arbg values.
        /// </summary>
        internal static uint[] TraceArbgValues
        {
            get { return _traceArgbValues; }
        }
        
        #region Internal methods

        /// <summary>
        /// Gets the cache slot trace index from the given trace name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">Invalid enum field name: " + name</exception>
        internal static int GetIndexForTraceName(string name)
        {
            CacheSlot traceIndex;
            if (!Enum.TryParse(name, out traceIndex))
            {
                throw new ArgumentException("Invalid enum field name: " + name);
            }

            return (int)CacheSlot.Trace1 + (int)traceIndex;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Gets a <see cref="SolidColorBrush"/> from the cache specified by <paramref name="slot"/>.
        /// </summary>
        /// <param name="slot">Cache slot of the SolidColorBrush to create.</param>
        private static SolidColorBrush GetBrush(CacheSlot slot)
        {
            ValidateSlotParameter(slot);

            SolidColorBrush solidColorBrush = LazyInitializer.EnsureInitialized(
                ref _brushCache[(int)slot],
                () => CreateBrush(slot));

            return solidColorBrush;
        }
        
        /// <summary>
        /// Create a <see cref="SolidColorBrush"/> defined by <paramref name="slot"/>.
        /// </summary>
        /// <param name="slot">The slot.</param>
        /// <returns>A new <see cref="SolidColorBrush"/> defined by <paramref name="slot"/>.</returns>
        private static SolidColorBrush CreateBrush(CacheSlot slot)
        {
            ValidateSlotParameter(slot);

            var brush = new SolidColorBrush(GetColor(slot));

            brush.Freeze();

            return brush;
        }

        /// <summary>
        /// Gets the <see cref="Color"/> from the cache specified by <paramref name="slot"/>.
        /// </summary>
        /// <param name="slot">Cache slot of the Color to create.</param>
        /// <returns></returns>
        private static Color GetColor(CacheSlot slot)
        {
            ValidateSlotParameter(slot);

            var index = (int)slot;
            bool init = _colorInitialized[index];
            Color color = LazyInitializer.EnsureInitialized(
                ref _colorCache[(int)slot],
                ref init,
                ref _syncLock,
                () => CreateColor(slot));

            _colorInitialized[(int)slot] = init;
            return color;
        }

        /// <summary>
        /// Creates a <see cref="Color"/>s the specified <paramref name="slot"/>
        /// </summary>
        /// <param name="slot">The slot.</param>
        /// <returns>A new <see cref="Color"/> specified by <paramref name="slot"/>.</returns>
        private static Color CreateColor(CacheSlot slot)
        {
            ValidateSlotParameter(slot);

            var index = (int)slot;
            var a = (byte)((_traceArgbValues[index] >> 24) & 0xFF);
            var r = (byte)((_traceArgbValues[index] >> 16) & 0xFF);
            var g = (byte)((_traceArgbValues[index] >> 8) & 0xFF);
            var b = (byte)(_traceArgbValues[index] & 0xFF);
            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Validates the slot parameter.
        /// </summary>
        /// <param name="slot">The slot.</param>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "slot")]
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1811:AvoidUncalledPrivateCode",
            Justification = "CA you are wrong!  This method is getting called.")]
        private static void ValidateSlotParameter(CacheSlot slot)
        {
            Debug.FailOnFalse(Enum.IsDefined(typeof(CacheSlot), slot), "Unknown CacheSlot value");
            Debug.FailOnFalse((int)slot < (int)CacheSlot.NumSlots, "CacheSlot value not within bounds");
        }
        
        /// <summary>
        /// Initializes the trace argb values.
        /// </summary>
        /// <returns>The array of trace colors in order from trace 1 through 12 where element 0 is
        /// trace 1 and element 11 is trace 12.</returns>
        private static uint[] InitializeTraceArgbValues()
        {
            return new uint[]
            {
                0xFFFAFF00, // Trace 1
                0xFF33FF00, // Trace 2
                0xFF3385FF, // Trace 3
                0xFFFF005C, // Trace 4
                0xFF00FFFF, // Trace 5
                0xFFFF00FF, // Trace 6
                0xFF8840FF, // Trace 7
                0xFFFF6020, // Trace 8
                0xFF99FFB6, // Trace 9
                0xFFFFC480, // Trace 10
                0xFFDD7693, // Trace 11
                0xFFC090FF  // Trace 12
            };
        }
        #endregion

        #region Private and Protected Fields and Properities

        /// <summary>
        /// Trace colors from <c>0xFFFAFF00</c> to <c>0xFFC090FF</c> in trace order.
        /// </summary>
        private static readonly uint[] _traceArgbValues = InitializeTraceArgbValues();

        /// <summary>
        /// Cache of SolidColorBrushes for each Trace
        /// </summary>
        private static readonly SolidColorBrush[] _brushCache = new SolidColorBrush[(int)CacheSlot.NumSlots];
        
        /// <summary>
        /// Cache of Colors for each Trace
        /// </summary>
        private static readonly Color[] _colorCache = new Color[(int)CacheSlot.NumSlots];

        /// <summary>
        /// Flag indicating if the color cache element has been initialized for a given <see cref="Color"/>.
        /// </summary>
        private static readonly BitArray _colorInitialized = new BitArray((int)CacheSlot.NumSlots);

        /// <summary> 
        /// Synchronization lock object to hold during initializaion operations.
        /// </summary>
        private static object _syncLock = new Object();
        #endregion

        /// <summary>
        /// Cache slots of the different <see cref="Color"/>s and <see cref="Brush"/>es in the cache object.
        /// </summary>        
        private enum CacheSlot : uint
        {
            /// <summary>
            /// The first slot.
            /// </summary>
            Trace1,

            /// <summary>
            /// The second slot.
            /// </summary>
            Trace2,

            /// <summary>
            /// The third slot.
            /// </summary>
            Trace3,

            /// <summary>
            /// The fourth slot.
            /// </summary>
            Trace4,

            /// <summary>
            /// The fifth slot.
            /// </summary>
            Trace5,

            /// <summary>
            /// The sixth slot.
            /// </summary>
            Trace6,

            /// <summary>
            /// The seventh slot.
            /// </summary>
            Trace7,

            /// <summary>
            /// The eighth slot.
            /// </summary>
            Trace8,

            /// <summary>
            /// The nineth slot.
            /// </summary>
            Trace9,

            /// <summary>
            /// The Tenth slot.
            /// </summary>
            Trace10,

            /// <summary>
            /// The eleventh slot.
            /// </summary>
            Trace11,

            /// <summary>
            /// The twelfth slot.
            /// </summary>
            Trace12,

            /// <summary>
            /// The slots of cache object.
            /// </summary>
            NumSlots
        }
    }
}
