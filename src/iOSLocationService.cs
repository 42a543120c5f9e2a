/*
 * Tracks the device location on iOS through CoreLocation and exposes the latest fix, its time and
 * a state derived from authorization. Each LocationListener owns one CLLocationManager, which it
 * creates on the main thread. From each batch of fixes it picks the most accurate one and writes
 * it into the service's fields, then raises its own event and the service's LocationChanged
 * handlers. The service keeps one listener alive while any LocationChanged handler is attached.
 * TryGetLocation starts a separate one-shot listener, races it against a timeout and returns
 * whatever Location the service holds at that moment.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CoreLocation;
using Foundation;

namespace EnCore
{
    /// <summary>
    /// Provides access to location services on iOS platforms.
    /// </summary>
    /// <remarks>
    /// This class implements the <see cref="ILocationService"/> interface. <br/>
    /// Call the <see cref="TryGetLocation(int)"/> method to retrieve a <see cref="Location"/> instance.
    /// </remarks>
    public class iOSLocationService : ILocationService
    {
        /// <summary>
        /// Shared by every listener and written only in LocationListener.OnLocationChanged, so it
        /// holds the fix from whichever listener reported last, or its default until the first fix.
        /// </summary>
        Location _lastKnownLocation;
        LocationServiceState _state;
        /// <summary>
        /// Set from DateTime.Now, so it is local time.
        /// </summary>
        DateTime _lastLocationUpdateTime;

        /// <summary>
        /// Backs the public LocationChanged event and is null while no handler is attached.
        /// </summary>
        ILocationListener _listener;
        Action _handler;

        /// <summary>
        /// Creates a new <see cref="iOSLocationService"/> instance.
        /// </summary>
        public iOSLocationService(double desiredAccuracy = 50.0d)
        {
            // Used as the manager's DistanceFilter in meters, so the default of 50 means an update
            // only after moving about 50 m. DesiredAccuracy is fixed separately at nearest ten
            // meters.
            Accuracy = desiredAccuracy;

            // Computed once here and afterwards changed only through UpdateServiceState, which
            // listeners call.
            _state = ConvertAuthorizationStatus();
        }

        /// <inheritdoc/>
        public LocationServiceState State => _state;

        /// <inheritdoc/>
        public event Action StateChanged;

        /// <inheritdoc/>
        public double Accuracy { get; private set; }

        /// <inheritdoc/>
        public event Action LocationChanged
        {
            add
            {
                // The first subscriber creates the listener, which starts CoreLocation updates and
                // may prompt for permission.
                if (_listener == null)
                {
                    _listener = CreateListener();
                }

                _handler += value;
            }

            remove
            {
                _handler -= value;

                // Removing the last handler stops and releases the manager, and a later add
                // creates a fresh listener.
                if (_handler == null && _listener != null)
                {
                    _listener.Dispose();
                    _listener = null;
                }
            }
        }

        /// <inheritdoc/>
        public ILocationListener CreateListener() => new LocationListener(this);

        /// <inheritdoc/>
        public Task<Location> TryGetLocation(int timeout)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken cancel = cts.Token;

            Task locationTask = LocationWhenPossible(cancel);
            Task timeoutTask = Task.Delay(timeout, cancel);

            // The continuation runs as soon as the fix or the delay finishes. A fix writes the
            // service fields before completing its task, so reading Location returns that new fix.
            // On a timeout it returns the previous fix or the default.
            return Task<Location>.Factory.ContinueWhenAny(new Task[] { locationTask, timeoutTask },
                task =>
                {
                    Location location = Location;

                    // Cancelling ends the delay and, through the registration in
                    // LocationWhenPossible, detaches and disposes the one-shot listener.
                    cts.Cancel();

                    return location;
                });
        }

        /// <summary>
        /// Returns a task that completes with the first fix from a new listener, or is cancelled
        /// through the token.
        /// </summary>
        Task LocationWhenPossible(CancellationToken cancel)
        {
            TaskCompletionSource<Location> tcs = new TaskCompletionSource<Location>();

            ILocationListener listener = CreateListener();

            Action locationChanged = null;

            locationChanged = () =>
            {
                // Unsubscribes itself first so that only the first fix completes the task, and the
                // listener is disposed once it has been read.
                listener.LocationChanged -= locationChanged;

                Location location = listener.Location;

                listener.Dispose();

                tcs.TrySetResult(location);
            };

            listener.LocationChanged += locationChanged;

            // TrySetCanceled does nothing if a fix has already completed the task, so a late
            // cancel is harmless.
            cancel.Register(() => 
            { 
                listener.LocationChanged -= locationChanged;
                
                listener.Dispose();

                tcs.TrySetCanceled(); 
            });

            return tcs.Task;
        }

        /// <inheritdoc/>
        public Location Location => _lastKnownLocation;

        /// <inheritdoc/>
        public DateTime LastLocationUpdateTime => _lastLocationUpdateTime;

        /// <summary>
        /// Location services turned off system-wide, Denied and any unlisted status all map to
        /// Disabled. Both kinds of authorization map to Available.
        /// </summary>
        LocationServiceState ConvertAuthorizationStatus()
        {
            if (!CLLocationManager.LocationServicesEnabled)
            {
                return LocationServiceState.Disabled;
            }

            switch (CLLocationManager.Status)
            {
                case CLAuthorizationStatus.NotDetermined:
                    return LocationServiceState.NotDetermined;
                case CLAuthorizationStatus.Restricted:
                    return LocationServiceState.Restricted;
                case CLAuthorizationStatus.Denied:
                    return LocationServiceState.Disabled;
                case CLAuthorizationStatus.AuthorizedAlways:
                    return LocationServiceState.Available;
                case CLAuthorizationStatus.AuthorizedWhenInUse:
                    return LocationServiceState.Available;
                default:
                    return LocationServiceState.Disabled;
            }
        }

        /// <summary>
        /// Raises StateChanged only on a real transition, for example NotDetermined to Available
        /// after the user grants access.
        /// </summary>
        void UpdateServiceState()
        {
            LocationServiceState newState = ConvertAuthorizationStatus();

            if (_state != newState)
            {
                _state = newState;

                StateChanged?.Invoke();
            }
        }

        /// <summary>
        /// One CoreLocation session, started by the constructor. Pause and Dispose stop it, and
        /// Resume restarts it.
        /// </summary>
        class LocationListener : ILocationListener, IDisposable
        {
            iOSLocationService _service;

            CLLocationManager _manager;
            Location _lastKnownLocation;
            /// <summary>
            /// Makes repeated Pause or Resume calls no-ops instead of stopping or starting the
            /// manager again.
            /// </summary>
            bool _paused;

            public LocationListener(iOSLocationService service)
            {
                _service = service;

                StartGeolocatorListening();
            }

            public event Action LocationChanged;

            public Location Location => _lastKnownLocation;

            public void PauseListening()
            {
                if (_paused)
                {
                    return;
                }

                _paused = true;

                StopGeolocatorListening();
            }

            public void ResumeListening()
            {
                if (!_paused)
                {
                    return;
                }

                _paused = false;

                StartGeolocatorListening();
            }

            void StartGeolocatorListening()
            {
                // This check runs on the calling thread. The same check inside the dispatched
                // action covers a second start that was queued before the first one ran.
                if (_manager != null)
                {
                    return;
                }

                // The state is refreshed before the early return, so a system-wide disable is
                // still reported through StateChanged.
                _service.UpdateServiceState();

                if (!CLLocationManager.LocationServicesEnabled)
                {
                    return;
                }

                // CLLocationManager must be created and used on the main thread to ensure delegate callbacks
                // are dispatched reliably and to comply with CoreLocation's threading expectations.
                Dispatcher.RunOnMainThread(() =>
                {
                    if (_manager != null)
                    {
                        return;
                    }

                    // GetManager throws when Info.plist lacks the usage description, and the throw
                    // happens inside the main-thread action.
                    _manager = GetManager();

                    _manager.DesiredAccuracy = CLLocation.AccuracyNearestTenMeters;
                    _manager.AuthorizationChanged += OnAuthorizationChanged;
                    _manager.LocationsUpdated += OnLocationsUpdated;
                    _manager.DistanceFilter = _service.Accuracy;

                    _manager.StartUpdatingLocation();
                });
            }

            /// <summary>
            /// Nulls _manager after disposing it, so a later StartGeolocatorListening can create a
            /// new one.
            /// </summary>
            void StopGeolocatorListening()
            {
                Dispatcher.RunOnMainThread(() =>
                {
                    if (_manager == null)
                    {
                        return;
                    }

                    _manager.AuthorizationChanged -= OnAuthorizationChanged;
                    _manager.LocationsUpdated -= OnLocationsUpdated;

                    _manager.StopUpdatingLocation();

                    _manager.Dispose();
                    _manager = null;
                });
            }

            void OnAuthorizationChanged(object sender, CLAuthorizationChangedEventArgs e)
            {
                _service.UpdateServiceState();
            }

            void OnFailed(object sender, NSErrorEventArgs e)
            {
            }

            void OnLocationsUpdated(object sender, CLLocationsUpdatedEventArgs e)
            {
                CLLocation[] newLocations = e.Locations;

                if (newLocations == null || newLocations.Length == 0)
                {
                    return;
                }

                // Select the most accurate location in the batch.
                double bestAccuracy = double.PositiveInfinity;
                Location bestLocation = EnCore.Location.Unknown;

                foreach (CLLocation location in newLocations)
                {
                    double accuracy = location.HorizontalAccuracy;

                    // A negative HorizontalAccuracy marks an invalid fix. Using <= lets ties go to
                    // the later entry: for accuracies 65, -1, 10, 10, the last entry wins.
                    if (accuracy >= 0 && accuracy <= bestAccuracy)
                    {
                        bestAccuracy = accuracy;

                        bestLocation = new Location(location.Coordinate.Latitude, location.Coordinate.Longitude);
                    }

                    // Each CLLocation is disposed right after its coordinates are copied into a
                    // managed Location.
                    location.Dispose();
                }

                // Values that report Undefined are not published, so subscribers and the service
                // fields only receive fixes that passed the accuracy check.
                if (bestLocation.Undefined)
                {
                    return;
                }

                OnLocationChanged(bestLocation);
            }

            CLLocationManager GetManager()
            {
                // Reads the usage string from the app's Info.plist. A missing or blank value
                // throws before any manager exists.
                string usageDescription = NSBundle.MainBundle.InfoDictionary
                    .ObjectForKey(new NSString("NSLocationWhenInUseUsageDescription")) as NSString;

                if (string.IsNullOrWhiteSpace(usageDescription))
                {
                    throw new InvalidOperationException(
                        "EnCore.Location.iOS requires a non-empty NSLocationWhenInUseUsageDescription in Info.plist.");
                }

                CLLocationManager manager = new CLLocationManager();

                // Prompts only while the status is undetermined. The user's answer arrives through
                // AuthorizationChanged and then UpdateServiceState.
                if (CLLocationManager.Status == CLAuthorizationStatus.NotDetermined)
                {
                    manager.RequestWhenInUseAuthorization();
                }

                return manager;
            }

            /// <summary>
            /// The service fields are written before either event fires, so handlers, including
            /// TryGetLocation's one-shot completion, see the new fix through the service's
            /// Location.
            /// </summary>
            void OnLocationChanged(Location location)
            {
                _lastKnownLocation = location;

                _service._lastKnownLocation = location;
                _service._lastLocationUpdateTime = DateTime.Now;

                LocationChanged?.Invoke();
                _service._handler?.Invoke();
            }

            public void Dispose()
            {
                // Only stops and releases the manager; handlers attached to this listener's
                // LocationChanged stay attached.
                StopGeolocatorListening();
            }
        }
    }
}
