using System;

namespace EnCore
{
    /// <summary>
    /// A listener of one's own for the device's location; it listens from its creation until it is
    /// disposed.
    /// </summary>
    public interface ILocationListener : IDisposable
    {
        /// <summary>
        /// Raised when the listener receives a new location.
        /// </summary>
        event Action LocationChanged;

        /// <summary>
        /// The last location this listener received, or <see cref="EnCore.Location.Unknown"/>.
        /// </summary>
        Location Location { get; }

        /// <summary>
        /// Stops listening until <see cref="ResumeListening"/>.
        /// </summary>
        void PauseListening();

        /// <summary>
        /// Listens again after <see cref="PauseListening"/>.
        /// </summary>
        void ResumeListening();
    }
}
