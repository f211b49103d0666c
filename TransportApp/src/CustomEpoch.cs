/*
 * Converts UTC times to and from whole seconds since a fixed UTC epoch, stored in a 32-bit
 * unsigned value.
 */
namespace TransportApp
{
    using System;

    public static class CustomEpoch
    {
        private static readonly DateTime Epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);


        public static uint Encode ( DateTime utc)
        {
            if (utc.Kind != DateTimeKind.Utc)
                throw new ArgumentException("DateTime must be UTC", nameof(utc));

            var seconds = (utc - Epoch).TotalSeconds;
            if (seconds < 0 || seconds > uint.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(utc), "DateTime out of range for 32-bit seconds");

            // The cast drops fractions, so 90.7 seconds past the epoch encodes as 90 and decodes
            // back 0.7 seconds earlier.
            return (uint)seconds;
        }

        public static DateTime Decode ( uint seconds)
        {
            return Epoch.AddSeconds(seconds);
        }


    }
}
