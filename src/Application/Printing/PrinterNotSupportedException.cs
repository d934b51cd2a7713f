/*
 * Exception type with three constructors that pass their arguments straight to Exception, adding
 * no fields or behavior.
 */
using System;

namespace MiniReader.Application.Printing
{
    public class PrinterNotSupportedException : Exception
    {
        public PrinterNotSupportedException()
        {
        }

        public PrinterNotSupportedException(string message) : base(message)
        {
        }

        public PrinterNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
