/*
 * Attribute holding a ToReport boolean, copied straight from the constructor argument and
 * read-only afterwards.
 */
using System;

namespace BranoTro.Common.Attributes
{
    public class ReportableInstrumentTestAttribute : Attribute
    {
        public bool ToReport { get; }
        public ReportableInstrumentTestAttribute(bool to_report)
        {
            ToReport = to_report;
        }
    }
}
