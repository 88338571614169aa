/*
 * Runs Migration's public methods against a fresh temporary directory, writing input files there
 * (registration.dat, companies.txt, reg info XML) and reading back what the methods write. Each
 * test builds its fixture in the constructor. Dispose puts back the process-wide default web proxy
 * and deletes the directory, so tests that swap WebRequest.DefaultWebProxy don't affect later
 * ones. Network tests use loopback listeners that answer each request with a fixed HTTP status.
 * Registry tests write under HKEY_LOCAL_MACHINE and remove their key tree in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using PastelV17Migration;
using Xunit;

public class MigrationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own Migration
    /// and its own directory.
    /// </summary>
    readonly Migration migration = new Migration();
    /// <summary>
    /// The name contains a space, so every path handed to Migration, and to the shell script below,
    /// contains one too.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "migration test " + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read before any test replaces it, so Dispose can restore the proxy that was in place at the
    /// start.
    /// </summary>
    readonly IWebProxy systemProxy = WebRequest.DefaultWebProxy;

    public MigrationTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        WebRequest.DefaultWebProxy = systemProxy;
        Directory.Delete(dir, true);
    }

    string Write(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Only the auth code varies, so a test can pass an empty one. RegistrationPath is set to the
    /// test directory.
    /// </summary>
    string RegInfoXml(string autoCode)
    {
        return Write("reginfo.xml", "<RegInfo><BaseNumber>BASE14</BaseNumber><RegisteredName>Acme Ltd</RegisteredName><CustomerNumber>C001</CustomerNumber>"
            + "<PinCode>1234</PinCode><AutoCode>" + autoCode + "</AutoCode><ServerName>TESTSERVER</ServerName><RegistrationPath>" + dir + "</RegistrationPath></RegInfo>");
    }

    // Answers every request on 127.0.0.1 with the given status line, until stopped.
    static TcpListener Answer(string status)
    {
        // Port 0 lets the system pick a free port, and Url reads that port back from LocalEndpoint
        // after Start.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                // The loop ends only when Stop makes AcceptTcpClient throw, which the empty catch
                // swallows. The thread is a background thread, so it never keeps the test process
                // alive.
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream);
                        // Skips the request headers up to the blank line that ends them, or to end
                        // of stream (null). It then replies without reading any body.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        // The Proxy-Authenticate header goes out with every status. Content-Length
                        // 0 and Connection: close let the client finish reading at once.
                        byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nProxy-Authenticate: Basic realm=\"test\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(reply, 0, reply.Length);
                    }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static string Url(TcpListener listener)
    {
        return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
    }

    [Fact]
    public void GetRegInfo_ReturnsTheFieldsAndWritesRegInfoXml()
    {
        // The fields are in the order the helper writes them: name, pin, auth code, server,
        // registration path, customer number, base number.
        Write("registration.dat", "Acme Ltd|1234|AUTH14|TESTSERVER|" + dir + "|C001|BASE14\n");
        string xml = Path.Combine(dir, "reginfo.xml");

        // The trimmed line is returned as read. As a side effect, the XML at the given path is
        // written, and GetRegValuesFromXML reads it back with the auth code in AutoCode.
        Assert.Equal("Acme Ltd|1234|AUTH14|TESTSERVER|" + dir + "|C001|BASE14", migration.GetRegInfo(xml, "PARTNER", dir));

        PastelRegInfo regInfo = migration.GetRegValuesFromXML(xml);
        Assert.Equal(new[] { "BASE14", "Acme Ltd", "C001", "1234", "AUTH14", "TESTSERVER", dir },
            new[] { regInfo.BaseNumber, regInfo.RegisteredName, regInfo.CustomerNumber, regInfo.PinCode, regInfo.AutoCode, regInfo.ServerName, regInfo.RegistrationPath });
    }

    [Fact]
    public void GetRegInfo_WithoutRegistrationDat_Throws()
    {
        // Assert.Throws matches the exact type, so a derived exception such as
        // FileNotFoundException would fail here.
        Exception ex = Assert.Throws<Exception>(() => migration.GetRegInfo(Path.Combine(dir, "reginfo.xml"), "PARTNER", dir));
        Assert.Equal("Registration.dat not found.", ex.Message);
    }

    [Fact]
    public void SetV17RegInfo_WithoutTheLicenceService_ReturnsErrorAndWritesNothing()
    {
        string newXml = Path.Combine(dir, "v17.xml");

        // Whether the input file exists or is missing, the answer must be a string starting with
        // "Error", not a thrown exception.
        Assert.StartsWith("Error", migration.SetV17RegInfo(RegInfoXml("AUTH14"), newXml, 950, dir));
        Assert.StartsWith("Error", migration.SetV17RegInfo(Path.Combine(dir, "missing.xml"), newXml, 950, dir));
        Assert.False(File.Exists(newXml));
    }

    [Fact]
    public void AddMigration_WithoutTheLicenceService_OnlyLogs()
    {
        // The test passes as long as the call returns without throwing.
        migration.AddMigration(950, "BASE14", "BASE17", "1234");
    }

    [Fact]
    public void GetCompanies_ReplacesTheOutputWithTheDataPathsCompanies()
    {
        Write("companies.txt", "ACME|Acme Trading|" + dir + "|TESTSERVER\n");
        // "stale" is not XML, so the later load only succeeds if the file was replaced rather than
        // appended to.
        string output = Write("companies.xml", "stale");

        migration.GetCompanies(output, dir, "PARTNER", "TESTSERVER", "", "");

        // Single() fails unless exactly one Company element was written.
        XElement company = XDocument.Load(output).Element("PastelAccounting").Element("Companies").Elements().Single();
        Assert.Equal("ACME", company.Element("CompanyID").Value);
        Assert.Equal("Acme Trading", company.Element("Description").Value);
    }

    [Fact]
    public void RunwfpCompanyApp_PassesTheXmlPathAndReturnsTheExitCode()
    {
        // The script writes its first argument to args.txt with no newline and exits with 3. It
        // needs /bin/sh and chmod.
        string script = Write("app.sh", "#!/bin/sh\nprintf '%s' \"$1\" > \"" + Path.Combine(dir, "args.txt") + "\"\nexit 3\n");
        Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        string xml = Path.Combine(dir, "companies.xml");

        Assert.Equal(3, migration.RunwfpCompanyApp(script, xml));
        // The whole path, space included, must arrive as one argument with the /xml= prefix.
        Assert.Equal("/xml=" + xml, File.ReadAllText(Path.Combine(dir, "args.txt")));
    }

    [Fact]
    public void RegisterV17_WritesRegistrationAndRegistryValues()
    {
        string dataPath = Directory.CreateDirectory(Path.Combine(dir, "v17")).FullName;
        try
        {
            migration.RegisterV17(RegInfoXml("AUTH17"), dataPath, "XPRESS");

            // The auth code comes from the XML's AutoCode (AUTH17). The other fields come from the
            // same file.
            Assert.Equal("Acme Ltd|1234|AUTH17|TESTSERVER|" + dir + "|C001|BASE14", File.ReadAllText(Path.Combine(dataPath, "registration.dat")).Trim());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Quanefen\\Pastel Xpress V17"))
            {
                // 60Day and 90Day are stored as the strings "False". BaseNumber and Company are
                // stored encoded, not as plain text. DefaultServer is stored plain.
                Assert.Equal(new object[] { "False", "False", "QkFTRTE0", "QWNtZSBMdGQ=", "TESTSERVER" },
                    new[] { "60Day", "90Day", "BaseNumber", "Company", "DefaultServer" }.Select(name => key.GetValue(name)));
            }
            using (RegistryKey server = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Quanefen\\Pastel Xpress V17\\TESTSERVER"))
            {
                Assert.Equal("TESTSERVER", server.GetValue("SERVER"));
                Assert.Equal(dir, server.GetValue("UNC"));
            }
        }
        finally
        {
            // Passing false makes this a no-op when the key is absent, so cleanup can't throw if
            // RegisterV17 failed before creating it.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Quanefen\\Pastel Xpress V17", false);
        }
    }

    [Fact]
    public void RegisterV17_WithoutAuthCode_SetsOnlyTheRegistry()
    {
        string dataPath = Directory.CreateDirectory(Path.Combine(dir, "v17")).FullName;
        try
        {
            // With an empty auth code, no registration.dat is written, but the registry still gets
            // BaseNumber under the key for the given product.
            migration.RegisterV17(RegInfoXml(""), dataPath, "PARTNER");

            Assert.False(File.Exists(Path.Combine(dataPath, "registration.dat")));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Quanefen\\Pastel Partner V17"))
                Assert.Equal("QkFTRTE0", key.GetValue("BaseNumber"));
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Quanefen\\Pastel Partner V17", false);
        }
    }

    /// <summary>
    /// Three companies: ACME is copied to an existing folder, KEPT is not copied, and GONE points
    /// to a folder that doesn't exist. A _DEMO folder is also created.
    /// </summary>
    string CompaniesXml(string firstServer)
    {
        string copied = Directory.CreateDirectory(Path.Combine(dir, "ACME")).FullName;
        Directory.CreateDirectory(Path.Combine(dir, "_DEMO"));
        Func<string, string, string, string, XElement> company = (id, server, copy, location) => new XElement("Company",
            new XElement("CompanyID", id), new XElement("Description", id), new XElement("ServerName", server),
            new XElement("Copy", copy), new XElement("NewLocation", location));
        return Write("companies.xml", new XElement("PastelAccounting", new XElement("Companies",
            company("ACME", firstServer, "True", copied),
            company("KEPT", firstServer, "False", copied),
            company("GONE", firstServer, "True", Path.Combine(dir, "missing")))).ToString());
    }

    [Fact]
    public void AddCompaniesToV17_AddsTheChosenCompaniesAndTheDemoOnThisMachine()
    {
        migration.AddCompaniesToV17(CompaniesXml(Environment.MachineName), dir, "PARTNER");

        string[] lines = File.ReadAllLines(Path.Combine(dir, "companies.txt"));
        // When the server is this machine, the file gets ACME plus a _DEMO entry. KEPT and GONE
        // are left out. Only the end of the demo line is checked.
        Assert.Equal(2, lines.Length);
        Assert.Equal("ACME|ACME|" + Path.Combine(dir, "ACME") + "|" + Environment.MachineName, lines[0]);
        Assert.EndsWith("|_DEMO|" + Path.Combine(dir, "_DEMO") + "|" + Environment.MachineName, lines[1]);
    }

    [Fact]
    public void AddCompaniesToV17_OnAnotherServer_AddsNoDemo()
    {
        migration.AddCompaniesToV17(CompaniesXml("OTHERSERVER"), dir, "PARTNER");

        // On any other server the demo entry is not added, leaving ACME alone.
        Assert.Equal(new[] { "ACME|ACME|" + Path.Combine(dir, "ACME") + "|OTHERSERVER" }, File.ReadAllLines(Path.Combine(dir, "companies.txt")));
    }

    [Fact]
    public void AddProxyToXML_CreatesThenUpdatesTheProxyWithAnEncodedPassword()
    {
        string xml = Path.Combine(dir, "proxy.xml");

        Assert.Equal(xml, migration.AddProxyToXML(xml, "bob", "first"));
        // The second call must update the existing ProxyServer element, not add a second one, or
        // Single() below fails.
        Assert.Equal(xml, migration.AddProxyToXML(xml, "DOM\\alice", "secret"));

        XElement proxy = XDocument.Load(xml).Element("PastelAccounting").Elements("ProxyServer").Single();
        Assert.Equal("DOM\\alice", proxy.Element("User").Value);
        // The password is stored encoded, not as given.
        Assert.Equal("c2VjcmV0", proxy.Element("Password").Value);
        // A file whose root is not PastelAccounting gets an empty string back instead of its path.
        Assert.Equal("", migration.AddProxyToXML(Write("other.xml", "<Other/>"), "bob", "secret"));
    }

    [Fact]
    public void CanConnectToWeb_TellsReachableUnreachableAndAuthRequired()
    {
        // A WebProxy with no address sends requests directly.
        WebRequest.DefaultWebProxy = new WebProxy();
        TcpListener server = Answer("200 OK");
        // Starting and then stopping frees a port with nothing listening on it, which gives a URL
        // that refuses connections.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        closed.Stop();
        TcpListener proxy = Answer("407 Proxy Authentication Required");
        try
        {
            Assert.Equal("Yes", migration.CanConnectToWeb("", "", Url(server)));
            Assert.Equal("No", migration.CanConnectToWeb("", "", Url(closed)));

            WebRequest.DefaultWebProxy = new WebProxy(Url(proxy));
            // The request is sent to the loopback proxy, so the made-up host is only named in it,
            // never reached. The proxy's 407 answer maps to AuthRequired.
            Assert.Equal("AuthRequired", migration.CanConnectToWeb("DOM\\bob", "secret", "http://migration.test/"));
        }
        finally
        {
            server.Stop();
            proxy.Stop();
        }
    }

    [Fact]
    public void GetProxyServer_NamesTheProxyOrNothingWhenDirect()
    {
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:3128");
        Assert.Equal("127.0.0.1:3128", migration.GetProxyServer("http://migration.test/"));

        WebRequest.DefaultWebProxy = new WebProxy();
        Assert.Equal("", migration.GetProxyServer("http://migration.test/"));
    }
}
