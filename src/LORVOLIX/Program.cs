/*
 * Runs the web host either in the console or as a Windows service, choosing by whether the session
 * is interactive. When initialized, LoggerXlab stores its Logger and the xLogger singleton in
 * static QSCommonEnv fields for shared code to use.
 */
using System;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Dapper;
using WebPortal.Types;
using WebPortal.Types.Crypto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.ServiceProcess;
using xEngine.Connector;
using xEngine.Framework;
using xLab.Common;
using xLab.Enums;
using xLab.Services;
using xLab.Types;
using WebPortal.Services;

namespace LORVOLIX
{
    public class LoggerXlab : IProvideLoggerContext
    {
        xLogger logger;
        Logger log;

        public LoggerXlab()
        {

        }
        /// <summary>
        /// Code that reads QSCommonEnv.ws_log or xLog needs this call first, because the
        /// constructor leaves both fields unset.
        /// </summary>
        public void Initialize()
        {

            log = new Logger(this);

            QSCommonEnv.ws_log = log;

            logger = xLogger.Instance;
            QSCommonEnv.xLog = logger;
        }

        LL IProvideLoggerContext.MaxLogLevel  => LL.ALL;

        public string CallerName => "LORVOLIX";
        public string LogDirectory => "LorvoLixPortal";
    }


    internal static class Program
    {
        static ServiceBase service;

        static void Main(string[] args)
        {
            // An interactive session runs the host directly and returns. Otherwise the result of
            // ProgramStartup.Run is wrapped in LorvolixService, and ServiceBase.Run blocks until
            // the service stops.
            if (Environment.UserInteractive)
            {
                ProgramStartup.Run( args, false );
                return;
            }

            service = new LorvolixService( ProgramStartup.Run(args, isService: true) );
            ServiceBase.Run(service);
        }
    }
}
