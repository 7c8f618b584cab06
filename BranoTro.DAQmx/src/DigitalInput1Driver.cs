/*
 * Reads one digital input line through an INIDriver, configuring it as an input on construction
 * and optionally inverting what it reads.
 */
namespace BranoTro.DAQmx
{
    public class DigitalInput1Driver
    {
        private INIDriver _niDriver;
        private int _port;
        private int _line;
        private bool _inverted;

        public DigitalInput1Driver(INIDriver ni_driver, int port, int line, bool inverted)
        {
            _niDriver = ni_driver;
            _port = port;
            _line = line;
            _inverted = inverted;
            _niDriver.SetDIOAsInput(port, line);
        }

        public bool GetStatus(out bool status)
        {
            bool success = _niDriver.GetDIOStatus(_port, _line, out status);
            // The inversion is applied even when the read reports failure.
            if (_inverted)
                status = !status;
            return success;
        }

        public bool Close()
        {
            _niDriver = null;
            return true;
        }
    }
}
