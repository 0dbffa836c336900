/*
 * Checks that OctopartAPI.ExecuteSearch sends its query to the address held in the octopart_url
 * setting and turns the reply into RootObject results. A local HttpListener is started on a free
 * loopback port, and the setting is pointed at it. Searches for several terms then check part
 * numbers, brand, descriptions, datasheets, specs and reference designs. They also check the
 * result limit and an empty result.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using bom_manager.Octopart;
using Xunit;

public class SearchTests : DbTest
{
    [Fact]
    public void SearchGoesToTheAddressInTheSettingAndReadsTheCatalogue()
    {
        // Binding to port 0 lets the system choose a free port. Its number is read, then this
        // listener is stopped so the HTTP server can bind that same port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        using (HttpListener server = OctopartStub.Program.Start(port))
        {
            // ExecuteSearch takes its base URL from the settings, so the setting must be saved
            // before the first search.
            u.SaveSettings("octopart_url", "http://127.0.0.1:" + port + "/api/v3");

            // As component_add_frm searches.
            RootObject root = OctopartAPI.ExecuteSearch("TIMER", u, 20);
            Item[] items = root.results[0].items.ToArray();
            Assert.Equal(new[] { "NE555P", "NE556N" }, items.Select(i => i.mpn).ToArray());
            Assert.Equal(2, root.results[0].hits);

            Item ne555 = items[0];
            Assert.Equal("Texas Instruments", ne555.brand.name);
            Assert.StartsWith("Single precision timer", ne555.short_description);
            Assert.Equal(new[] { "application/pdf", "text/html" }, ne555.datasheets.Select(d => d.mimetype).ToArray());
            Assert.Equal("PDIP", ne555.specs["case_package"].display_value);
            Assert.Equal("8", ne555.specs["pin_count"].display_value);
            Assert.Equal("Astable oscillator", ne555.reference_designs[0].title);

            // The datasheet link is served, with the size the catalogue gives.
            byte[] pdf = new WebClient().DownloadData(ne555.datasheets[0].url);
            Assert.Equal(ne555.datasheets[0].metadata.size_bytes, pdf.Length);

            Item lm358 = OctopartAPI.ExecuteSearch("lm358", u, 20).results[0].items.Single();
            Assert.Equal(new[] { "PDIP", "SOIC" }, lm358.specs["case_package"].value.ToArray());

            // The third argument caps the number of items returned: with 1, only one of the two
            // timer hits comes back.
            Assert.Single(OctopartAPI.ExecuteSearch("timer", u, 1).results[0].items);
            Assert.Empty(OctopartAPI.ExecuteSearch("no such part", u, 20).results[0].items);
        }
    }
}
