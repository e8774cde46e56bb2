/*
 * Plain data carriers with public get/set properties and no logic. JsonRespondModel and
 * JsonRespondConfigModel share the Success and ErrorMessage shape and differ only in Data: a
 * string in one, a list of ConfigHoaDonDauVaoModel records in the other.
 */
using System;
using System.Collections.Generic;

namespace ServiceHoaDonDauVao.Models
{
    public class HoaDonDauVaoINModel
    {
        public string data { get; set; }
        public string nguon_upload { get; set; }
    }

    public class DetailHoaDonDauVaoModel
    {
        public string MST { get; set; }
        public string KHMSHDon { get; set; }
        public string KHHDon { get; set; }
        public int SHDon { get; set; }
        public DateTime NLap { get; set; }
    }

    public class JsonRespondModel
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string Data { get; set; }
    }

    public class TokenRequestModel
    {
        public string token { get; set; }
    }

    public class JsonRespondConfigModel
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public List<ConfigHoaDonDauVaoModel> Data { get; set; }
    }
}
