/*
 * Checks the GetResponse<T> extension without a server. A validation reply is written to a
 * temporary file and read back through a file: URI request, so one call covers both parsing the
 * JSON and saving a copy of the raw reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using WeldeRia.MK.Portal.Model;
using Xunit;

namespace WeldeRia.MK.Portal.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void GetResponseReadsTheJsonAndSavesTheCopyItIsAskedFor()
        {
            const string json = "[{\"isValid\":false,\"validationErrors\":[{\"errorMessage\":\"brakNip\",\"propertyName\":\"nip\"}]}]";
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "portal-extensions-" + Guid.NewGuid().ToString("N"))).FullName;
            var source = Path.Combine(folder, "odpowiedz.json");
            // The kopia folder is never created here, so the check on the copy passes only if
            // GetResponse creates that folder before writing the copy.
            var copy = Path.Combine(folder, "kopia", "odpowiedz.json");
            File.WriteAllText(source, json);

            var results = WebRequest.Create(new Uri(source)).GetResponse<EntityValidationResult[]>(copy);

            Assert.Equal("brakNip", results.Single().ValidationErrors.Single().ErrorMessage);
            Assert.Equal(json, File.ReadAllText(copy));
            Directory.Delete(folder, true);
        }
    }
}
