/*
 * Login body with name and password JSON fields; the debugger display shows only Name, not the
 * password.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace WeldeRia.MK.Portal.Model
{
    [DataContract]
    [DebuggerDisplay("{Name}")]
    public class UserAuthenticationRequest
    {
        [DataMember(Name = "name")]
        public String Name { get; set; }

        [DataMember(Name = "password")]
        public String Password { get; set; }
    }
}
