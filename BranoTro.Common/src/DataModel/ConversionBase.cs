/*
 * Converts raw readings into another unit through a selectable model, and fits that model's
 * parameters from measured and expected calibration pairs. ConversionBase holds the model kind,
 * target unit, parameter list and pairs; with model None, Convert passes the value through, and
 * each subclass supplies its formula, its pair-count limits and its Calibrate. Callers add pairs
 * (at most one per expected value), check CanCalibration, then call Calibrate, which replaces
 * Parameters. The Steinhart–Hart subclass also keeps a derived model object, which Calibrate,
 * Initialize or a parameter-taking constructor must build before Convert can run.
 */
using static BranoTro.Common.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoTro.Common.DataModel
{
    public class ConversionBase
    {
        [JsonProperty]
        public ConversionModel Model { get; protected set; }
        [JsonProperty]
        public string ConvertedUnit { get; protected set; }
        [JsonProperty]
        public List<double> Parameters { get; protected set; }
        [JsonProperty]
        public List<CalibrationPair> CalibrationPairs { get; protected set; }
        /// <summary>
        /// These limits throw on the base class, so CanCalibration on a plain ConversionBase throws
        /// once any pairs exist.
        /// </summary>
        public virtual int MinNumberOfCalibrationParis { get => throw new Exception("not implemented"); }
        public virtual int MaxNumberOfCalibrationParis { get => throw new Exception("not implemented"); }

        /// <summary>
        /// ConvertedUnit and CalibrationPairs stay null here; InitCalibration creates the list when
        /// the first pair is added.
        /// </summary>
        public ConversionBase()
        {
            Model = ConversionModel.None;
            Parameters = null;
        }

        public ConversionBase(ConversionModel model, string convertedUnit, List<double> parameters)
        {
            Model = model;
            ConvertedUnit = convertedUnit;
            Parameters = parameters;
        }

        public virtual double Convert(double x)
        {
            if (Model == ConversionModel.None)
                return x;
            else throw new Exception("not implemented");
        }

        public virtual bool Calibrate()
        {
            throw new Exception("not implemented");
        }
        public virtual bool Initialize()
        {
            throw new Exception("not implemented");
        }
        public void InitCalibration()
        {
            if (CalibrationPairs == null)
                CalibrationPairs = new List<CalibrationPair>();
        }
        /// <summary>
        /// Expected acts as a key, compared by exact double equality. Adding (Measured 1.2,
        /// Expected 10) and then (1.3, 10) leaves only the second pair.
        /// </summary>
        public void AddCalibrationPoint(CalibrationPair pair)
        {
            InitCalibration();
            CalibrationPairs.RemoveAll(x => x.Expected == pair.Expected);
            CalibrationPairs.Add(pair);
        }

        public void ClearCalibrationPoints()
        {
            CalibrationPairs?.Clear();
        }

        public void RemoveCalibrationPoints(double expected)
        {
            CalibrationPairs?.RemoveAll(x => x.Expected == expected);
        }

        /// <summary>
        /// A null list means no pairs yet. Linear accepts 2 or more pairs, Poly2 accepts 3 or more,
        /// and Steinhart–Hart accepts exactly 3.
        /// </summary>
        public bool CanCalibration()
        {
            if (CalibrationPairs == null) return false;
            return CalibrationPairs.Count >= MinNumberOfCalibrationParis && CalibrationPairs.Count <= MaxNumberOfCalibrationParis;
        }
    }

    /// <summary>
    /// Calibration fits Expected as a function of Measured, so Convert maps a raw measured value
    /// onto the expected scale.
    /// </summary>
    public class CalibrationPair
    {
        [JsonProperty]
        public double Measured { get; set; }
        [JsonProperty]
        public double Expected { get; set; }
    }

    public class LinearConversion : ConversionBase
    {
        public LinearConversion()
        {
        }
        public LinearConversion(string convertedUnit, List<double> parameters) : base(ConversionModel.Linear, convertedUnit, parameters)
        {
        }
        public override int MinNumberOfCalibrationParis => 2;
        public override int MaxNumberOfCalibrationParis => int.MaxValue;

        /// <summary>
        /// Parameters[0] is the constant term and Parameters[1] the slope; with [1, 2] and x = 3,
        /// the result is 1 + 2·3 = 7.
        /// </summary>
        public override double Convert(double x)
        {
            if (Parameters == null || Parameters.Count != 2)
                throw new Exception("Incorrect parameters for Linear Conversion");
            return Parameters[0] + Parameters[1] * x;
        }

        /// <summary>
        /// Pairs are copied in list order into parallel arrays and fitted with a degree-1
        /// polynomial. Any exception, including a null pair list, returns false and leaves
        /// Parameters unchanged, because the assignment happens only after the fit succeeds.
        /// </summary>
        public override bool Calibrate()
        {
            bool rst = true;
            try
            {
                double[] measured = new double[CalibrationPairs.Count];
                double[] expected = new double[CalibrationPairs.Count];
                for (int i = 0; i < measured.Length; i++)
                {
                    measured[i] = CalibrationPairs[i].Measured;
                    expected[i] = CalibrationPairs[i].Expected;
                }
                Parameters = CurveFitting.FitPolynomialWithGivenDegree(measured, expected, 1).ToList();
            }
            catch
            {
                rst = false;
            }
            return rst;
        }
    }

    public class Poly2Conversion : ConversionBase
    {
        public Poly2Conversion()
        {
        }
        public Poly2Conversion(string convertedUnit, List<double> parameters) : base(ConversionModel.Poly2, convertedUnit, parameters)
        {
        }
        public override int MinNumberOfCalibrationParis => 3;
        public override int MaxNumberOfCalibrationParis => int.MaxValue;

        /// <summary>
        /// With [1, 0, 2] and x = 3, the result is 1 + 0·3 + 2·9 = 19.
        /// </summary>
        public override double Convert(double x)
        {
            if (Parameters == null || Parameters.Count != 3)
                throw new Exception("Incorrect parameters for Poly Conversion");
            return Parameters[0] + Parameters[1] * x + Parameters[2] * x * x;
        }

        /// <summary>
        /// Works like the linear Calibrate but with degree 2, so three coefficients come back in
        /// constant-first order for Convert.
        /// </summary>
        public override bool Calibrate()
        {
            bool rst = true;
            try
            {
                double[] measured = new double[CalibrationPairs.Count];
                double[] expected = new double[CalibrationPairs.Count];
                for (int i = 0; i < measured.Length; i++)
                {
                    measured[i] = CalibrationPairs[i].Measured;
                    expected[i] = CalibrationPairs[i].Expected;
                }
                Parameters = CurveFitting.FitPolynomialWithGivenDegree(measured, expected, 2).ToList();
            }
            catch
            {
                rst = false;
            }
            return rst;
        }
    }

    public class SteinhartHartConversion : ConversionBase
    {
        /// <summary>
        /// Null after the parameterless constructor until Initialize or Calibrate runs, and Convert
        /// throws while it is null.
        /// </summary>
        Steinhart_HartModel SH;
        public SteinhartHartConversion()
        {
        }

        /// <summary>
        /// Needs at least six parameters; a shorter list throws on indexing, and a null list throws
        /// before the model is built.
        /// </summary>
        public SteinhartHartConversion(string convertedUnit, List<double> parameters) : base(ConversionModel.SteinhartHart, convertedUnit, parameters)
        {
            SH = new Steinhart_HartModel(Parameters[0], Parameters[1], Parameters[2], Parameters[3], Parameters[4], Parameters[5]);
        }

        /// <summary>
        /// Starts from the default parameters, so Convert works at once without calibration.
        /// </summary>
        public SteinhartHartConversion(string convertedUnit) : base(ConversionModel.SteinhartHart, convertedUnit, defaultParameters)
        {
            SH = new Steinhart_HartModel(Parameters[0], Parameters[1], Parameters[2], Parameters[3], Parameters[4], Parameters[5]);
        }
        public override int MinNumberOfCalibrationParis => 3;
        public override int MaxNumberOfCalibrationParis => 3;

        public override double Convert(double x)
        {
            if (SH == null)
            {
                throw new Exception("No conversion model created");
            }
            return Voltage2Temperature(x);
        }

        /// <summary>
        /// With fewer than three pairs it falls back to the defaults and returns false, but still
        /// rebuilds the model. With more than three pairs, only the first three are used. This
        /// method has no try/catch, so a null pair list throws.
        /// </summary>
        public override bool Calibrate()
        {
            bool rst = true;
            if (CalibrationPairs.Count < 3)
            {
                rst = false;
                Parameters = defaultParameters;
            }
            else
            {
                // The layout is three expected temperatures in Celsius, then three resistances
                // computed from the matching measured voltages, which matches the model
                // constructor's (t1, t2, t3, r1, r2, r3) order.
                Parameters = new List<double>() { CalibrationPairs[0].Expected, CalibrationPairs[1].Expected, CalibrationPairs[2].Expected, 
                    Voltage2Resistance(CalibrationPairs[0].Measured), Voltage2Resistance(CalibrationPairs[1].Measured), Voltage2Resistance(CalibrationPairs[2].Measured) };
            }
            SH = new Steinhart_HartModel(Parameters[0], Parameters[1], Parameters[2], Parameters[3], Parameters[4], Parameters[5]);
            return rst;
        }
        
        /// <summary>
        /// Rebuilds the model from Parameters, which is needed after deserialization because only
        /// the list is stored.
        /// </summary>
        public override bool Initialize()
        {
            if (Parameters == null || Parameters.Count != 6)
                throw new Exception("Incorrect parameters for Steinhart-Hart Conversion");
            SH = new Steinhart_HartModel(Parameters[0], Parameters[1], Parameters[2], Parameters[3], Parameters[4], Parameters[5]);
            return true;
        }

        public double Voltage2Temperature(double voltage)
        {
            double resistance = Voltage2Resistance(voltage);
            return Steinhart_HartModel.Kelvin2Celsius(SH.Resistance2Temperature(resistance));
        }

        /// <summary>
        /// For Vo = 2 V: 75000·4300·(4.096 − 2) / (2·79300 − 4300·4.096) ≈ 4794.5, minus 100 gives
        /// about 4694.5 Ω. The denominator is zero near Vo ≈ 0.222 V, and below that the result is
        /// negative.
        /// </summary>
        public static double Voltage2Resistance(double Vo) //Vo: 0-5 V
        {
            int Ra = 100;   // 100 Ohms
            double R1 = 4300;  // 4.3 kOhms
            double R2 = 75000; // 75 kOhms
            double V1 = 4.096;

            return (R2 * R1 * (V1 - Vo)) / (Vo * (R2 + R1) - R1 * V1) - Ra;
        }

        /// <summary>
        /// Three temperatures in Celsius followed by three resistances. Calibrate assigns this same
        /// list instance to Parameters, not a copy.
        /// </summary>
        private static readonly List<double> defaultParameters = new List<double>(new double[] { -40, 20, 50, 336098, 12493, 3601 });
    }


    /// <summary>
    /// Fits 1/T = A + B·ln R + C·(ln R)³ through three (temperature, resistance) points. A, B and C
    /// are recomputed from the stored points on every access.
    /// </summary>
    public class Steinhart_HartModel
    {
        private double R1 { get; set; }
        private double R2 { get; set; }
        private double R3 { get; set; }
        private double T1 { get; set; }
        private double T2 { get; set; }
        private double T3 { get; set; }

        private double L1 { get => Math.Log(R1); }
        private double L2 { get => Math.Log(R2); }
        private double L3 { get => Math.Log(R3); }
        private double Y1 { get => 1.0 / T1; }
        private double Y2 { get => 1.0 / T2; }
        private double Y3 { get => 1.0 / T3; }

        /// <summary>
        /// Each gamma is the slope of 1/T against ln R, measured from point 1 to point 2 or point
        /// 3.
        /// </summary>
        private double gamma2 { get => (Y2 - Y1) / (L2 - L1); }
        private double gamma3 { get => (Y3 - Y1) / (L3 - L1); }

        /// <summary>
        /// C comes from how the two slopes differ; B and A then follow by substituting back, so A =
        /// Y1 − B·L1 − C·L1³.
        /// </summary>
        private double C { get => (gamma3 - gamma2) / (L3 - L2) / (L1 + L2 + L3); }
        private double B { get => gamma2 - C * ((L1 * L1 + L1 * L2 + L2 * L2)); }
        private double A { get => Y1 - L1 * (B + C * L1 * L1); }

        /// <summary>
        /// Temperatures are taken as Celsius and shifted by 273 unless Kelvin is true; resistances
        /// are used as given.
        /// </summary>
        public Steinhart_HartModel(double t1, double t2, double t3, double r1, double r2, double r3, bool Kelvin = false)
        {
            R1 = r1;
            R2 = r2;
            R3 = r3;
            if (Kelvin)
            {
                T1 = t1;
                T2 = t2;
                T3 = t3;
            }
            else
            {
                T1 = Celsius2Kelvin(t1);
                T2 = Celsius2Kelvin(t2);
                T3 = Celsius2Kelvin(t3);
            }
        }

        /// <summary>
        /// Returns a temperature in Kelvin
        /// </summary>
        public double Resistance2Temperature(double R)
        {
            // Negative resistances, such as those from very low voltages, and any colder result
            // are clamped to 173 K, which Kelvin2Celsius turns into −100 °C.
            if (R < 0) return 273 - 100;
            return Math.Max(273 - 100, 1 / (A + B * Math.Log(R) + C * Math.Pow(Math.Log(R), 3)));
        }

        public static double Kelvin2Celsius(double kelvin)
        {
            return kelvin - 273;
        }

        public static double Celsius2Kelvin(double celsius)
        {
            return celsius + 273;
        }
    }
}
