/*
 * WPF validation rules for text input. Two of them check only that non-empty text parses as a
 * double or an int. The other two also require the parsed value to lie within the inclusive Min
 * and Max bounds. Each rule parses with the current culture rather than the cultureInfo argument.
 * A parse failure, or a value that is not a string, is caught and returned as an invalid result
 * with a message instead of an exception.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace BranoTro.Theme.Validators
    {
    public class DoubleRule : System.Windows.Controls.ValidationRule
        {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
            try
                {
                // Empty text skips parsing and counts as valid. A null or non-string value throws
                // inside the try and is reported as not a number.
                if (((string)value).Length > 0)
                    double.Parse((string)value);
                }
            catch (Exception)
                {
                return new ValidationResult(false, "Please enter a number");
                }

            return new ValidationResult(true, null);
            }
        }

    public class IntRule : System.Windows.Controls.ValidationRule
        {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
            try
                {
                if (((string)value).Length > 0)
                    int.Parse((string)value);
                }
            catch (Exception)
                {
                return new ValidationResult(false, "Please enter an integer");
                }

            return new ValidationResult(true, null);
            }
        }

    public class DoubleRangeRule : System.Windows.Controls.ValidationRule
        {
        public double Min { get; set; }

        public double Max { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
            // Empty text leaves d at 0, so it passes only when 0 lies in the range. For example,
            // with Min 1 and Max 10, empty text fails with the range message.
            double d = 0;

            try
                {
                if (((string)value).Length > 0)
                    d = double.Parse((string)value);
                }
            catch (Exception e)
                {
                // The parser's exception message is appended, so format and overflow errors are
                // reported in different words.
                return new ValidationResult(false, "Illegal characters or " + e.Message);
                }

            // Both bounds are inclusive: with Min 0 and Max 5, an input of 5 passes and 5.01
            // fails.
            if ((d < Min) || (d > Max))
                {
                return new ValidationResult(false, "Please enter value in the range: " + Min + " - " + Max + ".");
                }

            return new ValidationResult(true, null);
            }
        }

    public class IntRangeRule : System.Windows.Controls.ValidationRule
        {
        public int Min { get; set; }

        public int Max { get; set; }


        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
            // As in DoubleRangeRule, empty text leaves i at 0, and 0 is then checked against Min
            // and Max.
            int i = 0;

            try
                {
                if (((string)value).Length > 0)
                    i = int.Parse((string)value);
                }
            catch (Exception e)
                {
                return new ValidationResult(false, "Illegal characters or " + e.Message);
                }

            if ((i < Min) || (i > Max))
                {
                return new ValidationResult(false, "Please enter value in the range: " + Min + " - " + Max + ".");
                }

            return new ValidationResult(true, null);
            }
        }
    }
