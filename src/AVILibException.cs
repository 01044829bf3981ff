/*
 * Wraps a message in an exception that AVILib throws for every failure it reports.
 */
using System;

namespace AVILibrary
{
    public class AVILibException : ApplicationException
    {
        public AVILibException(string message) : base(message) {}
    }
}
