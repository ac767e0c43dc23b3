/*
 * Finds and applies query-string formatters. FormattersCollection maps a subject type to a
 * factory, Find builds the formatter for an IUrlFormattable, and Formatter<T> routes the untyped
 * IFormatter call to a typed ToQuery.
 */
using System;
using System.Collections.Generic;
using WeldeRia.MK.Portal.Exceptions;

namespace WeldeRia.MK.Portal.Formatters
{
    [Serializable]
    public class FormattersCollection : Dictionary<Type, Func<IFormatter>>
    {
        public FormattersCollection()
        {
        }

        public FormattersCollection(IDictionary<Type, Func<IFormatter>> dict) : base(dict)
        {
        }

        protected FormattersCollection(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }

        /// <summary>
        /// Returns the first entry whose key is the subject's runtime type or a base class or
        /// interface of it, calling that factory on each call. Dictionary enumeration order is
        /// unspecified, so when keys overlap, which formatter wins is not defined.
        /// </summary>
        public IFormatter Find(IUrlFormattable formattable)
        {
            if (formattable == null)
            {
                throw new ArgumentNullException(nameof(formattable));
            }

            foreach (var mapping in this)
            {
                if (mapping.Key.IsAssignableFrom(formattable.GetType()))
                {
                    return mapping.Value();
                }
            }
            throw new PortalException("Can not find formatter for: " + formattable.GetType().Name);
        }
    }

    public abstract class Formatter<T> : IFormatter<T>
    {
        public abstract string ToQuery(T subject);

        /// <summary>
        /// Returns null for a null subject and throws ArgumentException when the subject is not a
        /// T.
        /// </summary>
        public string ToQuery(object subject)
        {
            if (subject == null)
            {
                return null;
            }
            if (!typeof(T).IsAssignableFrom(subject.GetType()))
            {
                throw new ArgumentException(nameof(subject));
            }
            return ToQuery((T) subject);
        }
    }
}
