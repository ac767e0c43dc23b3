/*
 * Data contract with three string members for key, NIP and signature, serialized under lowercase
 * member names.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Model
{
    [DataContract]
    [DebuggerDisplay("{Nip}")]
    public class AuthenticationTokenRequest
    {
        /// <summary>
        /// Each DataMember Name fixes the serialized name separately from the C# property name.
        /// </summary>
        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "nip")]
        public string Nip { get; set; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }
    }
}
