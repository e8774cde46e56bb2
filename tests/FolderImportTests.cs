using ServiceHoaDonDauVao.Helpers;
using ServiceHoaDonDauVao.Models;
using System.IO;
using Xunit;

namespace ServiceHoaDonDauVao.Tests
{
    /// <summary>
    /// The rules that the folder import of each pass rests on, through HoaDonDauVaoHelper.
    /// </summary>
    public class FolderImportTests
    {
        private readonly string _root = TestEnv.TempDir();

        private HoaDonDauVaoHelper Helper(InvoiceApi api, string key)
        {
            return new HoaDonDauVaoHelper
            {
                _url_api_hoadondauvao = api.Url,
                _key_id = key,
                _path_source_file = "in",
                _path_destination_file = "out",
            };
        }

        private InvoiceApi Api()
        {
            return new InvoiceApi("k1", new ConfigHoaDonDauVaoModel { id = 1, key_id = "k1", path_root = _root });
        }

        [Fact]
        public void RelativeSettings_LandUnderPathRoot()
        {
            using (InvoiceApi api = Api())
            {
                var config = Assert.Single(Helper(api, "k1").GetConfigHDDV());

                Assert.Equal(Path.Combine(_root, "in"), config.path_source_file);
                Assert.Equal(Path.Combine(_root, "out"), config.path_destination_file);
                Assert.Empty(Helper(api, "unknown").GetConfigHDDV());
            }
        }

        [Fact]
        public void RefusedUpload_LeavesFileWhereItWas()
        {
            using (InvoiceApi api = Api())
            {
                HoaDonDauVaoHelper helper = Helper(api, "k1");
                var config = Assert.Single(helper.GetConfigHDDV());
                string file = TestEnv.WriteFile(Path.Combine(config.path_source_file, "note.xml"), "<Note>not an invoice</Note>");

                helper.ImportXMLByFolder(config);

                Assert.True(File.Exists(file));
                Assert.Empty(TestEnv.Archived(config.path_destination_file));
                Assert.Empty(api.Uploads());
            }
        }

        [Fact]
        public void NoToken_UploadsAndMovesNothing()
        {
            using (InvoiceApi api = Api())
            {
                var config = Assert.Single(Helper(api, "k1").GetConfigHDDV());
                string file = TestEnv.WriteFile(Path.Combine(config.path_source_file, "a.xml"), TestEnv.Invoice());

                Helper(api, "unknown").ImportXMLByFolder(config);

                Assert.True(File.Exists(file));
                Assert.Empty(TestEnv.Archived(config.path_destination_file));
                Assert.Empty(api.Uploads());
            }
        }
    }
}
