// Stand-in for the vendor's installer helper library, which can't be had here. It keeps its data in
// plain files of its own form, not the vendor's: registration.dat is one line of the seven registration
// fields joined by '|' (registered name, pin code, auth code, server name, registration path, customer
// number, base number), and companies.txt is one line per company: companyID|description|path|serverName.
// RegParm1 and RegParm2 are passed in and not used.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace InstallerHelper
{
    public class HelperClass
    {
        public string GetRegInfoFromRegFile(string regDir, short productID, string regParm1, string regParm2)
        {
            string line = File.ReadAllLines(Path.Combine(regDir, "registration.dat")).FirstOrDefault(l => l.Trim().Length > 0);

            if (line == null)
                throw new InvalidDataException("registration.dat holds no registration.");

            return line.Trim();
        }

        public void RegNewVersion(string dataPath, string registeredName, int pinCode, string baseNumber, string authCode, string serverName,
            string registrationPath, short productID, string customerNumber, string regParm1, string regParm2)
        {
            File.WriteAllText(Path.Combine(dataPath, "registration.dat"),
                string.Join("|", registeredName, pinCode, authCode, serverName, registrationPath, customerNumber, baseNumber) + Environment.NewLine);
        }

        public void WriteCompanyFile(string regParm1, string regParm2, string dataPath, string companyID, string description, string uncPath,
            string serverName, short productID, bool flag, string machineName)
        {
            File.AppendAllText(Path.Combine(dataPath, "companies.txt"), string.Join("|", companyID, description, uncPath, serverName) + Environment.NewLine);
        }

        public void GetCompanies(string regParm1, string regParm2, string outputPath, string dataPath, string machineName, short productID,
            string style, string server, string oldAppPath, string newAppPath)
        {
            string list = Path.Combine(dataPath, "companies.txt");
            var companies = File.Exists(list) ? File.ReadAllLines(list).Where(l => l.Trim().Length > 0).Select(l => l.Split('|')) : Enumerable.Empty<string[]>();

            // Copy and NewLocation are left for the company app to set.
            new XDocument(new XElement("PastelAccounting", new XElement("Companies", companies.Select(c => new XElement("Company",
                new XElement("CompanyID", c[0]), new XElement("Description", c[1]), new XElement("CompanyPath", c[2]),
                new XElement("ServerName", c[3]), new XElement("Copy", "False"), new XElement("NewLocation", "")))))).Save(outputPath);
        }

        public string PEnCode(ref string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }
    }
}
