/*
 * Data contract with no members, so serializing it writes no member values.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Model
{
    [DataContract]
    [DebuggerDisplay("{Message}")]
    public class AuthenticationTokenResponse
    {
    }
}
