namespace EnCore
{
    /// <summary>
    /// The state of the device's location services for this app.
    /// </summary>
    public enum LocationServiceState
    {
        /// <summary>The user has not yet answered the permission prompt.</summary>
        NotDetermined,

        /// <summary>Not allowed, and the user cannot change that.</summary>
        Restricted,

        /// <summary>Location services are turned off, or the user denied the app their use.</summary>
        Disabled,

        /// <summary>The app may use location services.</summary>
        Available
    }
}
