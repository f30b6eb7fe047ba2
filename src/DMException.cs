/*
 * Exception whose Message returns exactly the string given to its constructor instead of the base
 * exception's message.
 */
using System;

namespace NordaFen
{
    public class DMException : Exception
    {
        private string message;
        public DMException(string msg)
        {
            this.message = msg;
        }

        public override string Message
        {
            get
            {
                return message;
            }
            
        }
        
    }
}
