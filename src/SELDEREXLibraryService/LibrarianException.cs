/*
 * Carries an Error code along with the exception message, so a catcher can return that code;
 * ToString puts the code in front of the usual exception text.
 */
using System;

namespace Daybreak.SELDEREXLibraryService
{
    public class LibrarianException : Exception
    {
        public Error Error { get; }

        public LibrarianException(string message, Error error) : base(message)
        {
            Error = error;
        }

        public LibrarianException(string message, Error error, Exception innerException) : base(message, innerException)
        {
            Error = error;
        }

        public override string ToString()
        {
            return $"{Error}: {base.ToString()}";
        }
    }
}
