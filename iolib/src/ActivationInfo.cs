/*
 * Pairs an integer index with a date and time value.
 */
using System;

namespace iolib
{
    public class ActivationInfo
    {
        public int Index { get; set; }
        public DateTime Date { get; set; }
    }
}
