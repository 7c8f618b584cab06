namespace BrineTo.DataModel
{
    public class CalAutoParameters
    {
        public CalibrateType CalType
        { get; set; }

        public CalAutoParams CalParam
        { get; set; }

        public double Exp
        { get; set; }

        // The focus position at where the calibration target is put into imaging.
        public double FocusPos
        { get; set; }

        public string ParamStr
        { get; set; }

        public double CameraTilt
        { get; set; }

        /// <summary>
        /// Camera tilt always starts at zero.
        /// </summary>
        public CalAutoParameters(CalibrateType calType, CalAutoParams calParam, double exp, double focusPos,
                                    string paramStr)
        {
            CalType = calType;
            CalParam = calParam;
            Exp = exp;
            FocusPos = focusPos;
            ParamStr = paramStr;
            CameraTilt = 0; // this will be updated after camera tilt sweep.
        }
    }
}
