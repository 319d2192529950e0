/*
 * Builds and runs the web host that serves the API and starts the client socket server. Run
 * assembles layered JSON configuration, Serilog console and file logging, and a Kestrel step that
 * calls Unprotect on stored settings. It then either blocks until shutdown or, as a service,
 * starts the host in the background and returns the startup instance. The host constructs
 * ProgramStartup: ConfigureServices registers the shared singletons, and Configure builds the
 * request pipeline, starts LorvolixSocketServer and loads persistent data on a background task,
 * setting PersistentDataLoaded when that finishes.
 */
using Serilog;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyModel;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using WebPortal.Types;
using System.Collections.Generic;
using WebPortal.UI.Filters;
using WebPortal.Services;
using xLab.Services;
using Microsoft.AspNetCore.Http;
using Dapper;
using System.IO;
using Microsoft.AspNetCore;
using Serilog.Settings.Configuration;
using Serilog.AspNetCore;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Serilog.Sinks.SystemConsole.Themes;
using System.ServiceProcess;
using Microsoft.AspNetCore.Mvc;
using System.Net.Security;
using Microsoft.AspNetCore.Authentication;
using System.Security.Cryptography.X509Certificates;
using Serilog.Events;
using xLab.Common;
using System.Runtime.CompilerServices;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Filters;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Formatting.Json;
using Serilog.Formatting.Raw;
using Serilog.Parsing;
using System.Reflection;

namespace LORVOLIX
{
    public class ProgramStartup
    {
        /// <summary>
        /// Set by the constructor when the host creates the startup object; in service mode Run
        /// returns it, and the event log records whether it was set by then.
        /// </summary>
        static ProgramStartup Instance = null;
        /// <summary>
        /// Starts unsignalled and is set once, only after all three persistent reads in Configure
        /// succeed; if any read throws, it stays unset.
        /// </summary>
        public static ManualResetEvent PersistentDataLoaded { get; } = new ManualResetEvent(false);
        public static ProgramStartup Run(string[] args, bool isService)
        {
            try
            {
                Console.WriteLine("Running Production");
                EventLog.WriteEntry("Application", "Running as " + (isService ? "service" : "app"));

                // the included use of serilog when reading appsettings doesn't seem to work when running as a service.
                // setting the current directory to something it can find.
                string dir = Path.GetDirectoryName(typeof(ProgramStartup).Assembly.Location);
                // Relative paths resolve against this directory afterwards; for example, the
                // "..\\logs\\" file path below lands in a logs folder beside the assembly's
                // folder.
                Directory.SetCurrentDirectory(dir);
                Console.WriteLine("Current Directory: " + dir);
                EventLog.WriteEntry("Application", "Current Directory: " + dir);

                host = WebHost.CreateDefaultBuilder<ProgramStartup>(args)
                        .ConfigureAppConfiguration((builderContext, options) =>
                        {
                            IHostingEnvironment env = builderContext.HostingEnvironment;
                            // The three optional files are added in order, and later sources
                            // override earlier ones; with environment Production, machine BOX1 and
                            // user ops, the names are appsettings.Production.box1.json,
                            // appsettings.Production.ops.json and
                            // appsettings.Production.ops.box1.json, and the last one wins on
                            // conflicting keys.
                            options.AddJsonFile("appsettings." + env.EnvironmentName + "." + Environment.MachineName.ToLower() + ".json", true);
                            options.AddJsonFile("appsettings." + env.EnvironmentName + "." + Environment.UserName.ToLower() + ".json", true);
                            options.AddJsonFile("appsettings." + env.EnvironmentName + "." + Environment.UserName.ToLower() + "." + Environment.MachineName.ToLower() + ".json", true);
                        })
                        .UseSerilog((WebHostBuilderContext builderContext, LoggerConfiguration options) =>
                        {
                            const string template = "[{Timestamp:HH:mm:ss} {Level}] {SourceContext}{NewLine}{Message:lj}{NewLine}{Exception}{NewLine}";

                            options.ReadFrom.Configuration(builderContext.Configuration)
                                .Enrich.FromLogContext();
                            // Console output is added only when running interactively; a service
                            // writes to the file sink alone.
                            if (!isService)
                                options.WriteTo.Console(Serilog.Events.LogEventLevel.Verbose, template, theme: Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Code);
                            // Positional arguments: 5,000,000-byte size limit, unbuffered, shared
                            // file access, flush every 5 seconds, daily rolling, no roll on size
                            // limit, and 31 files retained; daily rolling inserts the date between
                            // the two dots of "lorvolix..log".
                            options.WriteTo.File(Path.Combine("..\\logs\\", "lorvolix..log"),
                                     Serilog.Events.LogEventLevel.Verbose,
                                     template,
                                     null,
                                     5000000L,
                                     null,
                                     false,
                                     true,
                                     TimeSpan.FromSeconds(5),
                                     RollingInterval.Day,
                                     false,
                                     31,
                                     null,
                                     null,
                                     null);

                        })
                        .ConfigureKestrel((builderContext, serverOptions) =>
                        {
                            // Unprotect is applied to the "cn" values of three ApiDb entries and
                            // to the HTTPS certificate's Password entry, all on the builder's
                            // configuration.
                            IConfiguration conf_ = builderContext.Configuration;
                            conf_.Unprotect("ApiDb:portal", "cn");
                            conf_.Unprotect("ApiDb:xlab", "cn");
                            conf_.Unprotect("ApiDb:client_prefix", "cn");
                            conf_.Unprotect("Kestrel:EndPoints:Https:Certificate", "Password");
                        })
                        .Build();
                EventLog.WriteEntry("Application", "Built host");

                if (isService)
                {
                    EventLog.WriteEntry("Application", "Running Async");
                    // RunAsync is not awaited, so Run returns while the host keeps running, and
                    // Stop is the way to shut it down.
                    host.RunAsync();
                    EventLog.WriteEntry("Application", "Ran Async with Instance " + (Instance != null ? "set" : "null"));
                    return Instance;
                }
                else
                {
                    EventLog.WriteEntry("Application", "Running");
                    // Blocks until the host shuts down.
                    host.Run();
                    EventLog.WriteEntry("Application", "Ran");
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Host terminated unexpectedly");
                return null;
            }
            finally
            {
                // In service mode the logger must keep working after Run returns, so flushing is
                // left to Stop.
                if (!isService)
                {
                    Log.CloseAndFlush();
                }
            }
        }

        static IWebHost host;
        /// <summary>
        /// Requires an earlier Run call, since host is only assigned there; it waits for the host
        /// to stop, then flushes logs.
        /// </summary>
        public static void Stop()
        {
            host.StopAsync().GetAwaiter().GetResult();
            Log.CloseAndFlush();
        }

        public IConfiguration Configuration { get; }
        public IHostingEnvironment HostingEnv { get; }

        public IServiceProvider ServiceProvider { get; }
        /// <summary>
        /// Called by the host; the three values come from its container and are exposed for use by
        /// the app.
        /// </summary>
        public ProgramStartup(IConfiguration conf_, IHostingEnvironment env_, IServiceProvider sp_)
        {
            Instance = this;
            Configuration = conf_;
            HostingEnv = env_;
            ServiceProvider = sp_;

        }

        /// <summary>
        /// Registers MVC with a controller exception filter, routing with lowercase URLs, and
        /// shared singletons; ApiDatabase is built from the ApiDb section bound into a dictionary
        /// keyed by subsection name.
        /// </summary>
        public void ConfigureServices(IServiceCollection services_)
        {
            services_.AddMvc(options_ =>
            {
                options_.Filters.Add<ControllerExceptionFilter>();
            }).SetCompatibilityVersion(CompatibilityVersion.Version_2_2);

            services_.AddHttpContextAccessor();

            services_.AddSingleton<IConfiguration>(Configuration)
                    .AddSingleton<xLabService>()
                    .AddSingleton<ApiService>()
                    .AddSingleton<ApiDatabase>(s =>
                    {
                        Dictionary<string, ApiDbConfiguration> dbConfigs = new Dictionary<string, ApiDbConfiguration>();
                        Configuration.GetSection("ApiDb").Bind(dbConfigs);
                        return new ApiDatabase(dbConfigs);
                    })
                    .AddSingleton<LorvolixSocketServer>();

            services_.AddRouting(options_ =>
            {
                options_.LowercaseUrls = true;
            });

            services_.AddAuthorization();
            services_.AddAuthentication();

            // Registers a Dapper handler so PermissionList values are mapped through
            // TypeHandler_Permissions when reading or writing query parameters and results.
            SqlMapper.AddTypeHandler<WebPortalUser.PermissionList>(new TypeHandler_Permissions());
        }
        /// <summary>
        /// Asking for LorvolixSocketServer here makes the container create the singleton, whose
        /// constructor binds the LORVOLIX section before RunServer is called.
        /// </summary>
        public void Configure(IApplicationBuilder app_, IHostingEnvironment env_, LorvolixSocketServer svr_)
        {
            // Middleware runs in registration order, so CORS, request logging and authentication
            // all apply before MVC handles a request.
            app_.UseCors(builder => builder
                .AllowAnyHeader()
                .AllowAnyOrigin()
                .AllowAnyMethod());

            app_.UseSerilogRequestLogging(options =>
            {
                options.EnrichDiagnosticContext = (dc, hc) =>
                {
                    dc.Set("RequestHost", hc.Request.Host.Value);
                };
            });
            app_.UseAuthentication();
            app_.UseMvc();
            Log.Information("Starting LorvolixSocketServer");
            // The socket server starts before persistent data is loaded, so clients can connect
            // while PersistentDataLoaded is still unset.
            svr_.RunServer();

            LoggerXlab logger = new LoggerXlab();
            logger.Initialize();
            // Runs in the background and is not awaited, so Configure returns without waiting; the
            // three reads run in sequence.
            Task.Run(() =>
            {
                try
                {
                    Log.Information("Reading all Persistent Data ... ");
                    BuildPersistent.ReadAllPersistent();

                    Log.Information("Reading all Portal Persistent Data ... ");
                    BuildPersistent.ReadPortalPersistent();

                    Log.Information("Reading All Micro Persistent Data ... ");
                    BuildPersistent.ReadMicroPersistent();

                    Log.Information("Configuration complete");
                    PersistentDataLoaded.Set();
                }
                catch (Exception ex)
                {
                    // On failure only the message and stack trace are logged; PersistentDataLoaded
                    // is never set, so any code waiting on it keeps waiting.
                    Log.Error("Failed to read persistent data: " + ex.Message + Environment.NewLine + ex.StackTrace);
                }
            });

        }
    }
}
