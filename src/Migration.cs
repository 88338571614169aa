/*
 * Moves V14 registration and company data into a V17 setup through public methods that an
 * installer calls. GetRegInfo reads the V14 registration fields through the installer helper and
 * saves them as a flat RegInfo XML. SetV17RegInfo reads that XML, asks a licensing web service for
 * a new serial number and auth code, and writes a second RegInfo XML. RegisterV17 later passes
 * that second XML to the helper and writes registry keys from it. AddCompaniesToV17 writes the
 * companies that a separate XML flags for copying. Most failures are logged to the Windows event
 * log and returned as empty, null or "Error : "-prefixed values rather than thrown.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PastelV17Migration.scsJService;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace PastelV17Migration
{
    public class Migration
    {
        /// <summary>
        /// Passed unchanged to the installer helper's company, registration-file, registration and
        /// company-file calls.
        /// </summary>
        const string RegParm1 = "REG_PARAM_1_PLACEHOLDER";
        const string RegParm2 = "REG_PARAM_2_PLACEHOLDER";
        /// <summary>
        /// Sent as the ISSkey query parameter by AddMigration.
        /// </summary>
        const string IWSKey = "ISS_KEY_PLACEHOLDER";

        #region V14 Registration
        /// <summary>
        /// Returns the raw pipe-separated registration string from the helper and, as a side
        /// effect, saves its fields to XmlFile under a RegInfo root. The field positions used are 0
        /// name, 1 pin, 2 auto code, 3 server, 5 customer number and 6 base number. Fewer than
        /// seven fields makes the indexing throw, and the exception reaches the caller.
        /// </summary>
        public string GetRegInfo(string XmlFile, string PastelStyle, string RegDir)
        {
            try
            {
                string regInfo = string.Empty;

                if (File.Exists(Path.Combine(RegDir, "registration.dat")))
                    regInfo = GetV14BaseNumberFile(RegDir, PastelStyle, XmlFile);
                else
                {
                    throw new Exception("Registration.dat not found.");
                }

                string[] regFields = regInfo.Split('|');

                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("BaseNumber", regFields[6]);
                dic.Add("RegisteredName", regFields[0]);
                dic.Add("CustomerNumber", regFields[5]);
                dic.Add("PinCode", regFields[1]);
                dic.Add("AutoCode", regFields[2]);
                dic.Add("ServerName", regFields[3]);

                // A drive-letter path such as "F:\Data" has its first two characters ("F:")
                // swapped for the mapped share that ConvertToUNC reports, giving
                // "\\srv\share\Data". If no mapping is found the path is stored unchanged.
                if (!RegDir.StartsWith("\\\\"))
                {
                    string startLetter = RegDir.Substring(0, 2);
                    string newPrefix = ConvertToUNC(startLetter);
                    // LogError also serves as a trace here: the resolved prefix is written to the
                    // event log even on success.
                    LogError(newPrefix);
                    RegDir = RegDir.Replace(startLetter,newPrefix);
                }

                dic.Add("RegistrationPath", RegDir);
                CreateXMLFile(XmlFile, "RegInfo", dic);

                return regInfo;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region V17 Registration
        /// <summary>
        /// Runs the V17 registration in order: V14 values from XML, then a migration serial from
        /// GetMigrationSN, then an auth code for that serial from GetV17AuthCode, then the V17 XML.
        /// Service errors come back as strings beginning "Error", and the method returns them at
        /// once so no XML is written. On success it returns
        /// name|pin|auth|server|path|customer|serial, the same field positions GetRegInfo reads,
        /// with index 4 holding the registration path.
        /// </summary>
        public string SetV17RegInfo(string v14XmlFile, string XmlFile, int ProductID, string RegistrationPath, string V14BaseNumber = "")
        {
            try
            {
                PastelRegInfo regInfo = GetRegValuesFromXML(v14XmlFile);

                // A caller-supplied base number replaces the one read from the V14 XML. It is used
                // for the service call and is also written back to the V14 XML further down.
                if (!string.IsNullOrEmpty(V14BaseNumber))
                    regInfo.BaseNumber = V14BaseNumber;

                string AuthCode = string.Empty;
                string thisBaseNumber = GetMigrationSN(ProductID, regInfo.BaseNumber, regInfo.PinCode);

                if (thisBaseNumber.StartsWith("Error"))
                {
                    return thisBaseNumber;
                }

                // An empty serial skips the auth-code call, so the XML is written with empty
                // BaseNumber and AutoCode.
                if (!string.IsNullOrEmpty(thisBaseNumber))
                    AuthCode = GetV17AuthCode(ProductID, thisBaseNumber, regInfo.PinCode);

                if (AuthCode.StartsWith("Error"))
                {
                    return AuthCode;
                }

                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("BaseNumber", thisBaseNumber);
                dic.Add("RegisteredName", regInfo.RegisteredName);
                dic.Add("CustomerNumber", regInfo.CustomerNumber);
                dic.Add("PinCode", regInfo.PinCode);
                dic.Add("AutoCode", AuthCode);
                dic.Add("ServerName", regInfo.ServerName);

                if (!RegistrationPath.StartsWith("\\\\"))
                {
                    string startLetter = RegistrationPath.Substring(0, 2);
                    string newPrefix = ConvertToUNC(startLetter);
                    LogError(newPrefix);
                    RegistrationPath = RegistrationPath.Replace(startLetter, newPrefix);
                }

                dic.Add("RegistrationPath", RegistrationPath);
                CreateXMLFile(XmlFile, "RegInfo", dic);

                // When a base number was supplied, the V14 XML is rewritten with that number and
                // its other values as read. The returned path then becomes the V14 registration
                // path instead of the converted RegistrationPath argument.
                if (!string.IsNullOrEmpty(V14BaseNumber))
                {
                    Dictionary<string, string> dic2 = new Dictionary<string, string>();
                    dic2.Add("BaseNumber", regInfo.BaseNumber);
                    dic2.Add("RegisteredName", regInfo.RegisteredName);
                    dic2.Add("CustomerNumber", regInfo.CustomerNumber);
                    dic2.Add("PinCode", regInfo.PinCode);
                    dic2.Add("AutoCode", regInfo.AutoCode);
                    dic2.Add("ServerName", regInfo.ServerName);
                    dic2.Add("RegistrationPath", regInfo.RegistrationPath);
                    RegistrationPath = regInfo.RegistrationPath;
                    CreateXMLFile(v14XmlFile, "RegInfo", dic2);
                }

                return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", regInfo.RegisteredName, regInfo.PinCode, AuthCode, regInfo.ServerName, RegistrationPath, regInfo.CustomerNumber, thisBaseNumber);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return string.Format("Error : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Has the installer helper produce the company list at OutputPath for the given data path
        /// and this machine's name. A style containing "XPRESS" selects product 951; any other
        /// style selects 950.
        /// </summary>
        public void GetCompanies(string OutputPath, string Datapath, string PastelStyle, string PastelServer, string V14AppPath, string V17AppPath)
        {
            short PastelPartnerProductID;

            if (PastelStyle.Contains("XPRESS"))
                PastelPartnerProductID = 951;
            else
                PastelPartnerProductID = 950;

            // The old output file is removed first, so a file left from an earlier run is not
            // mistaken for the helper's new output.
            if (File.Exists(OutputPath))
                File.Delete(OutputPath);

            InstallerHelper.HelperClass innoClass;
            innoClass = new InstallerHelper.HelperClass();

            innoClass.GetCompanies(RegParm1, RegParm2, OutputPath, Datapath, System.Environment.MachineName, PastelPartnerProductID, PastelStyle, PastelServer, V14AppPath, V17AppPath);
        #endregion
        }

        /// <summary>
        /// Reads the registration file through the installer helper and returns its pipe-separated
        /// fields. When the file is missing it returns nine empty fields followed by the error text
        /// as the tenth. Any helper failure is logged and replaced by a generic exception, so
        /// callers see only that message.
        /// </summary>
        private string GetV14BaseNumberFile(string V14RegDir, string PastelStyle, string XmlFile)
        {
            try
            {
                short productID;
                string regInfo;

                if(File.Exists(Path.Combine(V14RegDir,"registration.dat")))
                {
                    if (PastelStyle.Contains("XPRESS"))
                        productID = 951;
                    else
                        productID = 950;

                    InstallerHelper.HelperClass innoClass;
                    innoClass = new InstallerHelper.HelperClass();

                    regInfo = innoClass.GetRegInfoFromRegFile(V14RegDir, productID, RegParm1, RegParm2);
                }
                else
                {
                    regInfo = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", string.Empty, string.Empty, string.Empty
                        , string.Empty, string.Empty, string.Empty, string.Empty, string.Empty
                        , string.Empty, "Error : Registration.dat file not found.");
                }

                return regInfo;
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                throw new Exception("Registration file empty");
            }
        }

        /// <summary>
        /// Writes each message to the Application log twice: once as a default entry and once as a
        /// warning with event ID 234. Creating the event source needs administrative rights, and
        /// any failure here is swallowed so that logging never throws.
        /// </summary>
        private void LogError(string sEvent)
        {
            try
            {
                if (!EventLog.SourceExists("Pastel Installation"))
                    EventLog.CreateEventSource("Pastel Installation", "Application");

                EventLog.WriteEntry("Pastel Installation", sEvent);
                EventLog.WriteEntry("Pastel Installation", sEvent, EventLogEntryType.Warning, 234);
            }
            catch (Exception) { }
        }

        #region V17 AuthCode WebService

        /// <summary>
        /// Calls GetRegSerial2 with the product, serial and pin as path segments and returns the
        /// AuthCode field of the JSON reply. A literal "null" body yields an empty string. A
        /// transport failure makes SendRequestJSON return an exception message, which fails to
        /// deserialize, so the result becomes "Error : " followed by that message.
        /// </summary>
        public string GetV17AuthCode(int ProductID, string BaseNumber, string thisPinCode)
        {
            string strProxyUser = string.Empty;
            string strProxyPassword = string.Empty;
            string strResult = string.Empty;

            string webServiceURL = "https://licensing.example/serv/jservices.svc";

            try
            {
                string callURL = string.Format("{0}/GetRegSerial2/{1}/{2}/{3}", webServiceURL, ProductID, BaseNumber, thisPinCode);
                NetworkCredential proxy = new NetworkCredential();

                if (strProxyUser.Length > 0)
                {
                    if (strProxyUser.Contains("\\"))
                    {
                        string[] proxyDetails = strProxyUser.Split('\\');
                        proxy.Domain = proxyDetails[0];
                        proxy.UserName = proxyDetails[1];
                    }
                    else
                        proxy.UserName = strProxyUser;

                    proxy.Password = strProxyPassword;
                }
                else
                    proxy = CredentialCache.DefaultNetworkCredentials;

                strResult = SendRequestJSON(callURL, "GET", "application/json; charset=utf-8", null, null, proxy);

                if (strResult.Equals("null"))
                    return String.Empty;

                var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                // Null JSON members are skipped, so fields the reply does not carry stay at their
                // defaults.
                return JsonConvert.DeserializeObject<RegSerial>(strResult, settings).AuthCode;
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return string.Format("Error : {0}", strResult);
            }
        }

        /// <summary>
        /// Calls GetMigrationCode and expects the body to be a JSON string literal holding the new
        /// serial number. Non-JSON text, such as an exception message from SendRequestJSON, makes
        /// deserialization throw, so the result becomes "Error : " plus the raw body, which
        /// SetV17RegInfo checks for.
        /// </summary>
        public string GetMigrationSN(int ProductID, string BaseNumber, string thisPinCode)
        {
            string strProxyUser = string.Empty;
            string strProxyPassword = string.Empty;
            string strResult = string.Empty;

            string webServiceURL = "https://licensing.example/serv/jservices.svc";

            try
            {
                string callURL = string.Format("{0}/GetMigrationCode/{1}/{2}/{3}", webServiceURL, ProductID, BaseNumber, thisPinCode);
                NetworkCredential proxy = new NetworkCredential();

                if (strProxyUser.Length > 0)
                {
                    if (strProxyUser.Contains("\\"))
                    {
                        string[] proxyDetails = strProxyUser.Split('\\');
                        proxy.Domain = proxyDetails[0];
                        proxy.UserName = proxyDetails[1];
                    }
                    else
                        proxy.UserName = strProxyUser;

                    proxy.Password = strProxyPassword;
                }
                else
                    proxy = CredentialCache.DefaultNetworkCredentials;

                strResult = SendRequestJSON(callURL, "GET", "application/json; charset=utf-8", null, null, proxy);

                return JsonConvert.DeserializeObject<string>(strResult);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return string.Format("Error : {0}", strResult);
            }
        }

        /// <summary>
        /// Posts a body shaped {"migration":{"ProductID":..,"OldSN":..,"NewSN":..,"RegKey":..}} to
        /// UpdateMigrationCode with the key in the query string. The response is ignored and
        /// exceptions are only logged, so callers get no sign of failure.
        /// </summary>
        public void AddMigration(int ProductID, string BaseNumberOld, string BaseNumber, string thisPinCode)
        {
            string strProxyUser = string.Empty;
            string strProxyPassword = string.Empty;
            string strResult = string.Empty;

            string webServiceURL = "https://licensing.example/serv/jservices.svc";

            try
            {
                string callURL = string.Format("{0}/UpdateMigrationCode?ISSkey={1}", webServiceURL, IWSKey);
                NetworkCredential proxy = new NetworkCredential();

                if (strProxyUser.Length > 0)
                {
                    if (strProxyUser.Contains("\\"))
                    {
                        string[] proxyDetails = strProxyUser.Split('\\');
                        proxy.Domain = proxyDetails[0];
                        proxy.UserName = proxyDetails[1];
                    }
                    else
                        proxy.UserName = strProxyUser;

                    proxy.Password = strProxyPassword;
                }
                else
                    proxy = CredentialCache.DefaultNetworkCredentials;

                var postData = new
                {
                    ProductID = ProductID,
                    OldSN = BaseNumberOld,
                    NewSN = BaseNumber,
                    RegKey = thisPinCode
                };

                SendRequestJSON(callURL, "POST", "application/json; charset=utf-8", new { migration = postData }, null, proxy);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Returns the response body decoded as UTF-8. A request is sent with the given method only
        /// when PostData serializes to non-empty JSON; otherwise it is a plain GET through
        /// DownloadData, whatever method was passed. Any failure is logged and the exception
        /// message is returned in place of a body, so callers must treat non-JSON text as an error.
        /// </summary>
        private string SendRequestJSON(string url, string method, string contentType, object PostData,
            NameValueCollection queryValues, NetworkCredential ProxyCredentials)
        {
            try
            {
                var settings = new JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore, DateFormatHandling = DateFormatHandling.MicrosoftDateFormat };
                string postJson = null;
                byte[] uploadBytes = null;

                if (queryValues != null && queryValues.Count > 0)
                {
                    // Pairs are appended as key=value joined by "&", and the trailing "&" is then
                    // trimmed. For example, a=1 and b=2 become "?a=1&b=2".
                    url += "?";
                    foreach (string key in queryValues)
                        url += key + "=" + queryValues[key] + "&";

                    url = url.TrimEnd('&');
                }

                WebClient client = new WebClient();
                // Uses the process-wide default proxy. Credentials whose user name is empty,
                // including default network credentials, are replaced by the default network
                // credentials.
                client.Proxy = WebRequest.DefaultWebProxy;

                if (ProxyCredentials.UserName.Length == 0)
                    client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                else
                    client.Proxy.Credentials = ProxyCredentials;

                if (!string.IsNullOrEmpty(contentType))
                    client.Headers.Add("Content-Type", contentType);

                if (PostData != null)
                    postJson = JsonConvert.SerializeObject(PostData, settings);

                if (!String.IsNullOrEmpty(postJson))
                {
                    uploadBytes = Encoding.UTF8.GetBytes(postJson);
                    uploadBytes = client.UploadData(url, method, uploadBytes);
                }
                else
                    uploadBytes = client.DownloadData(url);

                return System.Text.Encoding.UTF8.GetString(uploadBytes);
            }
            catch (Exception ex) { LogError(ex.ToString()); return ex.Message; }
        }
        #endregion

        #region Proxy server
        /// <summary>
        /// Writes the proxy user and the helper-encoded password under
        /// PastelAccounting/ProxyServer. It updates the existing elements, adds the element to an
        /// existing file, or creates a new file. It returns the file path on success. It returns an
        /// empty string on any failure, for example an existing file whose root is not
        /// PastelAccounting.
        /// </summary>
        public string AddProxyToXML(string XmlFile, string ProxyUser, string ProxyPassword)
        {
            try
            {
                InstallerHelper.HelperClass innoClass;
                innoClass = new InstallerHelper.HelperClass();

                if (File.Exists(XmlFile))
                {
                    XDocument doc = XDocument.Load(XmlFile);
                    XElement root = doc.Element("PastelAccounting");
                    XElement proxy = root.Element("ProxyServer");

                    if (proxy != null)
                    {
                        proxy.Element("User").Value = ProxyUser;
                        // PEnCode takes the password by ref, so the parameter variable rather than
                        // the caller's string is what is handed over.
                        proxy.Element("Password").Value = innoClass.PEnCode(ref ProxyPassword);
                    }
                    else
                    {
                        XElement thisElement = new XElement("ProxyServer", new XElement("User", ProxyUser), new XElement("Password", innoClass.PEnCode(ref ProxyPassword)));
                        root.Add(thisElement);
                    }

                    doc.Save(XmlFile);
                }
                else
                {
                    XDocument doc = new XDocument(new XElement("PastelAccounting"
                        , new XElement("ProxyServer", new XElement("User", ProxyUser), new XElement("Password", innoClass.PEnCode(ref ProxyPassword)))
                        ));

                    doc.Save(XmlFile);
                }
                return XmlFile;
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return string.Empty;
            }
        }

        public string CanConnectToWeb(string ProxyUser, string ProxyPassword, string URI)
        {
            try
            {
                if (ProxyUser.Length > 0 && ProxyPassword.Length > 0)
                {
                    ProxyUser = ProxyUser.Trim();
                    ProxyPassword = ProxyPassword.Trim();

                    if (ProxyUser.Contains("\\"))
                    {
                        string[] proxyDetails = ProxyUser.Split('\\');
                        WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(proxyDetails[1], ProxyPassword, proxyDetails[0]);
                    }
                    else
                        WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(ProxyUser, ProxyPassword);
                }
                else
                    WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;

                // GetProxy returns the target URI itself when the proxy is bypassed, so a match
                // means a direct connection is tried. Otherwise CheckAuthRequired probes through
                // the proxy.
                if (WebRequest.DefaultWebProxy.GetProxy(new Uri(URI)).ToString() == URI)
                {
                    WebClient wc = new WebClient();
                    try
                    {
                        wc.OpenRead(URI).Close();
                        return "Yes";
                    }
                    catch (WebException ex)
                    {
                        var status = ex.Status;
                        if (status.ToString().Equals("NameResolutionFailure"))
                            return "No";
                        else
                            return "No";
                    }
                }
                else
                {
                    // CheckAuthRequired rethrows unrecognised web errors, and the outer catch here
                    // turns them into an empty string.
                    string hasAuth = CheckAuthRequired(URI);

                    if (hasAuth.Equals("NoProxyAuthenticationRequired"))
                        return "Yes";
                    else if (hasAuth.Equals("ProxyNameResolutionFailure"))
                        return "No";
                    else if(hasAuth.Equals("ProxyAuthenticationRequired"))
                        return "AuthRequired";
                    else
                        return "No";
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Opens the URI with default credentials and classifies the result. Success gives
        /// "NoProxyAuthenticationRequired". An error with no response, such as a name or connection
        /// failure, gives "ProxyNameResolutionFailure". An HTTP 407 gives
        /// "ProxyAuthenticationRequired". Any other error is rethrown after the response is
        /// disposed.
        /// </summary>
        private string CheckAuthRequired(string URI)
        {
            WebClient wc = new WebClient();
            wc.UseDefaultCredentials = true;
            try
            {
                wc.OpenRead(URI).Close();
                return "NoProxyAuthenticationRequired";
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    return "ProxyNameResolutionFailure";
                else using (ex.Response)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode.ToString().Equals("ProxyAuthenticationRequired"))
                        return "ProxyAuthenticationRequired";

                    if (ex.Status.ToString().Equals("ProxyNameResolutionFailure")) return "ProxyNameResolutionFailure";

                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the proxy's host:port for the URI, or an empty string when the URI bypasses the
        /// proxy or cannot be parsed. On a bypass GetProxy returns the URI itself, so its authority
        /// is contained in the URI.
        /// </summary>
        public string GetProxyServer(string URI)
        {
            try
            {
                string proxyserver = WebRequest.DefaultWebProxy.GetProxy(new Uri(URI)).Authority;

                if (URI.Contains(proxyserver))
                    return string.Empty;
                else
                    return proxyserver;
            }
            catch (Exception) { return string.Empty; }
        }
        #endregion

        #region "Installer methods"

        /// <summary>
        /// Shows a folder picker and returns the chosen path, or an empty string if the user
        /// cancels.
        /// </summary>
        public string SelectPath(string StartRoot)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.Description = "Select the network drive for Sage Pastel Accounting Version 17. This must be the path for the registration server.";
            dialog.ShowNewFolderButton = false;

            var result = dialog.ShowDialog();

            if (result == DialogResult.OK)
                return dialog.SelectedPath;

            return string.Empty;
        }

        /// <summary>
        /// Starts the given executable with a single /xml="path" argument and no window. It blocks
        /// until the process exits and returns its exit code.
        /// </summary>
        public int RunwfpCompanyApp(string exepath, string xmlpath)
        {            
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.Arguments = String.Format("/xml=\"{0}\"", xmlpath);
            startInfo.FileName = exepath;
            startInfo.CreateNoWindow = true;

            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();                
                return process.ExitCode;
            }
        }

        #endregion

        #region V17 Migration

        /// <summary>
        /// Registers V17 from the RegInfo XML and then writes the registry keys for the product
        /// (951 when the style contains "XPRESS", otherwise 950). The helper registration is
        /// skipped when the auto code, base number or data path is empty, but the registry update
        /// still runs. A non-numeric pin makes Convert.ToInt32 throw, which skips both steps, and
        /// the exception is only logged.
        /// </summary>
        public void RegisterV17(string XmlFile, string DataPath, string PastelStyle)
        {
            try
            {
                PastelRegInfo regInfo = GetRegValuesFromXML(XmlFile);
                
                InstallerHelper.HelperClass innoClass;
                innoClass = new InstallerHelper.HelperClass();

                short PastelPartnerProductID;

                PastelPartnerProductID = 950;
                if (PastelStyle.Contains("XPRESS"))
                    PastelPartnerProductID = 951;
                

                if (!string.IsNullOrEmpty(regInfo.AutoCode) && !string.IsNullOrEmpty(regInfo.BaseNumber) && !string.IsNullOrEmpty(DataPath))
                {
                    innoClass.RegNewVersion(DataPath, regInfo.RegisteredName, Convert.ToInt32(regInfo.PinCode), regInfo.BaseNumber, regInfo.AutoCode, regInfo.ServerName, regInfo.RegistrationPath,
                        PastelPartnerProductID, regInfo.CustomerNumber, RegParm1, RegParm2);
                }

                string PastelKey = "Pastel Partner V17";
                if (PastelPartnerProductID == 951)
                    PastelKey = "Pastel Xpress V17";

                UpdateRegistryValues(PastelKey, regInfo);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Sets the 60Day and 90Day values to "False" under the current user's Control
        /// Panel\International key, creating the key if needed. Errors are logged only.
        /// </summary>
        private void PastelRegionalSettings()
        {
            try
            {
                RegistryKey pastelRegionalSettings = Registry.CurrentUser.CreateSubKey("Control Panel\\International");

                if (pastelRegionalSettings != null)
                {
                    pastelRegionalSettings.SetValue("60Day", "False");
                    pastelRegionalSettings.SetValue("90Day", "False");
                    pastelRegionalSettings.Close();
                }
            }
            catch (Exception rex) { LogError(rex.ToString()); }
        }

        /// <summary>
        /// Writes encoded BaseNumber and Company values, DefaultServer and the two day flags under
        /// the product key in HKLM\SOFTWARE, which needs administrative rights. It then creates a
        /// subkey named after the server holding SERVER and the UNC registration path. As a side
        /// effect regInfo.RegistrationPath is replaced by its UNC form in the caller's object.
        /// </summary>
        private void UpdateRegistryValues(string PastelKey, PastelRegInfo regInfo)
        {
            try
            {
                InstallerHelper.HelperClass innoClass;
                innoClass = new InstallerHelper.HelperClass();

                // The values are copied into locals because PEnCode takes its argument by ref.
                // That keeps the call from reaching the regInfo properties themselves.
                string registeredName = regInfo.RegisteredName;
                string encodedCompany = innoClass.PEnCode(ref registeredName);
                string baseNumber = regInfo.BaseNumber;
                string encodedBaseNumber = innoClass.PEnCode(ref baseNumber);

                RegistryKey pastelLocalRegistry = Registry.LocalMachine.CreateSubKey(string.Format("SOFTWARE\\Quanefen\\{0}", PastelKey));

                if (pastelLocalRegistry != null)
                {
                    pastelLocalRegistry.SetValue("60Day", "False");
                    pastelLocalRegistry.SetValue("90Day", "False");
                    pastelLocalRegistry.SetValue("BaseNumber", encodedBaseNumber);
                    pastelLocalRegistry.SetValue("Company", encodedCompany);
                    pastelLocalRegistry.SetValue("DefaultServer", regInfo.ServerName);
                    pastelLocalRegistry.Close();

                    if (!regInfo.RegistrationPath.StartsWith("\\\\"))
                    {
                        string startLetter = regInfo.RegistrationPath.Substring(0, 2);
                        string newPrefix = ConvertToUNC(startLetter);
                        LogError(newPrefix);
                        regInfo.RegistrationPath = regInfo.RegistrationPath.Replace(startLetter, newPrefix);
                    }

                    RegistryKey pastelLocalServerRegistry = Registry.LocalMachine.CreateSubKey(string.Format("SOFTWARE\\Quanefen\\{0}\\{1}", PastelKey, regInfo.ServerName));
                    pastelLocalServerRegistry.SetValue("SERVER", regInfo.ServerName);
                    pastelLocalServerRegistry.SetValue("UNC", regInfo.RegistrationPath);
                    pastelLocalServerRegistry.Close();
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Looks up mapped network drives through WMI and returns the share path of the first drive
        /// whose DeviceID starts with localPath. For example, "F:" gives "\\srv\share". It returns
        /// localPath unchanged when nothing matches or the WMI query fails.
        /// </summary>
        public string ConvertToUNC(string localPath)
        {
            try
            {
                ManagementObjectSearcher networkDrives = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_MappedLogicalDisk");
                foreach (ManagementObject MO in networkDrives.Get())
                {
                    if (MO.Properties["DeviceID"].Value.ToString().StartsWith(localPath))
                    {
                        return MO.Properties["ProviderName"].Value.ToString();
                    }
                }
                return localPath;
            }
            catch (Exception)
            {
                return localPath;
            }
        }

        /// <summary>
        /// Has the installer helper write a company file for each company returned by
        /// GetCompaniesToActivateFromXML, passing the product ID and the upper-cased machine name.
        /// Each company has its own try block, so one failure is logged and the rest are still
        /// written.
        /// </summary>
        public void AddCompaniesToV17(string XmlFile, string DataPath, string PastelStyle)
        {
            try
            {
                short PastelPartnerProductID;

                PastelPartnerProductID = 950;
                if (PastelStyle.Contains("XPRESS"))
                    PastelPartnerProductID = 951;
                
                InstallerHelper.HelperClass innoClass;
                innoClass = new InstallerHelper.HelperClass();

                foreach (Company compToActivate in GetCompaniesToActivateFromXML(XmlFile, DataPath))
                {
                    try
                    {
                        LogError(compToActivate.Description);
                        innoClass.WriteCompanyFile(RegParm1, RegParm2, DataPath, compToActivate.CompanyID, compToActivate.Description,
                        compToActivate.UNCPath, compToActivate.ServerName, PastelPartnerProductID, false, Environment.MachineName.ToUpper());
                    }
                    catch (Exception ex) { LogError(ex.ToString()); }
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        #endregion

        #region XML File methods

        /// <summary>
        /// Overwrites XmlFile with one root element and one child per dictionary entry, in the
        /// dictionary's enumeration order. Every key must be a valid XML element name, or XElement
        /// throws.
        /// </summary>
        public void CreateXMLFile(string XmlFile, string root, Dictionary<string, string> elements)
        {
            XDocument doc = new XDocument(new XElement(root, elements.Select(kv => new XElement(kv.Key, kv.Value))));
            doc.Save(XmlFile);
        }

        /// <summary>
        /// Reads PastelAccounting/Companies and keeps entries whose Copy value is exactly "True"
        /// and whose NewLocation folder exists. NewLocation supplies both UNCPath and CompanyPath.
        /// A missing element, or an empty result (which makes the [0] index throw), is logged and
        /// yields an empty list.
        /// </summary>
        private List<Company> GetCompaniesToActivateFromXML(string XmlFile, string RegistrationPath)
        {
            List<Company> pastelCompanies = new List<Company>();

            try
            {
                XDocument xmlDoc = XDocument.Load(XmlFile);

                foreach (XElement xmlElement in xmlDoc.Element("PastelAccounting").Element("Companies").Elements())
                {
                    if (xmlElement.Element("Copy").Value.Equals("True") && Directory.Exists(xmlElement.Element("NewLocation").Value))
                    {
                        Company pastelCompany = new Company();
                        pastelCompany.CompanyID = xmlElement.Element("CompanyID").Value;
                        pastelCompany.Description = xmlElement.Element("Description").Value;
                        pastelCompany.UNCPath = xmlElement.Element("NewLocation").Value;
                        pastelCompany.CompanyPath = xmlElement.Element("NewLocation").Value;
                        pastelCompany.ServerName = xmlElement.Element("ServerName").Value;

                        pastelCompanies.Add(pastelCompany);
                    }
                }

                // The _DEMO folder is added only when the first kept company's server is this
                // machine, compared case-insensitively. Its server name is copied from that
                // company.
                if (pastelCompanies[0].ServerName.ToUpperInvariant().Equals(Environment.MachineName.ToUpperInvariant()))
                {
                    string reg = RegistrationPath;

                    // Derives the demo folder from the registration path. For example,
                    // "C:\Acc\Custom\Registration\" loses its trailing backslash, then the
                    // 19-character "CUSTOM\REGISTRATION" suffix (matched case-insensitively) to
                    // give "C:\Acc\", and Path.Combine yields "C:\Acc\_DEMO".
                    if (reg.EndsWith("\\"))
                        reg = reg.Substring(0, reg.Length-1);

                    if (reg.ToUpperInvariant().EndsWith("CUSTOM\\REGISTRATION"))
                        reg = reg.Substring(0, reg.Length - "CUSTOM\\REGISTRATION".Length);

                    reg = Path.Combine(reg, "_DEMO");

                    if (Directory.Exists(reg))
                    {
                        Company c = new Company();
                        // A fresh 32-character upper-case hex ID, the GUID without dashes, is made
                        // on each call, so the demo company gets a new ID every time.
                        c.CompanyID = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
                        c.Description = "_DEMO";
                        c.UNCPath = reg;
                        c.CompanyPath = reg;
                        c.ServerName = pastelCompanies[0].ServerName;

                        pastelCompanies.Add(c);
                    }
                }

                return pastelCompanies;
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return new List<Company>();
            }
        }

        /// <summary>
        /// Maps the seven child elements of the root (RegInfo by default) onto a PastelRegInfo. A
        /// missing file, root or element is logged and returns null, so callers fail on first use
        /// of the result.
        /// </summary>
        public PastelRegInfo GetRegValuesFromXML(string XmlFile, string root = "RegInfo")
        {
            try
            {
                XDocument doc = XDocument.Load(XmlFile);
                XElement regInfo = doc.Element(root);

                return new PastelRegInfo()
                {
                    BaseNumber = regInfo.Element("BaseNumber").Value,
                    RegisteredName = regInfo.Element("RegisteredName").Value,
                    CustomerNumber = regInfo.Element("CustomerNumber").Value,
                    PinCode = regInfo.Element("PinCode").Value,
                    AutoCode = regInfo.Element("AutoCode").Value,
                    ServerName = regInfo.Element("ServerName").Value,
                    RegistrationPath = regInfo.Element("RegistrationPath").Value
                };
            }
            catch(Exception ex)
            {
                LogError(ex.ToString());
                return null;
            }
        }

        #endregion
    }

    /// <summary>
    /// Carries one company to activate; UNCPath and CompanyPath are filled with the same folder by
    /// GetCompaniesToActivateFromXML.
    /// </summary>
    public class Company
    {
        public string CompanyID { set; get; }
        public string Description { set; get; }
        public string UNCPath { set; get; }
        public string CompanyPath { set; get; }
        public string ServerName { set; get; }
    }

    /// <summary>
    /// Holds the seven registration values read from and written to the RegInfo XML. The element
    /// names match the property names exactly.
    /// </summary>
    public class PastelRegInfo
    {
        public string BaseNumber { get; set; }
        public string RegisteredName { get; set; }
        public string ServerName { get; set; }
        public string RegistrationPath { get; set; }
        public string CustomerNumber { get; set; }
        public string PinCode { get; set; }
        public string AutoCode { get; set; }
    }

}
