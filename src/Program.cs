/*
 * Starts the program either as a Windows service or, when the is_debug app setting is exactly "1",
 * as one synchronous import pass in the current process.
 */
using System;
using System.Configuration;
using System.ServiceProcess;

namespace ServiceHoaDonDauVao
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            string is_debug = ConfigurationManager.AppSettings["is_debug"];
            // A missing setting compares unequal, so service mode is the default.
            if("1".Equals(is_debug))
            {
                Bus bus = new Bus();
                bus.Run();
                return;
            }


            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ServiceAutoSend()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
