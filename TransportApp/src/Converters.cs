/*
 * Value converters for bindings: a bool picks a highlight brush, a connection type picks a light-
 * or dark-theme logo file, and a bool picks a border gray suited to the theme. Each returns a
 * fallback when the value has an unexpected type, and none supports converting back.
 */
using ISerialMP;

namespace TransportApp
{
    public class BackGroundConverter : IValueConverter
    {
        public object Convert ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            if (value is bool val)
            {
                if (val == false)
                {
                    return Brush.Transparent;
                }
                else
                {
                    return Brush.CadetBlue;
                }


            }
            // Non-bool values, including null, fall back to no highlight.
            return Brush.Transparent;

        }

        public object ConvertBack ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Used one-way only; a two-way binding would throw here.
            throw new NotImplementedException();
        }
    }

    public class PortToImageConverter : IValueConverter
    {
        public object Convert ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            // This default also covers non-IType values and any enum member other than Ble or Usb.
            var val = "ble_logo.png";

            if (value is IType iType)
            {
                Application? app = Application.Current;
                // Reads the operating system theme, not the app's requested theme used by the
                // border converter below.
                var darkMode = app is not null && app.PlatformAppTheme == AppTheme.Dark;
                switch (iType)
                {
                    case IType.BluetoothLE: { val = darkMode ? "ble_logo_w.png" : "ble_logo.png"; break; }
                    case IType.HID: { val = darkMode ? "usb_logo_w.png" : "usb_logo.png"; break; }
                    default: { break; }
                }
            }
            return val;
        }

        public object ConvertBack ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotImplementedException();
        }
    }

    public class SelectedRecordPortBorderColorConverter : IValueConverter
    {

        public object Convert ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            // Gray covers non-bool values; otherwise selection gives the darker of each theme's
            // pair, e.g. light theme selected Gray, unselected LightGray.
            var val = Brush.Gray;

            if (value is bool selected)
            {

                Application? app = Application.Current;
                var darkMode = app is not null && app.RequestedTheme == AppTheme.Dark;
                if (darkMode)
                {
                    val = selected ? Brush.DarkGray : Brush.Gray;
                }
                else
                {
                    val = selected ? Brush.Gray : Brush.LightGray;
                }
            }

            return val;
        }

        public object ConvertBack ( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return new object();
        }
    }
}
