/*
 * Portal error whose message is always the server code loginFailed.
 */
using System;

namespace WeldeRia.MK.Portal.Exceptions
{
    [Serializable]
    public class LoginFailedException : PortalException
    {
        public LoginFailedException() : base("loginFailed")
        {
        }
    }
}
