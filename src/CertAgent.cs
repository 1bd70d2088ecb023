/*
 * Installs, looks up and removes certificates in the local machine's trusted root store, and
 * fetches a certificate update list from a remote server. Interface_VpnCert downloads an XML reply
 * over HTTPS. XmlManager checks the reply's result code, then decodes each base64 entry into a
 * CertUpdateInfo record. CertManager compares a remote date with the effective date of the
 * installed certificate that has the same simple name (GetCertUpdateCheck), installs a certificate
 * file, reads a file's subject and effective date, and deletes installed matches. Every store
 * operation targets StoreName.Root under StoreLocation.LocalMachine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Authentication;

using System.Xml; //XmlDocument 사용.
using System.Text.RegularExpressions;

using System.Security;
using System.Security.Permissions;
using System.Security.Policy;

using System.Security.Cryptography.X509Certificates;


namespace CertAgent
{
    /// <summary>
    /// One entry of the remote update list. Every field starts as an empty string, and
    /// Parser_CertUpdateInfo fills all four with base64-decoded text.
    /// </summary>
    public class CertUpdateInfo
    {
        public string strServerIP;
        public string strCert_SstpName;
        public string strCert_SstpMakeDate;
        public string strCert_DownPath;

        public CertUpdateInfo()
        {
            this.strServerIP = "";
            this.strCert_SstpName = "";
            this.strCert_SstpMakeDate = "";
            this.strCert_DownPath = "";
        }
    }

    public class CertManager
    {
        /// <summary>
        /// Returns the sign of DateTime.Compare, which compares ticks only. Two values that differ
        /// by even one second are therefore not equal.
        /// </summary>
        public int GetCrtDateCompare(DateTime dtCrtLocalTime, DateTime dtCrtRemoteTime)
        {
            //-1 : dtCrtLocalTime < dtCrtRemoteTime , 0 : dtCrtLocalTime = dtCrtRemoteTime , 1 : dtCrtLocalTime > dtCrtRemoteTime
            int nRet = DateTime.Compare(dtCrtLocalTime, dtCrtRemoteTime);
            return nRet;
        }

        /// <summary>
        /// CreateFromCertFile accepts DER or base64 certificate files. Any failure, such as a
        /// missing file or no write access to the machine root store, is caught and reported
        /// through strMsg with a false result.
        /// </summary>
        public bool AddCrt_LocalFile(string strCrtFileName, ref string strMsg)
        {
            bool bRet = true;

            try
            {
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(X509Certificate2.CreateFromCertFile(strCrtFileName)));
                store.Close();

                strMsg = "인증서 등록완료";
                bRet = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                strMsg = ex.Message;
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// On failure both output strings are reset to "" so callers never see values left over
        /// from an earlier call.
        /// </summary>
        public bool GetCrtInfo_LocalFile(string strCrtFileName, ref string strSubjectName, ref string CreateDate, ref string strMsg)
        {
            bool bRet = true;

            try
            {
                X509Certificate2 certRead = new X509Certificate2(X509Certificate2.CreateFromCertFile(strCrtFileName));
                Console.Out.WriteLine(certRead.SubjectName.Name);
                Console.Out.WriteLine(certRead.GetEffectiveDateString());
                
                strSubjectName = certRead.SubjectName.Name;
                CreateDate = certRead.GetEffectiveDateString();
                strMsg = "인증서파일 Read 성공";
                bRet = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                strSubjectName = "";
                CreateDate = "";
                strMsg = ex.Message;
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Returns true when an update is needed: no installed match was found, or the installed
        /// date differs from the remote date in either direction. Example: installed 2020-05-01
        /// 09:00 and remote 2020-05-01 09:00 compare to 0, so the result is false. An older remote
        /// date also returns true.
        /// </summary>
        public bool GetCertUpdateCheck(string strSujectName, DateTime dtRemoteDate)
        {
            bool bRet = false;

            // This default survives only when FindCrt returns true without exactly one match (two
            // or more certificates share the name), because CreateDate is then never assigned.
            DateTime dtLocalDate = DateTime.ParseExact("2016-01-01 00:00:00", "yyyy-MM-dd HH:mm:ss", null);
            int nCompareRet;

            if (FindCrt(strSujectName, ref dtLocalDate))
            {
                nCompareRet = GetCrtDateCompare(dtLocalDate, dtRemoteDate);

                if (nCompareRet == 0)
                {
                    bRet = false;
                }
                else
                {
                    bRet = true;
                }
            }
            else
            {
                bRet = true;
            }

            return bRet;
        }

        //이름이 subjectName 인 인증서 (FindBySubjectName 은 이름의 일부로도 찾음)
        X509Certificate2Collection FindBySubjectName(X509Certificate2Collection certCollection, string subjectName)
        {
            return new X509Certificate2Collection(certCollection.Find(X509FindType.FindBySubjectName, subjectName, false)
                .Cast<X509Certificate2>()
                .Where(cert => string.Compare(cert.GetNameInfo(X509NameType.SimpleName, false), subjectName, true) == 0).ToArray());
        }

        //인증서 존재유무 확인
        public bool FindCrt(string subjectName)
        {
            bool bRet = true;

            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);

            try
            {
                X509Certificate2Collection certCollection = store.Certificates;

                X509Certificate2Collection findResults = FindBySubjectName(certCollection, subjectName);

                Console.WriteLine("인증서 Cnt:{0}", findResults.Count);

                if (findResults.Count == 1)
                {
                    X509Certificate2 cert_Found = findResults[0];
                    Console.WriteLine("인증서 Name:{0}", cert_Found.Subject);

                    bRet = true;
                }
                else if (findResults.Count == 0)
                {
                    bRet = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                bRet = false;
            }
                
            finally
            {
                if (store != null) store.Close();
            }

            return bRet;
        }

        //인증서 존재유무 확인
        public bool FindCrt(string subjectName, ref DateTime CreateDate)
        {
            bool bRet = true;

            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);

            try
            {
                X509Certificate2Collection certCollection = store.Certificates;

                X509Certificate2Collection findResults = FindBySubjectName(certCollection, subjectName);

                Console.WriteLine("인증서 Cnt:{0}", findResults.Count);

                if (findResults.Count == 1)
                {
                    X509Certificate2 cert_Found = findResults[0];

                    string dtCrtCreate = cert_Found.GetEffectiveDateString();
                    // GetEffectiveDateString formats the date as a local-time string, which is
                    // parsed back here. If parsing fails, CreateDate becomes DateTime.MinValue
                    // while the method still returns true.
                    DateTime.TryParse(dtCrtCreate, null, System.Globalization.DateTimeStyles.AssumeLocal, out CreateDate);

                    Console.WriteLine("인증서 Name:{0}", cert_Found.Subject);
                    Console.WriteLine("인증서 생성일:{0}", dtCrtCreate);
                    bRet = true;
                }
                else if (findResults.Count == 0)
                {
                    bRet = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                bRet = false;
            }

            finally
            {
                if (store != null) store.Close();
            }

            return bRet;
        }

        /// <summary>
        /// First checks existence through FindCrt, then reopens the store to remove every
        /// certificate whose simple name matches exactly, so duplicates are all deleted.
        /// </summary>
        public bool DeletCrt(string subjectName, ref string strMsg)
        {
            bool bRet = true;

            if (FindCrt(subjectName) == false)
            {
                strMsg = "삭제할 인증서가 존재하지 않습니다";
                bRet = false;
            }

            else
            {
                try
                {
                    X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                    // IncludeArchived makes archived certificates visible too, so they are removed
                    // along with active ones.
                    store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
                    X509Certificate2Collection certificatesForDeletion 
                        = FindBySubjectName(store.Certificates, subjectName);

                    foreach (X509Certificate2 cert in certificatesForDeletion)
                    {
                        Console.Out.WriteLine(cert.SubjectName.Name);
                        Console.Out.WriteLine(cert.GetEffectiveDateString());
                        store.Remove(cert);

                    }

                    store.Close();

                    strMsg = "인증서 삭제완료";
                    bRet = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);                    
                    strMsg = ex.Message;
                    bRet = false;
                }
            }

            
            return bRet;
        }

    }

    /// <summary>
    /// Wraps the update-list request. Dispose is empty because the only field, an XmlManager, holds
    /// no resources.
    /// </summary>
    public class Interface_VpnCert : IDisposable
    {
        #region Local Object variable

        XmlManager XML = new XmlManager();

        #endregion Local Object variable

        /// <summary>
        /// Sends a plain GET request. Parsed records are appended to the caller's list, which is
        /// not cleared first. Only WebException is caught, so other exceptions reach the caller. If
        /// no response object is obtained, the method returns true with nothing added and strMsg
        /// unchanged.
        /// </summary>
        public bool GetCertUpdateListInfo(ref List<CertUpdateInfo> CertDataList, ref string strMsg)
        {
            bool bRet = true;

            string requestUrl = "https://www.certserver.example/vpn/index.php/client/CertApi/getCertList";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl);

            try
            {
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                if (request.HaveResponse && response != null)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string strXmlDoc = reader.ReadToEnd();

                        // A non-zero result code means the server reported failure, or the reply
                        // could not be parsed (-1). strMsg then holds the server message or the
                        // parse error text.
                        if (XML.Parser_Result(strXmlDoc, ref strMsg) != 0)
                        {
                            bRet = false;
                        }
                        else
                        {
                            if (XML.Parser_CertUpdateInfo(strXmlDoc, ref strMsg, ref CertDataList))
                            {
                                bRet = true;
                            }
                            else
                            {
                                bRet = false;
                            }
                        }
                        reader.Close();
                        response.Close();
                    }
                }
            }
            catch (WebException webEx)
            {
                bRet = false;
                strMsg = webEx.Message;
                Console.Out.WriteLine(webEx.Message);
            }

            return (bRet);
        }

        #region IDisposable 멤버

        public void Dispose()
        {
        }

        #endregion
    }

    public class XmlManager
    {
        #region Function
        /// <summary>
        /// Throws FormatException when the input is not valid base64. The decoded bytes are read as
        /// UTF-8.
        /// </summary>
        public string Base64Decoding(string str)
        {
            byte[] decbuff = Convert.FromBase64String(str);
            return System.Text.Encoding.UTF8.GetString(decbuff);
        }

        /// <summary>
        /// A heuristic only: the trimmed length must be a multiple of 4, with alphabet characters
        /// followed by at most three '=' signs. A plain word such as "test" passes this check and
        /// would be decoded. An empty string also passes.
        /// </summary>
        public bool IsBase64String(string base64String)
        {
            base64String = base64String.Trim();
            return (base64String.Length % 4 == 0) && Regex.IsMatch(base64String, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None);

        }
        #endregion

        #region XML 생성

        /// <summary>
        /// Assigning InnerXml parses the string as markup rather than escaping it, so characters
        /// such as '&lt;' must already form valid XML.
        /// </summary>
        protected XmlNode CreateNode(XmlDocument xmlDoc, string name, string innerXml)
        {
            XmlNode node = xmlDoc.CreateElement(string.Empty, name, string.Empty);
            node.InnerXml = innerXml;
            return node;
        }

        protected XmlNode CreateNode(XmlDocument xmlDoc, string name, int innerXml)
        {
            XmlNode node = xmlDoc.CreateElement(string.Empty, name, string.Empty);
            node.InnerXml = innerXml.ToString();
            return node;
        }
        #endregion

        #region XML 파싱

        /// <summary>
        /// Expects a root element "data" with children "resultvalue" (an integer) and "resultmsg".
        /// Bad XML, a missing node or a non-integer value all return -1 with a generic message.
        /// Setting XmlResolver to null stops external resources from being loaded.
        /// </summary>
        public int Parser_Result(string strXmlDoc, ref string strMsg)
        {
            int nRet = 0;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            XmlNode xmlNode = null;

            try
            {
                xmlDoc.LoadXml(strXmlDoc);

                xmlNode = xmlDoc.SelectSingleNode("data");

                string xResult = xmlNode.SelectSingleNode("resultvalue").InnerText;
                nRet = int.Parse(xResult);

                string xResultMsg = xmlNode.SelectSingleNode("resultmsg").InnerText;
                // The message may arrive either base64-encoded or as plain text, so it is decoded
                // only when it looks like base64.
                if (IsBase64String(xResultMsg))
                {
                    strMsg = Base64Decoding(xResultMsg);
                }
                else
                {
                    strMsg = xResultMsg;
                }

                return nRet;
            }
            catch (System.Exception)
            {
                strMsg = "XML 파싱 오류";
                return -1;
            }
        }

        /// <summary>
        /// Each /data/certupdateinfo element becomes one record. All four child elements must be
        /// present and valid base64, otherwise the exception leads to a false result. Records added
        /// before the failing element stay in the list. When there are no elements, the method
        /// returns true and adds nothing.
        /// </summary>
        public bool Parser_CertUpdateInfo(string strXmlDoc, ref string strMsg, ref List<CertUpdateInfo> CertInfoList)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;

            try
            {
                xmlDoc.LoadXml(strXmlDoc);

                XmlNodeList nodeList = xmlDoc.SelectNodes("/data/certupdateinfo");

                foreach (XmlNode node in nodeList)
                {

                    CertUpdateInfo certData = new CertUpdateInfo();

                    certData.strServerIP = Base64Decoding(node["serverip"].InnerText);
                    certData.strCert_SstpName = Base64Decoding(node["cert_name"].InnerText);
                    certData.strCert_SstpMakeDate = Base64Decoding(node["cert_makedate"].InnerText);
                    certData.strCert_DownPath = Base64Decoding(node["cert_downpath"].InnerText);

                    CertInfoList.Add(certData);
                }

                return true;
            }
            catch (System.Exception)
            {
                strMsg = "Parser_CertUpdateInfo 파싱 오류";
                return false;
            }
        }

        #endregion

    }
}
