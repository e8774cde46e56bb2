/*
 * Performs one import pass over every configuration record returned by
 * HoaDonDauVaoHelper.GetConfigHDDV. Run takes a per-instance lock, so timer callbacks that arrive
 * while a pass is still running wait instead of overlapping.
 */
using ServiceHoaDonDauVao.Helpers;
using ServiceHoaDonDauVao.Models;
using System;
using System.Collections.Generic;

namespace ServiceHoaDonDauVao
{
    public class Bus: Job
    {
        private object _Lock = new object();

        public override void Run()
        {
            lock (_Lock)
            {
                try
                {
                    ProcessPushData();
                }
                catch (Exception ex)
                {
                    Logs.WriteToLogFile(ex.Message);
                }
            }
        }

        private void ProcessPushData()
        {
            try
            {
                HoaDonDauVaoHelper helper = new HoaDonDauVaoHelper();

                List<ConfigHoaDonDauVaoModel> list = helper.GetConfigHDDV();
                string log_file_name = "pop3.log";
                // The file named by log_file_name, in the assembly folder, is deleted at the start
                // of every pass before it is handed to ReadAttachmentFileXML.
                Logs.DeleteLogMail(log_file_name);
                foreach (ConfigHoaDonDauVaoModel item in list)
                {
                    // Attachment reading is skipped for configs without an email user name, but
                    // folder import still runs for every config.
                    if(!string.IsNullOrEmpty(item.email_username))
                    {
                        helper.ReadAttachmentFileXML(item, log_file_name);
                        Console.WriteLine("");
                    }    
                    helper.ImportXMLByFolder(item);
                   
                }
            }
            catch (Exception ex)
            {
                Logs.WriteToLogFile(ex.Message);
            }
        }

    }
}
