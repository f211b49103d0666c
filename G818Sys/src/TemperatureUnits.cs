/*
 * Lists the temperature scales a reading can be expressed in.
 */
namespace G818Sys;

public enum TemperatureUnits
{
    Celcius,
    Fahrenheit,
    Kelvin
}
