namespace EnCore
{
    /// <summary>
    /// A position in degrees; the default value is <see cref="Unknown"/>.
    /// </summary>
    public readonly struct Location
    {
        readonly bool _defined;

        /// <summary>
        /// Creates a known location.
        /// </summary>
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            _defined = true;
        }

        /// <summary>
        /// The latitude in degrees.
        /// </summary>
        public double Latitude { get; }

        /// <summary>
        /// The longitude in degrees.
        /// </summary>
        public double Longitude { get; }

        /// <summary>
        /// No location: the value before any fix.
        /// </summary>
        public static Location Unknown => default;

        /// <summary>
        /// Whether this is <see cref="Unknown"/>; (0, 0) is a real place.
        /// </summary>
        public bool Undefined => !_defined;
    }
}
