/*
 * Binary attachment reference serialized as JSON with uid, fileName and hash fields; the debugger
 * display shows all three.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Model
{
    [DataContract]
    [DebuggerDisplay("{Uid} {FileName} {Hash}")]
    public class LedgerEntryBinaryData
    {
        [DataMember(Name = "uid")]
        public string Uid { get; set; }

        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        [DataMember(Name = "hash")]
        public string Hash { get; set; }
    }
}
