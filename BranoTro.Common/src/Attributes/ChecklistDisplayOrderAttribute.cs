/*
 * Attribute holding one integer order value, fixed at construction and read through Order.
 */
using System;

namespace BranoTro.Common.Attributes
{
    public class ChecklistDisplayOrderAttribute : Attribute
    {
        public int Order { get; }
        public ChecklistDisplayOrderAttribute(int order)
        {
            Order = order;
        }
    }
}
