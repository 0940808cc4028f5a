/*
 * Builds a generic host that sets up Serilog file logging, binds options and registers core
 * services, map providers, stores, the printer and the forms, then runs the main form inside that
 * host. Exceptions from the UI thread and the app domain are logged and shown to the user, while
 * unobserved task exceptions are only logged. Main returns 0 when the main form closes normally
 * and 1 if starting or running it throws, and the finally block stops the host and flushes the
 * log.
 */
using DeliveryRouting.Core;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Services;
using DeliveryRouting.Providers;
using DeliveryRouting.WinForms.Forms;
using DeliveryRouting.WinForms.Infrastructure;
using DeliveryRouting.WinForms.Printing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;

namespace DeliveryRouting.WinForms;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Sends UI-thread exceptions to Application.ThreadException instead of ending the process;
        // this must be set before any control is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Runs before BuildHost, which reads AppPaths.LogDirectory and
        // AppPaths.StartLocationsFile.
        AppPaths.EnsureCreated();

        using var host = BuildHost(args);
        var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("DeliveryRouting");

        Application.ThreadException += (_, e) => ReportUnhandled(logger, e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ReportUnhandled(logger, e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            logger.LogError(e.Exception, "Unobserved task exception");
            // Marks the exception as observed so the runtime does not escalate it.
            e.SetObserved();
        };

        try
        {
            host.Start();
            logger.LogInformation("Delivery Routing {Version} started", typeof(Program).Assembly.GetName().Version);
            // Run blocks until the form closes; MainForm is transient, so a new instance is built
            // here.
            System.Windows.Forms.Application.Run(host.Services.GetRequiredService<MainForm>());
            return 0;
        }
        catch (Exception ex)
        {
            logger.LogCritical(ex, "Application terminated unexpectedly");
            MessageBox.Show("Delivery Routing could not start:\r\n\r\n" + ex.Message, "Delivery Routing",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            // Main is synchronous, so the stop is awaited by blocking, and the five-second limit
            // bounds shutdown.
            host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            Serilog.Log.CloseAndFlush();
        }
    }

    internal static IHost BuildHost(string[] args)
    {
        // Using the base directory as content root makes configuration files load from beside the
        // executable, not from the working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            ApplicationName = "DeliveryRouting"
        });
        // A variable such as DELIVERYROUTING_Serilog__MinimumLevel__Default becomes the key
        // Serilog:MinimumLevel:Default and overrides earlier sources.
        builder.Configuration.AddEnvironmentVariables("DELIVERYROUTING_");

        // Rolls to a new file each day with the date inserted into the name, keeps 14 files and
        // caps each at 1 GiB (1024³ bytes).
        builder.Services.AddSerilog((_, configuration) => configuration
            .ReadFrom.Configuration(builder.Configuration)
            .Enrich.FromLogContext()
            .WriteTo.File(Path.Combine(AppPaths.LogDirectory, "deliveryrouting-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1_073_741_824L));

        builder.Services.Configure<AppOptions>(builder.Configuration.GetSection(AppOptions.SectionName));
        builder.Services.AddDeliveryRoutingCore();
        builder.Services.AddMapProviders();

        builder.Services.AddSingleton<ICredentialStore, ProtectedCredentialStore>();
        builder.Services.AddSingleton<IUserSettingsStore, JsonUserSettingsStore>();
        builder.Services.AddSingleton<IFormFactory, FormFactory>();
        builder.Services.AddSingleton<IDirectionsPrinter, DirectionsPrinter>();
        // A factory is needed because the store takes a file path that the container cannot
        // supply.
        builder.Services.AddSingleton<ISavedLocationStore>(services =>
            new JsonSavedLocationStore(AppPaths.StartLocationsFile,
                services.GetRequiredService<ILogger<JsonSavedLocationStore>>()));

        builder.Services.AddTransient<MainForm>();
        builder.Services.AddTransient<ApiKeysForm>();
        builder.Services.AddTransient<StartLocationsForm>();
        builder.Services.AddTransient<StartLocationEditForm>();

        return builder.Build();
    }

    /// <summary>
    /// exception is null when ExceptionObject is not an Exception, and the message line is then
    /// left empty.
    /// </summary>
    static void ReportUnhandled(Microsoft.Extensions.Logging.ILogger logger, Exception? exception)
    {
        logger.LogError(exception, "Unhandled exception");
        MessageBox.Show(
            $"An unexpected error occurred:\r\n\r\n{exception?.Message}\r\n\r\n" +
            $"Details were written to the log in {AppPaths.LogDirectory}.",
            "Delivery Routing", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
