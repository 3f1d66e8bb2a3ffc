/*
 * Boots the service process. It configures NLog, registers code-page encodings, loads localization
 * resources from a fixed set of assemblies and opens the registration client. It then waits
 * briefly for registration. If still unregistered, it logs, writes an event-log warning,
 * optionally mails the configured receiver and returns. Otherwise it builds a Windows-service host
 * whose singletons feed CServiceBackgroundService, then blocks in Run until the host stops. The
 * finally block shuts NLog down when Start returns or throws.
 */
using CService.Model;
using CService.Model.FileChangeDetectors;
using CService.Model.Shared;
using Ralvenor.ComTlsClient;
using Ralvenor.Localization;
using RalvenorSetup.Model.Shared.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using static CService.Model.Shared.CServiceCommonInfo;
using static RalvenorSetup.Model.Shared.CommonInfo;
using CommonInfo = RalvenorSetup.Model.Shared.CommonInfo;
using Host = Microsoft.Extensions.Hosting.Host;

namespace CService.Service
{
    public class Starter
    {
         public void Start()
         {
              try
              {
                   var logger = LogManager.Setup()
                        .LoadConfigurationFromFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), "nlogsvc.config"))
                        .GetCurrentClassLogger();
              
                   //get back 1252 and similar https://learn.microsoft.com/en-us/dotnet/core/compatibility/corefx#net-framework-is-missing-net-core-encoding-providers
                   Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                   // The Localizer looks up strings only in the assemblies added here.
                   // Assembly.LoadFile throws if any listed file is missing, and nothing here
                   // catches that, so startup aborts.
                   Localizer.Instance.AddAssemblies(new Assembly[]{
                        Assembly.LoadFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), "CService.ViewModels.dll")),
                        Assembly.LoadFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), $"CService.dll")),
                        Assembly.LoadFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), $"CService.Model.dll")),
                        Assembly.LoadFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), $"{VendorAssemblyNames.Ralvenor_UI_Wpf}.dll")),
                        //this is must here to include localization from Vendor dll
                        Assembly.LoadFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), $"{VendorAssemblyNames.Ralvenor_Exceptions}.dll")),
                        Assembly.LoadFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), $"{VendorAssemblyNames.Ralvenor_ComTlsClient}.dll")),
                        Assembly.LoadFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), $"{VendorAssemblyNames.RalvenorSetup_Model_Shared}.dll")),
                        Assembly.LoadFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), $"{VendorAssemblyNames.RalvenorTools_Model}.dll")),
                        Assembly.LoadFile(Path.Combine(IOHelperShared.GetCurrentDirectory(), $"{VendorAssemblyNames.RalvenorTools_Model_Shared}.dll")),
                   });
                   LanguageSelectorHelper.SelectLanguage(false);

                   IComTlsClient comTlsClient;
                   ProgramCommonInfo programCommonInfo = new();
                   comTlsClient = new ComTlsClient(
                        programCommonInfo.ProgId,
                        programCommonInfo.ProgVer,
                        programCommonInfo.ProgMask,
                        programCommonInfo.fileName,
                        false
                   );
                   // The client is opened here because WaitRegistration and the mode check below
                   // both query it.
                   comTlsClient.Open(1, 0);
                   
                   var builder = new ConfigurationBuilder();
                   var configBuilderJson = builder.AddJsonFile($@"appsettings.json");

                   // Each invocation builds the configuration again from appsettings.json and
                   // wraps it in a new Settings object. Consumers therefore get current values,
                   // not a snapshot taken at startup.
                   Func<Settings> getSettingsFunc = () => new Settings(configBuilderJson.Build());

                   using DatabaseChangeDetector  databaseChangeDetector = new DatabaseChangeDetector(DatabaseDataSource);
                   // The detector above is declared with using, so it is disposed when Start
                   // returns: after serviceHost.Run ends, or on the unregistered early return.
                   DatabaseHook.RunHook();

                   WaitRegistration(databaseChangeDetector, comTlsClient);

                   // Any mode other than 1 takes the unregistered path, and the host is never
                   // built, so the service does not start.
                   if (comTlsClient.GetMode() != 1)
                   {
                        logger.Info("No reg. Exiting...");
                        EventLog.WriteEntry("CService", string.Format(Localizer.Instance.GetValue("CService.Model", nameof(Starter), "ProgramNotRegisteredWarn"), CommonInfo.RalvenorCServiceDisplayNameByLang), EventLogEntryType.Warning, 0, 1);
                        // Mail is attempted only when an SMTP host is configured. Any failure
                        // while reading settings or sending is logged and swallowed, so the method
                        // still returns normally.
                        try
                        {
                            var appSettings = getSettingsFunc.Invoke();
                            if (!string.IsNullOrWhiteSpace(appSettings.JournalSettings.SmtpHost))
                            {
                                EmailHelper.SendMail(new SmtpConnectionSettings
                                {
                                    Host = appSettings.JournalSettings.SmtpHost,
                                    Port = appSettings.JournalSettings.SmtpPort,
                                    UserName = appSettings.JournalSettings.SmtpUser,
                                    Password = appSettings.JournalSettings.SmtpPassword,
                                    EnableSsl = appSettings.JournalSettings.EnableSsl,
                                }, appSettings.JournalSettings.ReceiverMail, appSettings.JournalSettings.SenderMail,
                                  string.Format(Localizer.Instance.GetValue("CService.Model", nameof(Starter), "ServiceNoLicMailSubj"), CommonInfo.RalvenorCServiceDisplayNameByLang),
                                  string.Format(Localizer.Instance.GetValue("CService.Model", nameof(Starter), "ServiceNoLicMailBody"), CommonInfo.RalvenorCServiceDisplayNameByLang),
                                  Array.Empty<string>(), true);
                            }                                
                        }
                        catch (Exception e)
                        {
                            logger.Error(e);
                        }
                        return;
                   }

                   // DisableDefaults skips the host's default configuration sources and logging
                   // providers, so only the services registered below are added.
                   var builderHost = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings {  DisableDefaults = true });
                   builderHost.Services.AddWindowsService(options => 
                   {
                        options.ServiceName = "PriledorService"; 
                   });

                   builderHost.Services.AddHostedService<CServiceBackgroundService>();
                   // These three singletons match the constructor parameters of
                   // CServiceBackgroundService. Its IHostApplicationLifetime comes from the host
                   // itself. The client is registered as IComTlsClient because that is the
                   // variable's declared type.
                   builderHost.Services.AddSingleton(comTlsClient);
                   builderHost.Services.AddSingleton(databaseChangeDetector);
                   builderHost.Services.AddSingleton(getSettingsFunc);
                   var serviceHost = builderHost.Build();
                   // Run blocks until the host stops, either by a stop from the service manager or
                   // by the main service's stop callback.
                   serviceHost.Run();
              }
              finally
              {
                   //NLog: Flush on application exit
                   LogManager.Shutdown();
              }
         }

         /// <summary>
         /// This is needed because if the Agent is already in a middle of registering at this time,
         /// we will not see it right away as the registration is going in parallel thread/job.
         /// </summary>
         private void WaitRegistration(DatabaseChangeDetector databaseChangeDetector, IComTlsClient comTlsClient)
         {
              // The five-second window is measured from entry to this method, not from the first
              // registration check.
              var timeSpan = TimeSpan.FromSeconds(5);
              var dtNow = DateTime.Now;

              if (IsUIOpened())
              {
                   // With the UI open, waiting and reconnecting are handed to
                   // ReconnectServerWaiter with the same five-second span.
                   new CTasksHandlers.ReconnectServerWaiter(timeSpan, databaseChangeDetector, comTlsClient).WaitAndConnect();
              }
              else
              {
                   // Without the UI, registration is polled. It is checked once, then again after
                   // each two-second sleep while the mode is not 1 and under five seconds have
                   // passed. The checks therefore fall at about 0, 2, 4 and 6 seconds, so the wait
                   // can run past the window by one sleep plus one check.
                   comTlsClient.CheckRegistration(false, false, "");
                   while (comTlsClient.GetMode() != 1 && (DateTime.Now - dtNow) < timeSpan)
                   {
                        Thread.Sleep(2000);
                        comTlsClient.CheckRegistration(false, false, "");
                   }
              }
         }
    }
}
