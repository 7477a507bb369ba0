using System;
using DMCStack.Common;

/// <summary>
/// Common functions for MediaRenderer
/// </summary>
namespace DMCStack.MediaRenderer
{
    //*************************************************
    //MediaRenderer specific exception
    //**************************************************
    public class StandardErrorException : ApplicationException
    {
        //Standard error type
        public StandardError Error { get; private set; }

        //Non-standard error exception
        public StandardErrorException(string message)
            : base(message)
        {
            // A message-only exception is classed as Generic, so callers that switch on Error
            // always get a defined value.
            this.Error = StandardError.Generic;
        }

        //Standared error exception
        public StandardErrorException(StandardError error)
        {
            // The base message stays the ApplicationException default; the detail is carried in
            // Error.
            this.Error = error;
        }
    }
}
