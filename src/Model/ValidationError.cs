/*
 * One server validation error; ProcessWebException throws with its ErrorMessage.
 */
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Model
{
    [DataContract]
    public class ValidationError
    {
        [DataMember(Name = "errorMessage")]
        public string ErrorMessage { get; set; }

        [DataMember(Name = "propertyName")]
        public string PropertyName { get; set; }
    }
}
