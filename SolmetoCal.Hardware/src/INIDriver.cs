/*
 * Contract for an analog-input source: call Initialize first, then GetValues returns the latest
 * readings.
 */
using System.Collections.Generic;

namespace SolmetoCal.Hardware
{
    public interface INIDriver
    {
        string SerialNumber { get;  }

        bool IsInitialized { get; }

        bool Initialize(string sn, int firstAIChannel, int lastAIChannel, int numAIChannels);

        List<double> GetValues();

    }
}
