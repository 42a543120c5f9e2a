/*
 * xUnit tests that build the location service through the iOS location module and drive it with
 * CLLocationManager's static controls: the authorization status, the services switch, simulated
 * fix batches and the request counter. These controls and NSBundle.MainBundle are process-wide, so
 * parallel runs are disabled and the constructor resets them before each test. Each test resolves
 * its own service from a fresh TestBatch and checks state, events and locations right after each
 * control call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CoreLocation;
using EnCore;
using Foundation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LocationServiceTests
    {
        public LocationServiceTests()
        {
            CLLocationManager.LocationServicesEnabled = true;
            CLLocationManager.Status = CLAuthorizationStatus.AuthorizedWhenInUse;
            // Reset because the usage-description test points MainBundle at a temporary folder.
            NSBundle.MainBundle = NSBundle.FromPath(AppContext.BaseDirectory);
        }

        [Fact]
        public void ModuleRegistersAFactoryThatBuildsANewServiceReadingTheStatusOfThatMoment()
        {
            TestBatch batch = Compose();
            ILocationService first = batch.Resolve<ILocationService>();
            CLLocationManager.Status = CLAuthorizationStatus.Denied;
            ILocationService second = batch.Resolve<ILocationService>();

            // Each Resolve runs the registered factory again, so the second service reads the
            // Denied status current at its creation, while the first keeps Available.
            Assert.NotSame(first, second);
            Assert.Equal(LocationServiceState.Available, first.State);
            Assert.Equal(LocationServiceState.Disabled, second.State);
        }

        [Fact]
        public void LocationChangedReportsTheBestValidFixOfEachBatchUntilTheLastSubscriberLeaves()
        {
            ILocationService service = Resolve();
            int raised = 0;
            Action first = () => raised++;
            Action second = () => { };
            service.LocationChanged += first;
            service.LocationChanged += second;

            // Of the four fixes, accuracy -1 is invalid, and the best valid accuracy is 5, shared
            // by (2,2) and (0,0). The expected (0,0) shows that the later fix wins a tie, that
            // (0,0) counts as a defined place, and that a batch raises LocationChanged once.
            CLLocationManager.SimulateLocations(Fix(1, 1, 30), Fix(2, 2, 5), Fix(3, 3, -1), Fix(0, 0, 5));
            DateTime time = service.LastLocationUpdateTime;

            Assert.Equal(1, raised);
            Assert.Equal(new Location(0, 0), service.Location);
            Assert.NotEqual(default, time);

            // A batch with no valid fix leaves the location, the update time and the count
            // unchanged.
            CLLocationManager.SimulateLocations(Fix(5, 5, -1));

            Assert.Equal(1, raised);
            Assert.Equal(new Location(0, 0), service.Location);
            Assert.Equal(time, service.LastLocationUpdateTime);

            // With one subscriber left, updates go on; after the last one leaves, the (8,8) fix is
            // no longer taken.
            service.LocationChanged -= first;
            CLLocationManager.SimulateLocations(Fix(7, 7, 5));
            Assert.Equal(new Location(7, 7), service.Location);

            service.LocationChanged -= second;
            CLLocationManager.SimulateLocations(Fix(8, 8, 5));
            Assert.Equal(new Location(7, 7), service.Location);
        }

        [Fact]
        public void ListenerFollowsFixesExceptWhilePausedAndAfterDispose()
        {
            ILocationListener listener = Resolve().CreateListener();
            int raised = 0;
            listener.LocationChanged += () => raised++;

            CLLocationManager.SimulateLocations(Fix(1, 2, 5));
            Assert.Equal(new Location(1, 2), listener.Location);

            // Two pauses followed by one resume are enough to listen again, so pauses are not
            // counted.
            listener.PauseListening();
            listener.PauseListening();
            CLLocationManager.SimulateLocations(Fix(3, 4, 5));
            Assert.Equal(new Location(1, 2), listener.Location);

            listener.ResumeListening();
            CLLocationManager.SimulateLocations(Fix(5, 6, 5));
            Assert.Equal(new Location(5, 6), listener.Location);

            listener.Dispose();
            CLLocationManager.SimulateLocations(Fix(7, 8, 5));
            Assert.Equal(new Location(5, 6), listener.Location);
            // Two raises: the fixes (1,2) and (5,6), not the one sent while paused or the one sent
            // after disposal.
            Assert.Equal(2, raised);
        }

        [Fact]
        public async Task TryGetLocationGivesANewFixOrAfterTheTimeoutTheLastKnownLocation()
        {
            ILocationService service = Resolve();

            // With no fix yet, the 50 ms wait ends with Unknown.
            Assert.True((await service.TryGetLocation(50)).Undefined);

            Task<Location> pending = service.TryGetLocation(5000);
            CLLocationManager.SimulateLocations(Fix(1, 2, 5));
            // The pending get must finish as soon as the fix arrives, well before its 5000 ms
            // timeout.
            Assert.Same(pending, await Task.WhenAny(pending, Task.Delay(1000)));
            Assert.Equal(new Location(1, 2), await pending);

            // With no new fix, the timeout gives the last known location instead of Unknown.
            Assert.Equal(new Location(1, 2), await service.TryGetLocation(50));
        }

        /// <summary>
        /// AuthorizedWhenInUse with services switched off expects Disabled: the switch overrides
        /// the authorization.
        /// </summary>
        [Theory]
        [InlineData(CLAuthorizationStatus.NotDetermined, true, LocationServiceState.NotDetermined)]
        [InlineData(CLAuthorizationStatus.Restricted, true, LocationServiceState.Restricted)]
        [InlineData(CLAuthorizationStatus.AuthorizedAlways, true, LocationServiceState.Available)]
        [InlineData(CLAuthorizationStatus.AuthorizedWhenInUse, false, LocationServiceState.Disabled)]
        public void StateFollowsTheAuthorizationStatusAndTheServicesSwitch(CLAuthorizationStatus status, bool enabled, LocationServiceState expected)
        {
            CLLocationManager.Status = status;
            CLLocationManager.LocationServicesEnabled = enabled;

            Assert.Equal(expected, Resolve().State);
        }

        [Fact]
        public void StateChangedIsRaisedOnlyWhenAnAuthorizationChangeAltersState()
        {
            ILocationService service = Resolve();
            int raised = 0;
            service.StateChanged += () => raised++;
            Action handler = () => { };
            service.LocationChanged += handler;

            // AuthorizedWhenInUse and AuthorizedAlways both map to Available, so this change
            // raises nothing.
            CLLocationManager.Status = CLAuthorizationStatus.AuthorizedAlways;
            Assert.Equal(0, raised);

            CLLocationManager.Status = CLAuthorizationStatus.Denied;
            Assert.Equal(1, raised);
            Assert.Equal(LocationServiceState.Disabled, service.State);

            service.LocationChanged -= handler;
        }

        [Fact]
        public void PermissionIsRequestedOnlyWhileTheStatusIsNotDetermined()
        {
            ILocationService service = Resolve();
            int requests = CLLocationManager.AuthorizationRequests;

            // The constructor left the status at AuthorizedWhenInUse, so creating a listener asks
            // for nothing.
            service.CreateListener().Dispose();
            Assert.Equal(requests, CLLocationManager.AuthorizationRequests);

            CLLocationManager.Status = CLAuthorizationStatus.NotDetermined;
            // Under NotDetermined, a new listener adds exactly one request.
            service.CreateListener().Dispose();
            Assert.Equal(requests + 1, CLLocationManager.AuthorizationRequests);
        }

        [Theory]
        [InlineData("")]
        [InlineData("<key>NSLocationWhenInUseUsageDescription</key><string></string>")]
        public void ListeningWithoutAUsageDescriptionThrows(string entries)
        {
            DirectoryInfo folder = Directory.CreateTempSubdirectory();
            // The Info.plist either lacks the usage-description key or holds it with an empty
            // string.
            File.WriteAllText(Path.Combine(folder.FullName, "Info.plist"), $"<plist><dict>{entries}</dict></plist>");
            NSBundle.MainBundle = NSBundle.FromPath(folder.FullName);
            ILocationService service = Resolve();

            // The first LocationChanged subscription, which would start updates, is what throws.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => service.LocationChanged += () => { });

            Assert.Contains("NSLocationWhenInUseUsageDescription", error.Message);
            folder.Delete(true);
        }

        static ILocationService Resolve() => Compose().Resolve<ILocationService>();

        static TestBatch Compose()
        {
            TestBatch batch = new TestBatch();
            new IOSLocationModule().RegisterServices(batch);
            return batch;
        }

        static CLLocation Fix(double latitude, double longitude, double accuracy) => new CLLocation(latitude, longitude, accuracy);

        sealed class TestBatch : ICompositionBatch
        {
            readonly Dictionary<Type, Delegate> _factories = new Dictionary<Type, Delegate>();

            public void Replace<T>(Func<T> factory) => _factories[typeof(T)] = factory;

            /// <summary>
            /// The factory is cast back to Func&lt;T&gt; and called; an unregistered type throws
            /// KeyNotFoundException.
            /// </summary>
            public T Resolve<T>() => ((Func<T>)_factories[typeof(T)])();
        }
    }
}
