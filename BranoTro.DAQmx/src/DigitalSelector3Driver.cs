/*
 * Drives three output lines as a group, configuring all three as outputs on construction and
 * switching each by its index 0 to 2.
 */
namespace BranoTro.DAQmx
{
    public class DigitalSelector3Driver
    {
        private INIDriver _niDriver;
        private int[] _port = new int[3];
        private int[] _line = new int[3];

        public DigitalSelector3Driver(INIDriver ni_driver, int port1, int line1, int port2, int line2, int port3, int line3)
        {
            _niDriver = ni_driver;
            _port[0] = port1;
            _line[0] = line1;
            _port[1] = port2;
            _line[1] = line2;
            _port[2] = port3;
            _line[2] = line3;
            _niDriver.SetDIOAsOutput(_port[0], _line[0]);
            _niDriver.SetDIOAsOutput(_port[1], _line[1]);
            _niDriver.SetDIOAsOutput(_port[2], _line[2]);
        }

        public bool LineOn(int line_index)
        {
            // Indexes outside 0 to 2 return false without touching the driver.
            if ((line_index < 0) || (line_index > 2))
                return false;
            return _niDriver.SetDIOStatus(_port[line_index], _line[line_index], true);
        }

        public bool LineOff(int line_index)
        {
            if ((line_index < 0) || (line_index > 2))
                return false;

            return _niDriver.SetDIOStatus(_port[line_index], _line[line_index], false);
        }

        public bool AllOff()
        {
            // && stops at the first failed write, so the remaining lines are left as they were.
            return (_niDriver.SetDIOStatus(_port[0], _line[0], false) &&
                    _niDriver.SetDIOStatus(_port[1], _line[1], false) &&
                    _niDriver.SetDIOStatus(_port[2], _line[2], false));
        }

        public bool Close()
        {
            return true;
        }
    }
}
