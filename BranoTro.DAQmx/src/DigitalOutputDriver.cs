/*
 * Drives one digital output line through an INIDriver; construction configures it as an output,
 * and On or Off write true or false.
 */
namespace BranoTro.DAQmx
{
    public class DigitalOutputDriver
    {
        private INIDriver _niDriver;
        private int _port;
        private int _line;

        public DigitalOutputDriver(INIDriver ni_driver, int port, int line)
        {
            _niDriver = ni_driver;
            _port = port;
            _line = line;
            _niDriver.SetDIOAsOutput(port, line);
        }

        public bool On()
        {
            return _niDriver.SetDIOStatus(_port, _line, true);
        }

        public bool Off()
        {
            return _niDriver.SetDIOStatus(_port, _line, false);
        }

        public bool Close()
        {
            _niDriver = null;
            return true;
        }
    }
}
