namespace G808BT3Sys;

/// <summary>
/// The event of a log record (5 bits); values from 15 up are shown as "Undefined".
/// </summary>
public enum EventDescriptor
{
    Reboot,
    RebootAfterUpdate,
    PeriodicLog,
    RiseAlarm,
    RiseReset,
    WarningAlarm,
    WarningReset,
    OverflowAlarm,
    OverflowReset,
    TemperatureAlarm,
    TemperatureReset,
    RiseOverride,
    WarningOverride,
    TemperatureOverride,
    SettingsChanged
}

/// <summary>
/// The state of a tank in a log record (2 bits): any value but OK is shown instead of the volume.
/// </summary>
public enum BarLogMode
{
    OK,
    NoL,
    NoCal,
    WrongBar
}
