using System;

namespace WeldeRia.MK.Portal.Example
{
    /// <summary>
    /// What a calling program does with the library: signs in, sends a file and reads it back,
    /// prints the documents and signs out. Arguments: USER PASSWORD FILE.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            IPortalApi api = new PortalApi();
            if (!api.LoginWithUserName(Environment.Local, args[0], args[1]))
            {
                Console.Error.WriteLine("Logowanie nie powiodło się: sprawdź nazwę użytkownika i hasło.");
                return 1;
            }

            var hash = api.PostBinaryData(args[2]);
            Console.WriteLine("Skrót pliku: " + hash);
            Console.WriteLine("Pobrano bajtów: " + api.GetBinaryData(null, hash).Length);
            Console.WriteLine("Dokumenty:");
            Console.Write(api.GetDocuments(null, null, null));

            api.Logout();
            return 0;
        }
    }
}
