/*
 * Attribute holding a ToReport boolean, copied straight from the constructor argument.
 */
using System;

namespace BranoTro.Common.Attributes
{
    public class ReportableCoreTestAttribute : Attribute
    {
        public bool ToReport { get; }
        public ReportableCoreTestAttribute(bool to_report)
        {
            ToReport = to_report;
        }
    }
}
