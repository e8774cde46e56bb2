using MimeKit;
using ServiceHoaDonDauVao.Helpers;
using ServiceHoaDonDauVao.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ServiceHoaDonDauVao.Tests
{
    /// <summary>
    /// Debian's dovecot with the repository's dovecot/dovecot.conf on free loopback ports, its
    /// POP3S certificate signed by a CA made here and trusted for Mono with cert-sync.
    /// </summary>
    public sealed class Pop3Server : IDisposable
    {
        public readonly string Root = TestEnv.TempDir();
        public readonly int Port = FreePort();
        public readonly int SslPort = FreePort();
        private readonly string _config;
        private readonly Process _dovecot;

        public Pop3Server()
        {
            Openssl("req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 2 -subj /CN=ServiceHoaDonDauVao-test-CA-" + Guid.NewGuid().ToString("N"));
            Openssl("req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj /CN=localhost");
            File.WriteAllText(Path.Combine(Root, "ext.cnf"), "subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\n");
            Openssl("x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 2 -extfile ext.cnf");
            // The trusted CA can sign nothing more once its key is gone. cert-sync --user syncs the
            // user store to this one CA: its own name keeps it from sharing a file with the last.
            File.Delete(Path.Combine(Root, "ca.key"));
            Assert.Equal(0, TestEnv.Run("cert-sync", "--user ca.crt", Root).Item1);

            File.WriteAllText(Path.Combine(Root, "users"), "");
            _config = Path.Combine(Root, "dovecot.conf");
            File.WriteAllText(_config, File.ReadAllText(Path.Combine(TestEnv.Root, "dovecot", "dovecot.conf"))
                .Replace("@ROOT@", Root).Replace("@POP3_PORT@", Port.ToString()).Replace("@POP3S_PORT@", SslPort.ToString()));
            // In the foreground (-F), so that no daemon holds the test's output pipes.
            _dovecot = TestEnv.Start("dovecot", $"-F -c \"{_config}\"");
            Assert.True(TestEnv.WaitFor(() => Listening(Port) && Listening(SslPort), 20), "dovecot did not listen");
        }

        private void Openssl(string args)
        {
            var result = TestEnv.Run("openssl", args, Root);
            Assert.True(result.Item1 == 0, result.Item2);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// A new mailbox with one message from seller@a.test carrying the given attachments
        /// (name, content); returns its config against the plain port.
        /// </summary>
        public ConfigHoaDonDauVaoModel Mailbox(string pathRoot, params Tuple<string, string>[] attachments)
        {
            string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.AppendAllText(Path.Combine(Root, "users"), $"{user}:secret\n");
            foreach (string sub in new[] { "cur", "new", "tmp" })
                Directory.CreateDirectory(Path.Combine(Root, "mail", user, sub));
            Deliver(user, "1.eml", new MailboxAddress("Seller A", "seller@a.test"), attachments);

            return new ConfigHoaDonDauVaoModel
            {
                id = 1, key_id = "k1", path_root = pathRoot, email_username = user, email_password = "secret",
                host_mail = "127.0.0.1", none_ssl = true, port_mail = Port,
                path_source_file = Path.Combine(pathRoot, "source"), path_destination_file = Path.Combine(pathRoot, "imported"),
            };
        }

        /// <summary>
        /// One more message in the user's mailbox, with no From header where from is null.
        /// </summary>
        public void Deliver(string user, string fileName, MailboxAddress from, params Tuple<string, string>[] attachments)
        {
            var message = new MimeMessage();
            if (from != null)
                message.From.Add(from);
            message.To.Add(new MailboxAddress("", user + "@localhost"));
            message.Subject = "Invoice";
            var body = new Multipart("mixed") { new TextPart("plain") { Text = "See attached." } };
            foreach (var attachment in attachments)
            {
                var part = new MimePart("application", "xml")
                {
                    Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(attachment.Item2))),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                };
                part.ContentType.Name = attachment.Item1;
                body.Add(part);
            }
            message.Body = body;
            message.WriteTo(Path.Combine(Root, "mail", user, "new", fileName));
            // dovecot serves mail as the "mail" user, never as root.
            Assert.Equal(0, TestEnv.Run("chown", $"-R mail:mail \"{Path.Combine(Root, "mail")}\"").Item1);
        }

        public void Dispose()
        {
            TestEnv.Run("dovecot", $"-c \"{_config}\" stop");
            _dovecot.WaitForExit(10000);
        }
    }

    /// <summary>
    /// Reading invoice XML from POP3 mailboxes, through the program and HoaDonDauVaoHelper.
    /// </summary>
    public class MailboxTests : IClassFixture<Pop3Server>
    {
        private const string SavedName = "0101234567-1-C23TAA-15-20230504.xml";
        private readonly Pop3Server _server;
        private readonly string _root = TestEnv.TempDir();

        public MailboxTests(Pop3Server server)
        {
            _server = server;
        }

        private static Tuple<string, string> Xml(string name, string content)
        {
            return Tuple.Create(name, content);
        }

        private Tuple<int, string> ConsolePass(InvoiceApi api)
        {
            string exe = TestEnv.InstallProgram(Path.Combine(_root, "bin"), new Dictionary<string, string>
            {
                { "is_debug", "1" }, { "url_api_hoadondauvao", api.Url }, { "key_id", "k1" }
            });
            return TestEnv.Run("mono", $"\"{exe}\"", _root);
        }

        [Fact]
        public void ConsolePass_MailedInvoiceIsUploadedWithSenderAndArchived()
        {
            var config = _server.Mailbox(_root, Xml("HoaDon.xml", TestEnv.Invoice()));
            using (InvoiceApi api = new InvoiceApi("k1", config))
            {
                var result = ConsolePass(api);

                Assert.True(result.Item1 == 0, result.Item2);
                Assert.Equal(new[] { "seller@a.test" }, api.Uploads());
                Assert.Single(TestEnv.Archived(config.path_destination_file));
            }
        }

        [Fact]
        public void WrongPassword_EndsMailboxPassAndFolderImportStillRuns()
        {
            var config = _server.Mailbox(_root);
            config.email_password = "wrong";
            TestEnv.WriteFile(Path.Combine(config.path_source_file, "a.xml"), TestEnv.Invoice());
            using (InvoiceApi api = new InvoiceApi("k1", config))
            {
                Assert.Equal(0, ConsolePass(api).Item1);

                string log = File.ReadAllText(Path.Combine(_root, "bin", "log", $"log_{DateTime.Now:yyyyMMdd}.txt"));
                Assert.Contains("ReadAttachmentFileXML - ERROR", log);
                Assert.Equal(new[] { "folder" }, api.Uploads());
                Assert.Single(TestEnv.Archived(config.path_destination_file));
            }
        }

        [Fact]
        public void ReadAttachments_SavesOnlyNamedXmlInvoicesOfTheInvoiceType()
        {
            string invoice = TestEnv.Invoice();
            var config = _server.Mailbox(_root,
                Xml("HoaDon.XML", invoice),
                Xml("HoaDon.txt", TestEnv.Invoice(shdon: "2")),
                Xml("other.xml", TestEnv.Invoice(shdon: "3", root: "TBao")),
                Xml("no-mst.xml", TestEnv.Invoice(mst: "")),
                Xml("no-khms.xml", TestEnv.Invoice(shdon: "4").Replace("<KHMSHDon>1</KHMSHDon>", "")),
                Xml("no-khhd.xml", TestEnv.Invoice(shdon: "5").Replace("<KHHDon>C23TAA</KHHDon>", "")),
                Xml("no-shdon.xml", TestEnv.Invoice(shdon: "")),
                Xml("no-nlap.xml", TestEnv.Invoice(shdon: "6", nlap: null)),
                Xml("old.xml", TestEnv.Invoice(shdon: "7", nlap: "1999-12-31")));

            new HoaDonDauVaoHelper().ReadAttachmentFileXML(config, Path.Combine(_root, "pop3.log"));

            string saved = Assert.Single(Directory.GetFiles(config.path_source_file, "*", SearchOption.AllDirectories));
            Assert.Equal(Path.Combine(config.path_source_file, "seller@a.test", SavedName), saved);
            Assert.Equal(invoice, File.ReadAllText(saved).Trim());
        }

        [Fact]
        public void ReadAttachments_MessageWithoutSenderIsSavedAndTheNextMessageIsStillRead()
        {
            var config = _server.Mailbox(_root, Xml("HoaDon.xml", TestEnv.Invoice()));
            _server.Deliver(config.email_username, "0.eml", null, Xml("HoaDon.xml", TestEnv.Invoice(shdon: "16")));

            new HoaDonDauVaoHelper().ReadAttachmentFileXML(config, Path.Combine(_root, "pop3.log"));

            Assert.True(File.Exists(Path.Combine(config.path_source_file, "0101234567-1-C23TAA-16-20230504.xml")));
            Assert.True(File.Exists(Path.Combine(config.path_source_file, "seller@a.test", SavedName)));
        }

        [Fact]
        public void ReadAttachments_OverPop3sWithTrustedCertificate()
        {
            var config = _server.Mailbox(_root, Xml("HoaDon.xml", TestEnv.Invoice()));
            config.none_ssl = false;
            config.host_mail = "localhost";
            config.port_mail = _server.SslPort;

            new HoaDonDauVaoHelper().ReadAttachmentFileXML(config, Path.Combine(_root, "pop3.log"));

            Assert.True(File.Exists(Path.Combine(config.path_source_file, "seller@a.test", SavedName)));
        }
    }
}
