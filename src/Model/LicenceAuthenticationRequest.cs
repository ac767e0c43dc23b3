/*
 * Login body with nip and signature JSON fields; the debugger display shows Nip.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Model
{
    [DataContract]
    [DebuggerDisplay("{Nip}")]
    public class LicenceAuthenticationRequest
    {
        [DataMember(Name = "nip")]
        public string Nip { get; set; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }
    }
}
