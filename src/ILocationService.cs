using System;
using System.Threading.Tasks;

namespace EnCore
{
    /// <summary>
    /// Gives the device's location and the state of its location services.
    /// </summary>
    public interface ILocationService
    {
        /// <summary>
        /// The state of location services; read when the service is built, when a listener starts and
        /// when the authorization changes.
        /// </summary>
        LocationServiceState State { get; }

        /// <summary>
        /// Raised when <see cref="State"/> changes.
        /// </summary>
        event Action StateChanged;

        /// <summary>
        /// The desired accuracy in meters, also the movement needed before a new location.
        /// </summary>
        double Accuracy { get; }

        /// <summary>
        /// Raised when a new location arrives; the first subscriber starts location updates and the
        /// last one to leave stops them.
        /// </summary>
        event Action LocationChanged;

        /// <summary>
        /// Creates a listener of one's own, which starts listening at once; dispose it to stop.
        /// </summary>
        ILocationListener CreateListener();

        /// <summary>
        /// Waits at most <paramref name="timeout"/> milliseconds for a new location, then gives
        /// <see cref="Location"/>: <see cref="EnCore.Location.Unknown"/> when there was none.
        /// </summary>
        Task<Location> TryGetLocation(int timeout);

        /// <summary>
        /// The last known location, or <see cref="EnCore.Location.Unknown"/> before the first.
        /// </summary>
        Location Location { get; }

        /// <summary>
        /// The local time when <see cref="Location"/> last changed.
        /// </summary>
        DateTime LastLocationUpdateTime { get; }
    }
}
