/*
 * Tests run the integration against a private temporary application-data folder: Start writes a
 * config there and builds an instance with no partner, and the tests check the pipe URI and
 * timeout, failure when the config is missing, and Central Management registration output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using Xunit;

namespace RisIntegration.Tests
{
    public class RisIntegrationTests
    {
        private readonly string appData = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public RisIntegrationTests()
        {
            // On Unix, .NET resolves the ApplicationData folder from XDG_CONFIG_HOME, so
            // FolderHelper paths land in this test's random folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        }

        private RisIntegration Start()
        {
            string folder = Path.Combine(appData, "RIS", "RisPacsIntegration");
            Directory.CreateDirectory(folder);
            // The WCFTimeOut values h=1 m=2 s=3 are what the first test expects back as a receive
            // timeout of 1:02:03.
            File.WriteAllText(Path.Combine(folder, "RISIntegration.config"), "<RISIntegration><HTTP Use=\"false\" Port=\"8733\" /><WCFTimeOut h=\"1\" m=\"2\" s=\"3\" /></RISIntegration>");
            return new RisIntegration(null);
        }

        [Fact]
        public void StartsOnNamedPipeFromConfigAndStops()
        {
            RisIntegration integration = Start();
            // The host is private, so reflection reads the "host" field to inspect its binding and
            // state.
            ServiceHost host = (ServiceHost)typeof(RisIntegration).GetField("host", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(integration);

            Assert.Equal("net.pipe://localhost/RisIntegration" + Process.GetCurrentProcess().Id, integration.GetRisIntegrationUri());
            Assert.Equal(new TimeSpan(1, 2, 3), host.Description.Endpoints[0].Binding.ReceiveTimeout);
            integration.Stop();
            Assert.Equal(CommunicationState.Closed, host.State);
        }

        [Fact]
        public void MissingConfigThrows()
        {
            // Nothing is written to this instance's new folder, so construction is expected to
            // fail with an IOException subtype.
            Assert.ThrowsAny<IOException>(() => new RisIntegration(null));
        }

        [Fact]
        public async Task RegisterForCMReachesCentralManagementAndLogsFailure()
        {
            RisIntegration integration = Start();
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            // Log lines and registration text both go to Console, so output is captured here and
            // restored in finally even if a call throws.
            Console.SetOut(output);
            try
            {
                await integration.RegisterForCM("risuser", "http://localhost:8090/CM/");
                // The malformed URL is expected to be logged rather than thrown, so this await
                // completes.
                await integration.RegisterForCM("risuser", "not a url");
            }
            finally
            {
                Console.SetOut(stdout);
                integration.Stop();
            }

            Assert.Contains("CM http://localhost:8090/CM/: user risuser Subscribed as Consumer", output.ToString());
            Assert.Contains("INFO [CommonErrorHandling] Ris Pacs integration RegisterForCM failed: System.UriFormatException", output.ToString());
        }
    }
}
