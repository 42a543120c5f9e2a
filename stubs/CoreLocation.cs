// A stand-in for the iOS SDK's CoreLocation bindings, which can't be had here: the members the library
// calls, and controls on CLLocationManager with which a program or a test plays the device and the user.
using System;
using System.Collections.Generic;
using Foundation;

namespace CoreLocation
{
    /// <summary>The user's answer to the app's request for location services.</summary>
    public enum CLAuthorizationStatus
    {
        NotDetermined,
        Restricted,
        Denied,
        AuthorizedAlways,
        AuthorizedWhenInUse
    }

    /// <summary>A position in degrees.</summary>
    public struct CLLocationCoordinate2D
    {
        public double Latitude;
        public double Longitude;
    }

    /// <summary>A fix: a position, and its accuracy in meters, negative for an invalid fix.</summary>
    public class CLLocation : NSObject
    {
        public const double AccuracyNearestTenMeters = 10;

        public CLLocation(double latitude, double longitude, double horizontalAccuracy)
        {
            Coordinate = new CLLocationCoordinate2D { Latitude = latitude, Longitude = longitude };
            HorizontalAccuracy = horizontalAccuracy;
        }

        public CLLocationCoordinate2D Coordinate { get; }

        public double HorizontalAccuracy { get; }
    }

    /// <summary>The arguments of an authorization change.</summary>
    public class CLAuthorizationChangedEventArgs : EventArgs
    {
    }

    /// <summary>A batch of fixes, oldest first.</summary>
    public class CLLocationsUpdatedEventArgs : EventArgs
    {
        public CLLocationsUpdatedEventArgs(CLLocation[] locations)
        {
            Locations = locations;
        }

        public CLLocation[] Locations { get; }
    }

    /// <summary>Delivers fixes and authorization changes; DesiredAccuracy and DistanceFilter are not applied.</summary>
    public class CLLocationManager : NSObject
    {
        static readonly List<CLLocationManager> _managers = new List<CLLocationManager>();

        bool _updating;
        bool _disposed;

        public CLLocationManager()
        {
            lock (_managers)
            {
                _managers.Add(this);
            }
        }

        /// <summary>Control: whether location services are on; starts true.</summary>
        public static bool LocationServicesEnabled { get; set; } = true;

        /// <summary>Control: the user's answer; setting it raises AuthorizationChanged on every manager not yet disposed.</summary>
        public static CLAuthorizationStatus Status
        {
            get;
            set
            {
                field = value;

                OnEachManager(manager =>
                {
                    if (!manager._disposed)
                    {
                        manager.AuthorizationChanged?.Invoke(manager, new CLAuthorizationChangedEventArgs());
                    }
                });
            }
        }

        /// <summary>Control: how many times RequestWhenInUseAuthorization was called.</summary>
        public static int AuthorizationRequests { get; private set; }

        /// <summary>Control: hands a batch to every updating manager while services are on and the app is authorized.</summary>
        public static void SimulateLocations(params CLLocation[] locations)
        {
            OnEachManager(manager =>
            {
                if (manager._updating && LocationServicesEnabled && Status >= CLAuthorizationStatus.AuthorizedAlways)
                {
                    manager.LocationsUpdated?.Invoke(manager, new CLLocationsUpdatedEventArgs(locations));
                }
            });
        }

        public double DesiredAccuracy { get; set; }

        public double DistanceFilter { get; set; }

        public event EventHandler<CLAuthorizationChangedEventArgs> AuthorizationChanged;

        public event EventHandler<CLLocationsUpdatedEventArgs> LocationsUpdated;

        public void StartUpdatingLocation() => _updating = true;

        public void StopUpdatingLocation() => _updating = false;

        public void RequestWhenInUseAuthorization() => AuthorizationRequests++;

        public override void Dispose()
        {
            _updating = false;
            _disposed = true;

            lock (_managers)
            {
                _managers.Remove(this);
            }
        }

        static void OnEachManager(Action<CLLocationManager> action)
        {
            CLLocationManager[] managers;

            // A copy, as a handler may stop and dispose its manager during the call.
            lock (_managers)
            {
                managers = _managers.ToArray();
            }

            foreach (CLLocationManager manager in managers)
            {
                manager.BeginInvokeOnMainThread(() => action(manager));
            }
        }
    }
}
