/*
 * CalManager implements these: init, home, autofocus, clamp and unclamp each look up the active
 * instrument first and show an error toast when none matches; LoadPageParameters returns
 * name-to-text pairs for one page.
 */
using System.Collections.Generic;

using BrineTo.DataModel;

namespace SolmetoCal.Controls
{
    /// <summary>
    /// Calibration operations exposed to callers.
    /// </summary>
    public interface ICalManager
    {
        Dictionary<string, string> LoadPageParameters(string pgName);
        void OnInitCalSystem(CalibrateType cType);
        void OnHomeAllCalSystem(CalibrateType cType);
        void OnAutoFocusCalSystem(AutoFocusParameters parameter);
        void OnClamp();
        void OnUnclamp();

        void OnDelayTurnOffLight(int timeDelay_ms);
    }
}
