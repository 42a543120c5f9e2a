using System;
using Foundation;

namespace EnCore
{
    /// <summary>
    /// Runs work on the iOS main thread.
    /// </summary>
    public static class Dispatcher
    {
        static readonly NSObject _mainThread = new NSObject();

        /// <summary>
        /// Hands <paramref name="action"/> to the main thread.
        /// </summary>
        public static void RunOnMainThread(Action action)
        {
            _mainThread.BeginInvokeOnMainThread(action);
        }
    }
}
