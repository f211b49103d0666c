/*
 * Wraps one recorded log event for display in a list. It exposes the event's readings as formatted
 * strings and its inputs as TriStateLed states. Every value is recomputed from the event on each
 * read. Only the selection flag changes after construction, and it alone raises PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using G818Sys;

namespace TransportApp
{
    public class LogEntry : INotifyPropertyChanged
    {
        public BasicLogEvent Event { get; protected set; }
        /// <summary>
        /// Filled once in the constructor through ledStateMap, so an input value of 3 appears here
        /// as Latched, while the LV, VV, LLP and TKP properties show it as Disabled.
        /// </summary>
        public TriStateLed.State[] Leds { get; protected set; }
        public TriStateLed.State Permit => getPermit();
        public String Volume => Event.Volume.ToString("0.00");
        public String Level => Event.LevelStr;
        public String Temperature => Event.GetTemperatureString();
        /// <summary>
        /// The raw in4to20 value is divided by 100, so 1234 shows as "12.34".
        /// </summary>
        public String Current => (Event.in4to20 / 100.0f).ToString("0.00");

        private bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    // NotSelected is derived from the same field, so both notifications are raised
                    // so that bindings to either one refresh.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotSelected)));
                }
            }
        }

        public bool NotSelected
        {
            get { return !isSelected; }
        }

        public String TimeStamp => getTimeStamp();
        public TriStateLed.State PTO {
            get
            {
                // Any input state other than Ok counts as tripped.
                if (Event.PTO != InputState.Ok) return TriStateLed.State.Tripped;
                return TriStateLed.State.Ok;
            }
        }
        public TriStateLed.State Warning
        {
            get
            {
                if (Event.Horn) return TriStateLed.State.Tripped;
                return TriStateLed.State.Ok;
            }
        }

        public TriStateLed.State Shutdown
        {
            get
            {
                // The test is inverted: a false CR232State shows as Tripped.
                if (!Event.CR232State) return TriStateLed.State.Tripped;
                return TriStateLed.State.Ok;
            }
        }

        /// <summary>
        /// Inputs are read in reverse order, so LV1 is index 7 and TKP is index 0.
        /// </summary>
        public TriStateLed.State LV1 => getLedState(7);
        public TriStateLed.State LV2 => getLedState(6);
        public TriStateLed.State LV3 => getLedState(5);
        public TriStateLed.State VV1 => getLedState(4);
        public TriStateLed.State VV2 => getLedState(3);
        public TriStateLed.State VV3 => getLedState(2);
        public TriStateLed.State LLP => getLedState(1);
        public TriStateLed.State TKP => getLedState(0);

        public String Message => Event.EventDescriptor.ToString();


        /// <summary>
        /// Indexed by the numeric input value: 0 is Ok, 1 is Tripped, 2 is Disabled and 3 is
        /// Latched.
        /// </summary>
        private static readonly TriStateLed.State[] ledStateMap =
        {
            TriStateLed.State.Ok,
            TriStateLed.State.Tripped,
            TriStateLed.State.Disabled,
            TriStateLed.State.Latched,
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        public LogEntry(BasicLogEvent ev)
        {
            Event = ev;
            Leds = new TriStateLed.State[Event.Inputs.Count];
            for(int i = 0; i < Leds.Length;  i++)
            {
                Leds[i] = ledStateMap[(int)Event.Inputs[i]];
            }
        }
        /// <summary>
        /// Values 0 to 2 are cast straight to the enum. An index past the end of Inputs, or any
        /// value of 3 or more, shows as Disabled.
        /// </summary>
        protected TriStateLed.State getLedState(int idx)
        {
            if(idx < Event.Inputs.Count)
            {
                int v = (int)Event.Inputs[idx];
                if (v < 3)
                {
                    return (TriStateLed.State)v;
                }
            }
            return TriStateLed.State.Disabled;
        }

        protected String getTimeStamp()
        {
            // RTC is converted to local time, then formatted with a two-digit year and a 24-hour
            // clock.
            return Event.RTC.ToLocalTime().ToString("MM/dd/yy HH:mm:ss");
        }

        protected TriStateLed.State getPermit()
        {
            // The test is inverted like Shutdown: a false Permit flag shows as Tripped.
            if (!Event.Permit) return TriStateLed.State.Tripped;
            return TriStateLed.State.Ok;
        }

    }
}
