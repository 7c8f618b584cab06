/*
 * Holds a pump volume, speed and settling time, from which it derives a run duration and the
 * settling time in milliseconds.
 */
using System;
using Newtonsoft.Json;

namespace BranoTro.Common.DataModel
{
    public class PumpRunParameters
    {
        public PumpRunParameters()
        {
            Volume = 0;
            Speed = 0;
            SettlingTime = 0; // in minutes
        }

        public PumpRunParameters(double vol, double speed)
        {
            Volume = vol;
            Speed = speed;
            SettlingTime = 0;
        }

        public PumpRunParameters(double vol, double speed, double settlingTime)
        {
            Volume = vol;
            Speed = speed;
            SettlingTime = settlingTime;
        }

        public PumpRunParameters(double vol, double speed, int whichPump, double settlingTime)
        {
            Volume = vol;
            Speed = speed;
            SettlingTime = settlingTime;
        }

        public double Volume { get; set; } = 0;

        public double Speed { get; set; } = 0;

        public double SettlingTime { get; set; } = 0; // in minutes

        [JsonIgnore]
        public double Duration
        {
            get
            {
                // A zero Speed gives a duration of 0, settling time included, instead of dividing
                // by zero. Otherwise volume 10, speed 2 and settling 1.5 give 10 / 2 + 1.5 = 6.5.
                if (Speed == 0)
                    return 0;

                return (Volume / Speed) + SettlingTime;
            }
        }

        [JsonIgnore]
        public int SettlingTimeInMs   // in milliseconds
        {
            // Settling time is in minutes, so 1.5 becomes 90000 ms, rounded to the nearest
            // millisecond.
            get => (int)Math.Round(SettlingTime * 60.0 * 1000.0);
        }
    }
}
