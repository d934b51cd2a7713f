/*
 * Raised when the printer socket cannot open, a write or reply read fails, or a printer probe gets
 * no answer.
 */
using System;

namespace MiniReader.Application.Printing
{
    public class PrintingException : Exception
    {
        public PrintingException()
            : base()
        {
        }

        public PrintingException(string message)
            : base(message)
        {
        }

        public PrintingException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
