/*
 * Downloads invoice XML attachments from a POP3 mailbox into per-sender folders, and uploads the
 * XML files in that folder tree to a web API. Accepted files are moved into dated subfolders.
 * GetConfigHDDV fetches per-account settings from the API and fills in each account's source and
 * destination paths. ReadAttachmentFileXML then writes into path_source_file, which
 * ImportXMLByFolder later scans, so configs should come from GetConfigHDDV before either runs.
 * Every public and private step logs and swallows its own exceptions, so a failure shows up as an
 * empty result or a skipped file rather than as a thrown error.
 */
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using ServiceHoaDonDauVao.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml;


namespace ServiceHoaDonDauVao.Helpers
{
    public class HoaDonDauVaoHelper
    {
        /// <summary>
        /// string.Format("{0}", ...) turns a missing app setting (null) into an empty string, so
        /// these fields are never null and the later string checks on them cannot throw.
        /// </summary>
        public string _url_api_hoadondauvao = string.Format("{0}", ConfigurationManager.AppSettings["url_api_hoadondauvao"]);
        public string _invoice_type = string.Format("{0}", ConfigurationManager.AppSettings["invoice_type"]);
        public string _path_source_file = string.Format("{0}", ConfigurationManager.AppSettings["path_source_file"]);
        public string _path_destination_file = string.Format("{0}", ConfigurationManager.AppSettings["path_destination_file"]);
        public string _key_id = string.Format("{0}", ConfigurationManager.AppSettings["key_id"]);

        /// <summary>
        /// Lấy danh sách file XML trong email
        /// </summary>
        public void ReadAttachmentFileXML(ConfigHoaDonDauVaoModel config, string logMail)
        {
            try
            {
                var path_source_file = config.path_source_file;
                if (!Directory.Exists(path_source_file))
                {
                    Directory.CreateDirectory(path_source_file);
                }
                WriteColor($"[[START]] READ EMAIL {DateTime.Now:yyyy-MM-dd hh:mm:ss}", ConsoleColor.DarkYellow);
                Logs.WriteToLogFile($"[START] READ EMAIL {DateTime.Now}");

                // ProtocolLogger records the POP3 exchange to the file named by logMail.
                using (var client = new Pop3Client(new ProtocolLogger(logMail, true)))
                {
                    // The server certificate is accepted only when validation reported no SSL
                    // policy errors at all.
                    client.ServerCertificateValidationCallback = (s, c, h, e) => e == SslPolicyErrors.None;

                    //Đăng nhập internet
                    if (!config.none_ssl)
                        client.Connect(config.host_mail, config.port_mail, SecureSocketOptions.SslOnConnect);
                    else
                        client.Connect(config.host_mail, config.port_mail, SecureSocketOptions.None);

                    //Đăng nhập tài khoản email
                    client.Authenticate(config.email_username, config.email_password);
                    WriteColor("Total [" + client.Count + "] email(s).", ConsoleColor.Blue);
                    Logs.WriteToLogFile($"Total {client.Count} email(s)");
                    //Duyệt qua tổng số email
                    for (int i = 0; i < client.Count; i++)
                    {
                        var message = client.GetMessage(i);
                        List<MimeEntity> attachments = message.Attachments.ToList();

                        //Duyệt mảng file đính kèm
                        foreach (var attachment in attachments)
                        {
                            //Kiểm tra đuôi file có phải là .xml
                            string file = string.Format("{0}", attachment.ContentType.Name).ToLower();
                            // The name was lowercased, so ".XML" and ".Xml" also match; an
                            // attachment with no name becomes an empty string and is skipped.
                            if (file.EndsWith(".xml"))
                            {
                                //Lấy địa chỉ email
                                // A message with no sender gives an empty address, so its file is
                                // saved in the source folder itself.
                                string fromMail = string.Format("{0}", message.From.FirstOrDefault());
                                fromMail = Utils.ParseEmail(fromMail);

                                //Tạo đường dẫn mới dựa vào địa chỉ email
                                string new_path = Path.Combine(path_source_file, fromMail);
                                // A sender address containing "..", a drive, or a rooted path
                                // could make new_path point outside the source folder. Such an
                                // attachment is logged and skipped instead of creating a folder
                                // there.
                                if (!IsInsideFolder(path_source_file, new_path))
                                {
                                    WriteColor("[Error] Invalid sender folder!", ConsoleColor.Red);
                                    Logs.WriteToLogFile($"Error invalid sender folder: " + fromMail);
                                    continue;
                                }
                                Utils.CreateDirectory(new_path);

                                using (MemoryStream stream = new MemoryStream())
                                {
                                    //Đọc file đính kèm
                                    if (attachment is MimePart)
                                        ((MimePart)attachment).Content.DecodeTo(stream);
                                    else
                                        ((MessagePart)attachment).Message.WriteTo(stream);

                                    byte[] data = stream.ToArray();
                                    // The decoded bytes are re-encoded to Base64 and passed to
                                    // Utils.Base64Decode to obtain the XML text that is parsed and
                                    // saved.
                                    string strBase64 = Convert.ToBase64String(data);
                                    string strxml = Utils.Base64Decode(strBase64);

                                    //Kiểm tra file có phải XML Hóa đơn không
                                    var obj = ReadXMLIsHoaDon(strxml, config);

                                    // An invoice needs a tax code, template symbol, series, a
                                    // positive number and a plausible issue date. A missing NLap
                                    // leaves the DateTime default of year 1, which fails the
                                    // year-2000 test. A null obj (not an invoice, or a parse
                                    // error) also lands here and is logged as "null".
                                    if (obj == null || string.IsNullOrEmpty(obj.MST) || string.IsNullOrEmpty(obj.KHMSHDon)
                                        || string.IsNullOrEmpty(obj.KHHDon) || obj.SHDon <= 0
                                        || (obj.NLap.Year < 2000))
                                    {
                                        WriteColor("[Error] Info HDon IsNullOrEmpty!", ConsoleColor.Red);
                                        Logs.WriteToLogFile($"Error Check format XML: " + JsonConvert.SerializeObject(obj));
                                        continue;
                                    }

                                    //Format name file XML
                                    string date = obj.NLap.ToString("yyyyMMdd");
                                    // The name is built from invoice fields, e.g. MST "123",
                                    // KHMSHDon "1", KHHDon "K", SHDon 45 gives
                                    // "123-1-K-45-<yyyyMMdd>.xml". The same invoice received twice
                                    // therefore maps to one file.
                                    string file_name = $"{obj.MST}-{obj.KHMSHDon}-{obj.KHHDon}-{obj.SHDon}-{date}.xml";

                                    //Tạo đường dẫn file XML dựa vào đường dẫn đã tạo bên trên
                                    var path = Path.Combine(new_path, file_name);
                                    // Fields taken from the XML could contain separators or "..",
                                    // so the final path is checked to stay inside the sender
                                    // folder.
                                    if (!IsInsideFolder(new_path, path))
                                    {
                                        WriteColor("[Error] Invalid file name!", ConsoleColor.Red);
                                        Logs.WriteToLogFile($"Error invalid file name: " + file_name);
                                        continue;
                                    }

                                    //Ghi file XML
                                    using (StreamWriter outputFile = new StreamWriter(path, false))
                                    {
                                        outputFile.WriteLine(strxml);
                                        outputFile.Close();
                                    }
                                    WriteColor("[Success] Save file XML: " + file_name, ConsoleColor.Green);
                                    Logs.WriteToLogFile($"Success Save file XML: " + file_name);
                                }
                            }
                        }
                    }

                    //Ngắt kết nối
                    client.Disconnect(true);
                }
            }
            catch (Exception ex)
            {
                // Any exception here, including a connection or login failure, stops the remaining
                // messages for this account; the END lines below are still written.
                Logs.WriteToLogFile("ReadAttachmentFileXML - ERROR: " + ex.Message);
            }
            WriteColor($"[[END]] READ EMAIL", ConsoleColor.DarkYellow);
            Logs.WriteToLogFile($"[[END]] READ EMAIL");
        }

        /// <summary>
        /// Đọc XML lấy thông tin hóa đơn
        /// </summary>
        private DetailHoaDonDauVaoModel ReadXMLIsHoaDon(string strXML, ConfigHoaDonDauVaoModel config)
        {
            var obj = new DetailHoaDonDauVaoModel();
            //gán giá trị mặc định
            var invoice_type = string.IsNullOrEmpty(_invoice_type) ? "HDon" : _invoice_type;
            try
            {

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strXML);
                var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                nsmgr.AddNamespace("inv", "http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1");
                nsmgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

                bool check = false;
                string[] invoiceTypeArray = invoice_type.Split(';');
                for (int i = 0; i < invoiceTypeArray.Length; i++)
                {
                    // GetElementsByTagName matches the qualified element name anywhere in the
                    // document. The first listed name that appears is enough to accept the
                    // document as an invoice.
                    var nodes = xmlDoc.GetElementsByTagName(invoiceTypeArray[i]);
                    if (nodes.Count > 0)
                    {
                        check = true;
                        break;
                    }
                }

                if (!check)
                {
                    // Returning null rather than an empty model lets the caller tell "not an
                    // invoice" apart from "invoice with missing fields".
                    return null;
                }

                // These XPath steps carry no prefix, so they match only elements in no namespace.
                // The manager's "inv" and "ds" prefixes are not referenced. A field that is not
                // found reads as an empty string through returnNode.
                obj.KHMSHDon = returnNode(xmlDoc.SelectSingleNode("//HDon/DLHDon/TTChung/KHMSHDon/text()", nsmgr));

                obj.KHHDon = returnNode(xmlDoc.SelectSingleNode("//HDon/DLHDon/TTChung/KHHDon/text()", nsmgr));

                var shdon = returnNode(xmlDoc.SelectSingleNode("//HDon/DLHDon/TTChung/SHDon/text()", nsmgr));
                obj.SHDon = Utils.ParseToInt32(shdon);

                var nlap = returnNode(xmlDoc.SelectSingleNode("//HDon/DLHDon/TTChung/NLap/text()", nsmgr));
                if (!string.IsNullOrEmpty(nlap))
                {
                    // NLap is set only when text is present, otherwise it keeps DateTime's
                    // default. Any exception while parsing is caught below, and the method returns
                    // null.
                    obj.NLap = Utils.ParseToDateTime(nlap).Value;
                }

                obj.MST = returnNode(xmlDoc.SelectSingleNode("//HDon/DLHDon/NDHDon/NBan/MST/text()", nsmgr));
            }
            catch (Exception ex)
            {
                Logs.WriteToLogFile("ReadXMLIsHoaDon - ERROR: " + ex.Message);
                return null;
            }
            return obj;
        }

        /// <summary>
        /// Kiểm tra đường dẫn nằm trong thư mục gốc
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Both paths are normalised with GetFullPath, which resolves ".." and relative parts,
            // and trailing separators are trimmed so "C:\in\" and "C:\in" compare equal.
            string baseFull = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator is appended before StartsWith so a sibling such as "C:\inbox" is not
            // taken as inside "C:\in". The comparison ignores case, e.g. "C:\in\..\x" resolves to
            // "C:\x" and returns false.
            return fullPath.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Đọc dữ liệu của 1 node
        /// </summary>
        private string returnNode(XmlNode node)
        {
            if (node == null)
            {
                return string.Empty;
            }
            // InnerText is trimmed so surrounding whitespace in the XML does not end up in file
            // names or the emptiness checks.
            return node.InnerText.Trim();
        }

        /// <summary>
        /// Lấy danh sách Key
        /// </summary>
        public List<ConfigHoaDonDauVaoModel> GetConfigHDDV()
        {
            // The list starts empty, so an empty reply, a null Data or an exception returns no
            // configs and the caller processes no accounts.
            List<ConfigHoaDonDauVaoModel> data = new List<ConfigHoaDonDauVaoModel>();
            try
            {
                ConfigHDDTRequestModel input = new ConfigHDDTRequestModel();
                input.key_id = _key_id;

                string url = $"{_url_api_hoadondauvao}/auth/configHDDV";

                string json = JsonConvert.SerializeObject(input);

                //Gọi Post POST API
                var result = Utils.PostData(url, json);

                if (!string.IsNullOrEmpty(result))
                {
                    //Convert to object
                    var response = JsonConvert.DeserializeObject<JsonRespondConfigModel>(result);

                    // A reply body of "null" deserializes to a null response; the resulting
                    // NullReferenceException is caught and logged below.
                    if (response.Data != null)
                    {
                        data = response.Data;

                        if (data != null && data.Count > 0)
                        {
                            bool check_path_source_file = false;
                            bool check_path_destination_file = false;
                            // A configured path containing ":\" is treated as a full drive path
                            // and shared by every account. Otherwise it is joined under each
                            // account's path_root, e.g. "xml\in" with root "D:\acc1" becomes
                            // "D:\acc1\xml\in".
                            if (_path_source_file.Contains(":\\"))
                            {
                                check_path_source_file = true;
                            }
                            if (_path_destination_file.Contains(":\\"))
                            {
                                check_path_destination_file = true;
                            }

                            // If an exception occurs partway through this loop, data already holds
                            // the API list, so some items may be returned without their paths
                            // filled in.
                            foreach (var item in data)
                            {
                                if (check_path_source_file)
                                {
                                    item.path_source_file = _path_source_file;
                                }
                                else
                                {
                                    item.path_source_file = Path.Combine(item.path_root, _path_source_file);
                                }

                                if (check_path_destination_file)
                                {
                                    item.path_destination_file = _path_destination_file;
                                }
                                else
                                {
                                    item.path_destination_file = Path.Combine(item.path_root, _path_destination_file);
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.WriteToLogFile($"GetConfigHDDV - ERROR: " + ex.Message);
            }
            return data;
        }

        /// <summary>
        /// Exchanges the configured key_id, sent in the token field, for a bearer token. Returns an
        /// empty string when the key is empty, the call fails, or the reply has no Data.
        /// </summary>
        private string GetToken()
        {
            string data = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(_key_id))
                {
                    return string.Empty;
                }
                TokenRequestModel input = new TokenRequestModel();
                input.token = _key_id;

                string url = $"{_url_api_hoadondauvao}/auth/token";

                string json = JsonConvert.SerializeObject(input);

                //Gọi Post POST API
                var result = Utils.PostData(url, json);

                if (!string.IsNullOrEmpty(result))
                {
                    //Convert to object
                    var response = JsonConvert.DeserializeObject<JsonRespondModel>(result);

                    if (!string.IsNullOrEmpty(response.Data))
                    {
                        data = response.Data;
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.WriteToLogFile($"GetToken - ERROR: " + ex.Message);
            }
            return data;
        }

        /// <summary>
        /// Import các file XML vào Folder
        /// </summary>
        public void ImportXMLByFolder(ConfigHoaDonDauVaoModel config)
        {
            string folder = config.path_source_file;
            try
            {
                WriteColor($"[[START]] FOLDER IMPORT XML: {folder}", ConsoleColor.DarkYellow);
                Logs.WriteToLogFile($"[START] FOLDER IMPORT XML: {folder}");

                // The early returns below still run the finally block, so an END entry is logged
                // even when nothing is imported.
                if (!Directory.Exists(folder)) return;

                // AllDirectories is needed because mail attachments are saved one level down, in
                // per-sender subfolders.
                string[] fileEntries = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);

                if (fileEntries.Length == 0) return;

                //Lấy token
                var token = GetToken();
                if (string.IsNullOrEmpty(token))
                {
                    Logs.WriteToLogFile("token not found");
                    return;
                }

                foreach (string file in fileEntries)
                {
                    //Import 1 file
                    ImportOneFile(token, file, config.path_destination_file);
                }
            }
            catch (Exception ex)
            {
                Logs.WriteToLogFile("ImportXMLByFolder - ERROR: " + ex.Message);
            }
            finally
            {
                WriteColor($"[[END]] FOLDER IMPORT XML", ConsoleColor.DarkYellow);
                Logs.WriteToLogFile($"[END] FOLDER IMPORT XML: {folder}");
            }
        }

        private void ImportOneFile(string token, string path_source_file, string path_destination_file)
        {
            try
            {
                DateTime dateNow = DateTime.Now;
                // The file's folder name is passed through Utils.GetFolderEmail to label the
                // upload source. An empty result falls back to "folder".
                string nguon_upload = Utils.GetFolderEmail(path_source_file); //Lấy tên thư mục email chứa file
                string fileName = Utils.GetFileName(path_source_file);//Lấy tên file, ví dụ: HoaDon.xml
                // The randomised name is used both in the log lines and as the destination file
                // name.
                var fileNameRandom = Utils.GetFileNameRandom(fileName);

                //Đẩy vào kho chứa
                HoaDonDauVaoINModel input = new HoaDonDauVaoINModel();
                input.nguon_upload = string.IsNullOrEmpty(nguon_upload) ? "folder" : nguon_upload;
                var strxml = File.ReadAllText(path_source_file);
                // The file text is sent Base64-encoded inside the JSON body.
                input.data = Utils.Base64Encode(strxml);

                //Gọi API vào kho
                JsonRespondModel resultObj = PostImportXML(input, token);
                Logs.WriteToLogFile($"[{fileNameRandom}] Import file: - res: {JsonConvert.SerializeObject(resultObj)}");
                // A failed import leaves the file where it is, so the next run of
                // ImportXMLByFolder tries it again.
                if (resultObj == null || !resultObj.Success)
                {
                    Logs.WriteToLogFile($"[{fileNameRandom}] Error import file!");
                    WriteColor("[Error] Import file: " + fileNameRandom, ConsoleColor.Red);
                }
                else
                {
                    //Tạo đường dẫn mới
                    string path_import = Path.Combine(path_destination_file, dateNow.ToString("yyyy"), $"{dateNow.Month:D2}", $"{dateNow.Day:D2}");
                    Utils.CreateDirectory(path_import);
                    //Di chuyển file đến folder chuẩn
                    string desPath = Path.Combine(path_import, fileNameRandom);
                    Utils.MoveFile(path_source_file, desPath);
                    WriteColor("[Success] File new: " + fileNameRandom, ConsoleColor.Green);
                }
            }
            catch (Exception ex)
            {
                Logs.WriteToLogFile("ImportOneFile - ERROR: " + ex.Message);
            }
        }


        /// <summary>
        /// Posts one file to the import endpoint with the bearer token. An empty reply or an
        /// exception returns a freshly constructed model, which the caller judges by its Success
        /// flag. A "null" reply returns null.
        /// </summary>
        private JsonRespondModel PostImportXML(HoaDonDauVaoINModel data, string token)
        {
            JsonRespondModel rs = new JsonRespondModel();
            try
            {
                string url = $"{_url_api_hoadondauvao}/hoa-don-dau-vao/import-xml";

                string json = JsonConvert.SerializeObject(data);

                //Gọi Post POST API
                var result = Utils.PostData(url, json, $"Bearer {token}");

                if (!string.IsNullOrEmpty(result))
                {
                    rs = JsonConvert.DeserializeObject<JsonRespondModel>(result);
                }
            }
            catch (Exception ex)
            {
                Logs.WriteToLogFile("PostImportXML - ERROR: " + ex.Message);
            }
            return rs;
        }

        private void WriteColor(string message, ConsoleColor color)
        {
            // The capturing group makes Regex.Split keep each bracketed match in the result, e.g.
            // "Total [5] email(s)." splits into "Total ", "[5]", " email(s).". The match stops at
            // the first "]", so "[[START]] X" splits into "", "[[START]", "] X".
            var pieces = Regex.Split(message, @"(\[[^\]]*\])");

            for (int i = 0; i < pieces.Length; i++)
            {
                string piece = pieces[i];

                // A bracketed piece is printed in the given colour without its outer brackets.
                // "[5]" prints as a coloured "5", and "[[START]" prints as a coloured "[START"
                // followed by the plain "] X".
                if (piece.StartsWith("[") && piece.EndsWith("]"))
                {
                    Console.ForegroundColor = color;
                    piece = piece.Substring(1, piece.Length - 2);
                }

                Console.Write(piece);
                // The colour is reset after every piece so text outside brackets always prints in
                // the console's default colour.
                Console.ResetColor();
            }

            Console.WriteLine();
        }
    }
}
