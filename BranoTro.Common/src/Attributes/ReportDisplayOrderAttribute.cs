/*
 * Attribute holding one integer order value, fixed at construction and read through Order.
 */
using System;

namespace BranoTro.Common.Attributes
{
    public class ReportDisplayOrderAttribute : Attribute
    {
        public int Order { get; }
        public ReportDisplayOrderAttribute(int order)
        {
            Order = order;
        }
    }
}
