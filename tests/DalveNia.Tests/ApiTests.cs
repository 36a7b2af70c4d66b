using System;
using System.IO;
using System.Net;
using Grapevine.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// One port and one process-wide WIBUBOX for all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalveNia.Tests
{
    public class Form1Tests
    {
        [Fact]
        public void ServesTheApiWhileTheWindowIsOpen()
        {
            Form1 form = new Form1();
            form.Show();
            Assert.Equal("Allenia Wibukey API Running", new WebClient().DownloadString("http://localhost:1234/"));
            form.Close();
            Assert.Throws<WebException>(() => new WebClient().DownloadString("http://localhost:1234/"));
        }
    }

    public class RouteTests : IDisposable
    {
        private const string Box = "box USB 4002345\r\n"
            + "entry 0 2321 1001 123456789 7\r\n"
            + "entry 1 2321 1101 0 365\r\n"
            + "entry 2 2321 1201 25 0\r\n"
            + "entry 3 2321 1301 1448928000 0\r\n"
            + "entry 4 2321 2002 401214478 30";
        private const string Ports = "port USB\r\nport LPT1\r\n";

        private readonly string dongle = Path.GetTempFileName();
        private readonly RestServer server = new RestServer();

        public RouteTests()
        {
            Environment.SetEnvironmentVariable("WIBUBOX", dongle);
            typeof(Route).Assembly.GetTypes(); // the server serves the [RestResource] classes of the loaded assemblies
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            File.Delete(dongle);
        }

        private static string Get(string path)
        {
            return new WebClient().DownloadString("http://localhost:1234" + path);
        }

        private static string Post(string path)
        {
            return new WebClient().UploadString("http://localhost:1234" + path, "");
        }

        private static JObject Json(string text)
        {
            return JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private static string Days(int days)
        {
            return DateTime.Now.AddDays(days).ToString("yyyy-MM-dd");
        }

        [Fact]
        public void AnyOtherPathOrMethodMeetsTheCatchAllRoute()
        {
            Assert.Equal("Allenia Wibukey API Running", Get("/no/such/path"));
            Assert.Equal("Allenia Wibukey API Running", Post("/KeyInfo"));
        }

        [Fact]
        public void GetSerialNumberAnswersTheSerial()
        {
            File.WriteAllText(dongle, Ports + Box);
            Assert.Equal("4002345", Post("/GetSerialNumber"));
        }

        [Fact]
        public void KeyInfoAnswersSerialAndPort()
        {
            File.WriteAllText(dongle, Ports + Box);
            Assert.Equal("4002345 - USB", Get("/KeyInfo"));
        }

        [Fact]
        public void ABoxBehindTheFirstPortIsFoundOnUsb()
        {
            File.WriteAllText(dongle, "port LPT1\r\nport USB\r\n" + Box);
            Assert.Equal("4002345", Post("/GetSerialNumber"));
            Assert.StartsWith("4002345 - ", Get("/KeyInfo"));
        }

        [Fact]
        public void WithNoBoxEveryRouteSaysSo()
        {
            File.WriteAllText(dongle, Ports);
            Assert.Equal("CANNOT FIND THE KEY INFO", Post("/GetSerialNumber"));
            Assert.Equal("CANNOT FIND THE KEY INFO", Get("/KeyInfo"));
            Assert.Equal("null", Post("/GetKeyInformation?esdId=1001"));
            Assert.Equal("WIBUKEY NOT FOUND", Post("/GetRemoteContext"));
            Assert.NotEqual("success", Post("/UpdateKey?context=" + Uri.EscapeDataString("box USB 4002345<br/>entry 2 2321 1201 99 0")));
            Assert.Equal(Ports, File.ReadAllText(dongle));
        }

        [Fact]
        public void GetKeyInformationComputesEachFieldFromTheEntries()
        {
            File.WriteAllText(dongle, Ports + Box);
            JObject info = Json(Post("/GetKeyInformation?esdId=1001"));
            Assert.Equal(4002345, (int)info["Serial"]);
            Assert.Equal(1001, (int)info["ESDID"]);
            Assert.Equal(7, (int)info["TechNo"]);
            Assert.Equal(1, (int)info["KeyVersion"]);
            Assert.Equal(Days(365), (string)info["ExpiryFullDate"]);
            Assert.Equal("2026-12-01", (string)info["LastUsed"]);
            Assert.Equal(25, (int)info["LimitCounter"]);
            Assert.Equal(2002, (int)info["SecondaryESDID"]);
            Assert.Equal(Days(30), (string)info["SecondaryESDExpiryDate"]);
            Assert.Equal("2026-12-14", (string)info["SecondaryESDExpiryFullDate"]); // 0x17EA0C0E
        }

        [Fact]
        public void KeyVersionBitClearAndNoSecondaryEsd()
        {
            File.WriteAllText(dongle, Ports + "box USB 4002345\r\nentry 0 2321 1001 2604602766 7");
            JObject info = Json(Post("/GetKeyInformation?esdId=1001"));
            Assert.Equal(0, (int)info["KeyVersion"]);
            Assert.Equal(0, (int)info["SecondaryESDID"]);
            Assert.Equal("", (string)info["SecondaryESDExpiryDate"]);
            Assert.Equal("", (string)info["SecondaryESDExpiryFullDate"]);
        }

        [Fact]
        public void GetRemoteContextAnswersTheBoxAndEntryLines()
        {
            File.WriteAllText(dongle, Ports + Box);
            Assert.Equal(Box, Post("/GetRemoteContext"));
        }

        [Fact]
        public void UpdateKeySetsTheEntriesItLists()
        {
            File.WriteAllText(dongle, Ports + Box);
            Assert.Equal("success", Post("/UpdateKey?context=" + Uri.EscapeDataString("box USB 4002345<br/>entry 2 2321 1201 99 0")));
            Assert.Equal(Box.Replace("entry 2 2321 1201 25 0", "entry 2 2321 1201 99 0"), Post("/GetRemoteContext"));
            Assert.Equal(99, (int)Json(Post("/GetKeyInformation?esdId=1001"))["LimitCounter"]);
        }

        [Fact]
        public void UpdateKeyForAnotherSerialChangesNothing()
        {
            File.WriteAllText(dongle, Ports + Box);
            Assert.Equal("The update is not for WIBU-BOX 4002345", Post("/UpdateKey?context=" + Uri.EscapeDataString("box USB 4002346<br/>entry 2 2321 1201 99 0")));
            Assert.Equal(Ports + Box, File.ReadAllText(dongle));
        }
    }
}
