/*
 * Exception for portal errors whose message is passed through as given; Extensions fills it with a
 * server validation message or a connection hint. It has no parameterless constructor, so every
 * instance carries a message.
 */
using System;
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Exceptions
{
    [Serializable]
    public class PortalException : Exception
    {
        public PortalException(string message) : base(message)
        {
        }

        public PortalException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected PortalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
