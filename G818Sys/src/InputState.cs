/*
 * Lists the states an input can be in: ok, tripped, disabled, latched.
 */
namespace G818Sys;

public enum InputState
{
    Ok,
    Tripped,
    Disabled,
    Latched
}
