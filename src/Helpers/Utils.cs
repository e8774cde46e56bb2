using MimeKit;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace ServiceHoaDonDauVao.Helpers
{
    /// <summary>
    /// Small helpers for file, text and HTTP work used by HoaDonDauVaoHelper.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Lấy địa chỉ email, e.g. "Seller A" &lt;seller@a.test&gt; gives seller@a.test
        /// </summary>
        public static string ParseEmail(string value)
        {
            MailboxAddress mailbox;
            if (MailboxAddress.TryParse(value, out mailbox))
            {
                return mailbox.Address;
            }
            return string.Format("{0}", value).Trim();
        }

        public static void CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public static void MoveFile(string source, string destination)
        {
            File.Move(source, destination);
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public static string Base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string Base64Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// 0 where the text is no number.
        /// </summary>
        public static int ParseToInt32(string text)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Null where the text is no date; an invoice's NLap is yyyy-MM-dd.
        /// </summary>
        public static DateTime? ParseToDateTime(string text)
        {
            DateTime value;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// POSTs a JSON body, with the Authorization header when given, and returns the response body.
        /// </summary>
        public static string PostData(string url, string json, string authorization = null)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (!string.IsNullOrEmpty(authorization))
                {
                    client.Headers[HttpRequestHeader.Authorization] = authorization;
                }
                return client.UploadString(url, "POST", json);
            }
        }

        /// <summary>
        /// Lấy tên thư mục email chứa file; empty when the file's folder is not a sender's address.
        /// </summary>
        public static string GetFolderEmail(string filePath)
        {
            string folder = Path.GetFileName(Path.GetDirectoryName(filePath));
            MailboxAddress mailbox;
            if (folder.Contains("@") && MailboxAddress.TryParse(folder, out mailbox) && mailbox.Address == folder)
            {
                return folder;
            }
            return string.Empty;
        }

        /// <summary>
        /// A new unique name for the archived copy, e.g. HoaDon.xml gives HoaDon_3f2a....xml
        /// </summary>
        public static string GetFileNameRandom(string fileName)
        {
            return $"{Path.GetFileNameWithoutExtension(fileName)}_{Guid.NewGuid():N}.xml";
        }
    }
}
