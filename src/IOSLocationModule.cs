namespace EnCore
{
    /// <summary>
    /// Replaces the registered <see cref="ILocationService"/> with the iOS implementation using
    /// <c>CoreLocation</c>.
    /// </summary>
    public sealed class IOSLocationModule : Module
    {
        /// <inheritdoc />
        public override void RegisterServices(ICompositionBatch batch)
        {
            // Each resolution builds a new service, which reads the current authorization state in
            // its constructor.
            batch.Replace<ILocationService>(() => new iOSLocationService());
        }
    }
}
