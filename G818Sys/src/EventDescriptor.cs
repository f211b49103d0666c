/*
 * Names the kinds of events the system distinguishes when recording activity.
 */
namespace G818Sys;

public enum EventDescriptor
{
    Reboot,
    RebootAfterUpdate,
    PeriodicLog,
    PermitLost,
    PermitReset,
    Warning,
    WarningReset,
    WarningOverride,
    UnexpectedReset,
    TerminalConnected
}
