using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Newtonsoft.Json.Linq;

namespace FT.GenericBL
{
    public static class GenericMethods
    {
        /// <summary>
        /// The eDIS rows of the manager and the default rows (empty sManagerId), from stp_WAGetEDISDetails.
        /// </summary>
        public static DataSet GetEDISDetails(string strManagerId)
        {
            return DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true).ExecuteDataSet("stp_WAGetEDISDetails", strManagerId);
        }

        /// <summary>
        /// Today's settlement rows, from stp_WAGetSettlementDetails: T2, T2 AMO, T1, T1 AMO.
        /// </summary>
        public static DataSet GetSettlementDetails()
        {
            return DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true).ExecuteDataSet("stp_WAGetSettlementDetails");
        }

        /// <summary>
        /// The scrips as XML: a Scrip element each, their JSON fields as child elements (CDATA, which the procedure reads as it is).
        /// </summary>
        public static string CreateScripDetailsXML(JArray arrScrips)
        {
            return new XElement("ScripDetails", arrScrips.Children<JObject>().Select(objScrip =>
                new XElement("Scrip", objScrip.Properties().Select(objField => new XElement(objField.Name, new XCData((string)objField.Value)))))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The Base64 RSA SHA-256 signature of strData with the PFX file strCertName (under the site); empty when it cannot sign.
        /// </summary>
        public static string DigitalSign(string strCertName, string strCertPwd, string strData)
        {
            try
            {
                using (X509Certificate2 cert = new X509Certificate2(Path.Combine(HttpRuntime.AppDomainAppPath, strCertName), strCertPwd))
                using (RSA rsa = cert.GetRSAPrivateKey())
                {
                    return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(strData), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("GenericMethods", "DigitalSign: ", ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// The request's reference for the depository: the requestor id, then the database reference in ten digits.
        /// </summary>
        public static string GenarateEDISUniqueRefNo(string strRequestorId, string strRefNo)
        {
            return strRequestorId + strRefNo.PadLeft(10, '0');
        }

        public static string AESEncryptData(string strData, string strKey)
        {
            return ConfigManager.AESEncodeDecode(strData, 'E', strKey);
        }
    }
}
