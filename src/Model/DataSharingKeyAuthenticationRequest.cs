/*
 * Login body serialized under the JSON names companyNip, key, nip and signature, given by the
 * DataMember attributes; the debugger display shows only Nip.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Model
{
    [DataContract]
    [DebuggerDisplay("{Nip}")]
    public class DataSharingKeyAuthenticationRequest
    {
        [DataMember(Name = "companyNip")]
        public string CompanyNip { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "nip")]
        public string Nip { get; set; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }
    }
}
