/*
 * Two test classes. The first runs GetCcs against a Servers.json file in a new temporary working
 * directory. The second calls FepuServices.GetFepus over the connected test peer and reads the
 * reply through the reader's list event.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DalreZa.Entities;
using Newtonsoft.Json;
using Xunit;

namespace DalreZa.Common.Tests
{
    public class ServersJsonTests
    {
        [Fact]
        public void GetCcs_ReadsServersJson_CreatingItWhenMissing()
        {
            string before = Directory.GetCurrentDirectory();
            // The working directory is shared by the whole process, so it is moved to an empty
            // temp folder and restored in finally.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            try
            {
                CcsServices.GetCcs(1);
                // With no file present, GetCcs leaves an empty Servers.json behind.
                Assert.Equal(0, new FileInfo("Servers.json").Length);

                File.WriteAllText("Servers.json", "[{\"id\":1,\"Url\":\"127.0.0.1\",\"Port\":5100,\"Ssl\":true}]");
                // This call sees the newly written file, so the empty result from the first read
                // is not kept.
                var ccs = CcsServices.GetCcs(1);
                Assert.Equal(("127.0.0.1", 5100, true), (ccs.Url, ccs.Port, ccs.Ssl));
                Assert.Null(CcsServices.GetCcs(2));

                Helper.CheckJsonExists("Other.json");
                Assert.True(File.Exists("Other.json"));
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }
    }

    public class CcsServicesTests : CcsTest
    {
        [Fact]
        public async Task GetFepus_SendsAnEmptyRequest_AndTheListArrivesInItsEvent()
        {
            Assert.True(await new FepuServices().GetFepus(Ccs));
            var request = await Peer.Read();
            Assert.Equal(132, request.Id);
            Assert.Empty(request.Payload);

            // Reply id 133 raises FepuListResponseEvent, and its PayloadContent is the JSON text
            // of the list.
            var list = await Raised(nameof(Reader.FepuListResponseEvent), () => Peer.SendJson(133, new[] { new { id = 1, name = "North gate" } }));
            Assert.Equal("North gate", JsonConvert.DeserializeObject<List<Fepu>>(list.PayloadContent)[0].name);
        }
    }
}
