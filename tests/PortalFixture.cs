using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace WeldeRia.MK.Portal.Tests
{
    /// <summary>
    /// Starts the built portal stand-in of stubs/PortalStub on a fresh temporary DATA folder, waits
    /// until its port answers, and stops it when the collection's tests end.
    /// </summary>
    public sealed class PortalFixture : IDisposable
    {
        public const string User = "tester";
        public const string Password = "tajne";

        private readonly string root = Path.Combine(Path.GetTempPath(), "portal-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Process stub;

        public PortalFixture()
        {
            Data = Path.Combine(root, "data");
            Work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;

            // The tests run from tests/bin/<configuration>/net48, the stand-in is built beside them.
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            var dll = Path.Combine(output.Parent.Parent.Parent.Parent.FullName,
                "stubs", "PortalStub", "bin", output.Parent.Name, "net10.0", "PortalStub.dll");
            stub = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" \"{Data}\" {User} {Password}") { UseShellExecute = false });

            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("localhost", 55557))
                    {
                        return;
                    }
                }
                catch (SocketException) when (attempt < 300 && !stub.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>The stand-in's DATA folder.</summary>
        public string Data { get; }

        /// <summary>A folder for the files that the tests hand to the client.</summary>
        public string Work { get; }

        public void Dispose()
        {
            stub.Kill();
            stub.WaitForExit();
            Directory.Delete(root, true);
        }
    }

    [CollectionDefinition("Portal")]
    public class PortalCollection : ICollectionFixture<PortalFixture>
    {
    }
}
