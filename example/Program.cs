/*
 * Reads standard input line by line, playing the user and the device against the location service
 * that the iOS location module registers in a small composition. A status name sets
 * CLLocationManager.Status. "get N" starts TryGetLocation with an N-millisecond timeout.
 * Semicolon-separated fixes are simulated as one batch. Event handlers print state and location
 * changes, and pending gets are awaited once input ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CoreLocation;
using EnCore;

namespace Example
{
    // Does the app's part; standard input plays the user and the device (see the README).
    static class Program
    {
        static void Main()
        {
            Composition composition = new Composition();
            new IOSLocationModule().RegisterServices(composition);
            ILocationService service = composition.Resolve<ILocationService>();

            Console.WriteLine($"state: {service.State}");
            service.StateChanged += () => Console.WriteLine($"state: {service.State}");
            service.LocationChanged += () => Console.WriteLine($"location: {Describe(service.Location)}");

            List<Task> gets = new List<Task>();
            string line;

            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();

                // Names match exactly, case included: "Denied" sets the status, while "denied"
                // falls through to ReadFixes, fails there and is reported as unreadable.
                if (Array.IndexOf(Enum.GetNames<CLAuthorizationStatus>(), line) >= 0)
                {
                    CLLocationManager.Status = Enum.Parse<CLAuthorizationStatus>(line);
                }
                else if (line.StartsWith("get ") && int.TryParse(line[4..], out int timeout))
                {
                    // The timeout is captured per line, so each printed result names its own
                    // request.
                    gets.Add(service.TryGetLocation(timeout)
                        .ContinueWith(task => Console.WriteLine($"get {timeout}: {Describe(task.Result)}")));
                }
                else if (ReadFixes(line) is CLLocation[] fixes)
                {
                    CLLocationManager.SimulateLocations(fixes);
                }
                else
                {
                    Console.WriteLine($"cannot read: {line}");
                }
            }

            Task.WaitAll(gets.ToArray());
        }

        /// <summary>
        /// Each ';'-separated entry must hold exactly three invariant-culture numbers: latitude,
        /// longitude and accuracy. "1 2 5;3 4 -1" gives two fixes, while any other count or a
        /// non-number makes the whole line null. An empty line also gives null, as its one entry
        /// holds no numbers.
        /// </summary>
        static CLLocation[] ReadFixes(string line)
        {
            try
            {
                return Array.ConvertAll(line.Split(';'), entry =>
                {
                    double[] values = Array.ConvertAll(entry.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                        value => double.Parse(value, CultureInfo.InvariantCulture));

                    return values.Length == 3 ? new CLLocation(values[0], values[1], values[2]) : throw new FormatException();
                });
            }
            catch (FormatException)
            {
                return null;
            }
        }

        static string Describe(Location location) =>
            location.Undefined ? "unknown" : FormattableString.Invariant($"{location.Latitude} {location.Longitude}");

        // The app's composition: a factory by type.
        sealed class Composition : ICompositionBatch
        {
            readonly Dictionary<Type, Delegate> _factories = new Dictionary<Type, Delegate>();

            public void Replace<T>(Func<T> factory) => _factories[typeof(T)] = factory;

            /// <summary>
            /// A type with no registration throws KeyNotFoundException, and each call runs the
            /// factory again.
            /// </summary>
            public T Resolve<T>() => (T)_factories[typeof(T)].DynamicInvoke();
        }
    }
}
