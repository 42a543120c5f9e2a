namespace EnCore
{
    /// <summary>
    /// A part of the composition that registers its services when the app composes its modules.
    /// </summary>
    public abstract class Module
    {
        /// <summary>
        /// Registers or replaces this module's services in <paramref name="batch"/>.
        /// </summary>
        public abstract void RegisterServices(ICompositionBatch batch);
    }
}
