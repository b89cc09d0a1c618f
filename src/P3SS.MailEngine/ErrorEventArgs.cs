/*
 * Holds one message string for the error, debug and information events of the mail clients; the
 * parameterless constructor starts it empty.
 */
using System;

namespace P3SS.MailEngine
{
    public class ErrorEventArgs : EventArgs
    {
        private string errorMessage;

        public ErrorEventArgs(string inErrorMessage)
        {
            errorMessage = inErrorMessage;
        }

        public ErrorEventArgs()
        {
            errorMessage = "";
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

    }
}
