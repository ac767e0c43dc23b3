/*
 * Shape of one item of a server error body; ProcessWebException reads an array of these and
 * reports only the first error.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Model
{
    [DataContract]
    public class EntityValidationResult
    {
        /// <summary>
        /// Deserialization skips constructors, so a missing field stays null.
        /// </summary>
        public EntityValidationResult()
        {
            ValidationErrors = new Collection<ValidationError>();
        }

        [DataMember(Name = "validationErrors")]
        public ICollection<ValidationError> ValidationErrors { get; set; }

        [DataMember(Name = "isValid")]
        public bool IsValid { get; set; }
    }
}
