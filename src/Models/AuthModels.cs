namespace ServiceHoaDonDauVao.Models
{
    /// <summary>
    /// Per-mailbox settings returned by the configHDDV API; the two path fields are filled in
    /// afterwards by GetConfigHDDV rather than taken from the response.
    /// </summary>
    public class ConfigHoaDonDauVaoModel
    {
        public int id { get; set; }
        /// <summary>
        /// Sent back to the API as the authentication key when requesting this configuration.
        /// </summary>
        public string key_id { get; set; }
        /// <summary>
        /// Đường dẫn gốc của tài khoản
        /// </summary>
        public string path_root { get; set; }
        /// <summary>
        /// Tài khoản email
        /// </summary>
        public string email_username { get; set; }
        /// <summary>
        /// Mật khẩu email
        /// </summary>
        public string email_password { get; set; }
        /// <summary>
        /// Địa chỉ host email
        /// </summary>
        public string host_mail { get; set; }
        /// <summary>
        /// Bật cờ NONE-SSL
        /// </summary>
        public bool none_ssl { get; set; }
        /// <summary>
        /// Cổng kết nối của host email
        /// </summary>
        public int port_mail { get; set; }
        /// <summary>
        /// Đường dẫn thư mục chứa file hóa đơn XML cần import
        /// </summary>
        public string path_source_file { get; set; }
        /// <summary>
        /// Đường dẫn sau khi import file XML thành công
        /// </summary>
        public string path_destination_file { get; set; }
    }
    /// <summary>
    /// Lớp khai báo tham số Request
    /// </summary>
    public class ConfigHDDTRequestModel
    {
        /// <summary>
        /// Khóa xác thực
        /// </summary>
        public string key_id { get; set; }
    }
}
