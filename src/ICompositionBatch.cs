using System;

namespace EnCore
{
    /// <summary>
    /// The registrations that the app's composition gathers from its modules; the app hands it in.
    /// </summary>
    public interface ICompositionBatch
    {
        /// <summary>
        /// Replaces the registration of <typeparamref name="T"/> with <paramref name="factory"/>.
        /// </summary>
        void Replace<T>(Func<T> factory);
    }
}
