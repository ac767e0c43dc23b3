/*
 * Exception with the four standard constructors, including the protected serialization constructor
 * that [Serializable] needs for binary deserialization; GetObjectData only delegates to the base
 * because the class adds no state.
 */
using System;
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Exceptions
{
    [Serializable]
    public class PaymentRequiredException : Exception
    {
        public PaymentRequiredException()
        {
        }

        public PaymentRequiredException(string message) : base(message)
        {
        }

        public PaymentRequiredException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected PaymentRequiredException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
