/*
 * Runs as a single instance and serves three start modes that share one setup: logging,
 * localization, JSON configuration, a database hook, the schedule list read from the database and
 * a settings conversion. With "/CREATESVC" it starts the service from the setup ini and, if the
 * settings were converted, repairs the Start-menu shortcuts, recreates shortcuts and moves the
 * autostart entry to the current user. With "/INIT" it stops after the shared setup. Otherwise it
 * shows a splash, builds the main view model and runs the schedule timer while the main window is
 * open as a modal dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using CService.Model;
using CService.Model.CTasksHandlers;
using CService.Model.FileChangeDetectors;
using CService.Model.LogJournal;
using CService.Model.RW;
using CService.Model.Schedule;
using CService.Model.Schedule.Timers;
using CService.Model.ServiceMonitor;
using CService.Model.Shared;
using CService.Model.Converters;
using CService.UI.WPF;
using CService.ViewModels;
using RalvenorTools.Model;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.RalvenorToolsWrappers;
using RalvenorSetup.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.Ini.Base;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.Interfaces;
using RalvenorSetup.Model.Shared.UIInteraction.ForAuto;
using Ralvenor.ComTlsClient;
using Ralvenor.Localization;
using Ralvenor.UI.Common;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Wpf;
using RalvenorSetup.Impl;
using RalvenorSetup.Model.Shared.Ini;
using RalvenorTools.UI.Wpf;
using Distrib.Model.Common.Win;
using Microsoft.Extensions.Configuration;
using NLog;

internal class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // A second process waits at most one second for this named mutex and then exits without
        // doing anything; that early return happens before the try, so the finally never releases
        // a mutex it does not own.
        var mut = new Mutex(false, "CService.exe ApplicationSingleMode PRILEDOR");
        if (!mut.WaitOne(TimeSpan.FromSeconds(1), false))
            return;
        // Declared outside the try so the finally can shut it down; it stays null on the
        // "/CREATESVC" and "/INIT" paths, so the null-conditional calls there do nothing.
        RalvenorToolsWrapper? priledorToolsWrapper = null;
        try
        {
            // This logger is also captured by the local TryMoveShortcut function further down.
            var logger = LogManager.Setup().LoadConfigurationFromFile().GetCurrentClassLogger();
            // Registers the code-page provider so that Encoding.GetEncoding(1251) further down can
            // resolve on .NET, which otherwise only ships the Unicode and ASCII encodings.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Assembly.Load throws if any of these assemblies cannot be found, which ends Main
            // through the finally.
            Localizer.Instance.AddAssemblies(
            Assembly.Load("CService.ViewModels"),
                Assembly.Load("CService"),
                Assembly.Load("CService.Model"),
                Assembly.Load(CommonInfo.VendorAssemblyNames.Ralvenor_UI_Wpf),
                Assembly.Load(CommonInfo.VendorAssemblyNames.Ralvenor_Exceptions),
                Assembly.Load(CommonInfo.VendorAssemblyNames.Ralvenor_ComTlsClient)
                );
            Localizer.Instance.TryAddAssembly(CommonInfo.VendorAssemblyNames.RalvenorTools_ViewModel, new List<KeyValuePair<string, string>>
            {
                new(CommonInfo.VendorAssemblyNames.RalvenorTools_ViewModel, CommonInfo.VendorAssemblyNames.RalvenorTools_UI_Wpf)
            });

            // AddJsonFile without the optional flag makes Build throw when appsettings.json is
            // missing.
            var config = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .Build();
            var settings = new Settings(config);
            // The hook runs before the schedule list is read, and the converter below needs that
            // list, so these three steps keep this order.
            DatabaseHook.RunHook();
            var scheduleList = new ScheduleListReaderDb(CServiceCommonInfo.DatabaseDataSource).Read(new ScheduleListWriterDb(CServiceCommonInfo.DatabaseDataSource));
            settings = new SettingsConverterMain(settings, scheduleList).TryConvertSafe(out var isSettingsConverted);
            // Only the first argument is checked, ignoring case; any further arguments are
            // ignored.
            if (args.Length != 0 && string.Equals(args[0], "/CREATESVC", StringComparison.OrdinalIgnoreCase))
            {
                var setupIni = new SetupIni(IOHelperShared.GetCurrentDirectory());
                // Without a setup ini this mode does nothing and still returns.
                if (setupIni.Exists())
                {
                    setupIni.Read();
                    var serviceProgramCommonInfo = new ProgramCommonInfo();
                    var serviceLockManager = new ComTlsClient(serviceProgramCommonInfo.ProgId, serviceProgramCommonInfo.ProgVer, serviceProgramCommonInfo.ProgMask, serviceProgramCommonInfo.fileName, true);
                    // The monitors and the reconnect handler live only while the service is
                    // started and are disposed in reverse order, handler first.
                    using (var statusMonitor = new ServiceStatusMonitor(settings.ServiceStatusCheckIntervalInSeconds))
                    using (var changeDetector = new DatabaseChangeDetector(CServiceCommonInfo.DatabaseDataSource))
                    using (new ReconnectHandler(serviceLockManager, changeDetector, statusMonitor))
                    {
                        new RalvenorSetup.Installers.ServiceInstaller(
                            IOHelperShared.GetCurrentDirectory(),
                            setupIni.ServiceName, setupIni.ServiceDisplayName,
                            setupIni.ServiceStartupFileNamebyPlatform, setupIni.ServiceStartupParams,
                            setupIni.ServiceKeyFiles
                        ).StartService(true);
                    }

                    // The shortcut and autostart steps run only when the settings conversion
                    // changed something.
                    if (isSettingsConverted)
                    {
                        var instCfg = new InstCfgIni(Path.Combine(IOHelperShared.GetCurrentDirectory(), "InstCfg.ini"), Encoding.GetEncoding(1251), "CSERVICE");
                        var shortcutLevel = MainFileShortcutLevel.ShortcutMode3;
                        // Desktop shortcuts are requested when the ini is missing, or when it sets
                        // ShortcutDesktop to "1", or when either desktop link already exists.
                        // Example: an ini with "0" and no desktop links leaves only ShortcutMode3.
                        if (instCfg.Exists())
                        {
                            instCfg.Read();
                            if (instCfg.ShortcutDesktop == "1" || File.Exists(Path.Combine(IOHelperShared.GetDesktopDirectory(), "Альфа-Сервис.lnk")) || File.Exists(Path.Combine(IOHelperShared.GetDesktopDirectory(), "Альфа-Сервис (x64).lnk")))
                                shortcutLevel |= MainFileShortcutLevel.ShortcutDesktop;
                        }
                        else
                        {
                            shortcutLevel |= MainFileShortcutLevel.ShortcutDesktop;
                        }

                        var x64FileName = "Альфа-Сервис (x64).lnk";
                        var x86FileName = "Альфа-Сервис.lnk";
                        // Existing Start-menu links are pointed at the current directory before
                        // CreateShortcuts runs.
                        TryMoveShortcut(x64FileName, setupIni.MainFile64);
                        TryMoveShortcut(x86FileName, setupIni.MainFile);
                        // The executable names are the lower-cased prefix followed by "servc.exe"
                        // and "servc64.exe".
                        new Setup(RunMode.Install | RunMode.CreateShortcut, shortcutLevel, false, false, false, UIInteractionClass.Auto)
                        .CreateShortcuts(IOHelperShared.GetCurrentDirectory(), IOHelperShared.GetCurrentDirectory(), false, true,
                            string.Empty, new string[] { "PRILEDOR".ToLower() + "servc.exe", "PRILEDOR".ToLower() + "servc64.exe" });

                        var isStartupExists = RalvenorSetup.Model.Shared.Helpers.RegistryHelper.CheckStartup("Альфа-Сервис");
                        var isStartupLmExists = RalvenorSetup.Model.Shared.Helpers.RegistryHelper.CheckStartupLM("Альфа-Сервис");
                        logger.Info("Startup exists");
                        // If either the user or the machine autostart entry exists, the machine
                        // one is removed and a user entry is written.
                        if (isStartupExists || isStartupLmExists)
                        {
                            if (isStartupLmExists)
                            {
                                RalvenorSetup.Model.Shared.Helpers.RegistryHelper.RemoveStartupLM("Альфа-Сервис");
                            }

                            logger.Info("Adding startup...");
                            // ChangeExtension swaps only the last extension, e.g. "dir\app.exe"
                            // becomes "dir\app.Startup.exe", which is started with /HIDE.
                            var startupFileName = Path.ChangeExtension(Path.Combine(IOHelperShared.GetCurrentDirectory(), setupIni.MainFileByPlatform), ".Startup.exe");
                            var addStartupResult = RalvenorSetup.Model.Shared.Helpers.RegistryHelper.AddStartup("Альфа-Сервис", $"\"{startupFileName}\" /HIDE");
                            logger.Info($"Adding startup result: {addStartupResult}");
                        }
                    }
                }

                // Returning from inside the try still runs the finally.
                return;
            }

            // "/INIT" stops after the database hook, the schedule read and the settings conversion
            // have run.
            if (args.Length != 0 && string.Equals(args[0], "/INIT", StringComparison.OrdinalIgnoreCase)) return;
            priledorToolsWrapper = new RalvenorToolsWrapper(new WpfWindowManager());
            priledorToolsWrapper.ToolsStartup();
            priledorToolsWrapper.AuditProgramStart();
            LanguageSelectorHelper.SelectLanguage();
            // Later SplashProgressSync and SplashStatus calls move this splash forward while the
            // objects below are built.
            priledorToolsWrapper.SplashShowAsync(CommonInfo.RalvenorCServiceDisplayNameByLang, 5000);
            var uiInteraction = new UIInteractionClass(new ProgressInteractionAuto(), new UserQuestionsHandlerWpf());
            IMessageBox messageBoxService = new MessageBoxService(uiInteraction);
            var windowManager = new WindowManagerCServiceWpf(messageBoxService, priledorToolsWrapper);
            // The same instance goes to both the view model and the schedule timer.
            var fakeWindowManagerDaoTools = new FakeWindowManagerRalvenorTools();
            priledorToolsWrapper.SplashProgressSync(10);
            // These using declarations are disposed at the end of the try block in reverse order:
            // reconnect handler, change detector, then status monitor, all after
            // lockManager.Close.
            using var serviceStatusMonitor = new ServiceStatusMonitor(settings.ServiceStatusCheckIntervalInSeconds);
            var logJournalContainer = new LogJournalContainerDb(true);
            priledorToolsWrapper.SplashStatus(Localizer.Instance.GetValue(Assembly.GetEntryAssembly()!.GetName().Name!, "Global", "SplashJournalReading"));
            priledorToolsWrapper.SplashProgressSync(20);
            var consoleProgramCommonInfo = new ProgramCommonInfo();
            var lockManager = new ComTlsClient(consoleProgramCommonInfo.ProgId, consoleProgramCommonInfo.ProgVer, consoleProgramCommonInfo.ProgMask, consoleProgramCommonInfo.fileName, true);
            // Set after SelectLanguage so the lock manager follows the language just chosen.
            lockManager.SetLanguage(Localizer.Instance.CurrentLang.Value.ToLanguageId());
            using var databaseChangeDetector = new DatabaseChangeDetector(CServiceCommonInfo.DatabaseDataSource);
            using var reconnectHandler = new ReconnectHandler(lockManager, databaseChangeDetector, serviceStatusMonitor);
            logger.Info("HwndMessagesHandler initialized");
            var viewModel = new MainViewModel(settings, uiInteraction, windowManager, fakeWindowManagerDaoTools, messageBoxService, scheduleList,
                serviceStatusMonitor, logJournalContainer, new HelpService(), priledorToolsWrapper, lockManager);
            // The timer shares the schedule list, journal, status monitor and lock manager with
            // the view model, and reads settings through a lambda each time it needs them. It is
            // disposed once the window closes.
            using (var scheduleListTimer = new ScheduleListTimer(false, scheduleList, viewModel.LoadProgramsFunc, fakeWindowManagerDaoTools, logJournalContainer, () => settings, serviceStatusMonitor, lockManager))
            {
                scheduleListTimer.Start();
                // Assigned before the dialog opens, so the window manager has the view model as
                // soon as the window shows.
                windowManager.MainVm = viewModel;
                // ShowDialog blocks until the main window closes; its result is not used.
                _ = new WpfDialogHelper<MainViewModel>(viewModel, new MainWindow()).ShowDialog();
            }
            // Runs only when the dialog returns normally; an exception goes straight to the
            // finally.
            lockManager.Close();

            // Used only by the "/CREATESVC" branch. Any exception is logged and swallowed, so a
            // failed shortcut does not stop the install steps after it.
            void TryMoveShortcut(string lnkFileNameOnly, string destFileNameOnly)
            {
                try
                {
                    var lnkFileName = Path.Combine(IOHelperShared.GetCommonProgramsDirectory(), "PRILEDOR_Альфа Сервис", lnkFileNameOnly);
                    var destFileName = Path.Combine(IOHelperShared.GetCurrentDirectory(), destFileNameOnly);
                    // A link is rebuilt only if it exists and resolves, ignoring case, to a file
                    // other than the one in the current directory. Example: a link to an older
                    // folder's executable is deleted and recreated at the same path.
                    if (File.Exists(lnkFileName) && !string.Equals(ShApi.ResolveShortcut(lnkFileName), destFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        IOHelperShared.DeleteFile(lnkFileName);
                        ShApi.CreateShortCut(destFileName, string.Empty, Path.GetFileNameWithoutExtension(lnkFileName), lnkFileName, string.Empty);
                    }
                }
                catch (Exception exc)
                {
                    logger.Error(exc);
                }
            }
        }
        finally
        {
            // Shutdown runs in this order: tools, audit end, logging, then the mutex. ReleaseMutex
            // must run on the thread that acquired it, which is this Main thread.
            priledorToolsWrapper?.ToolsShutdown();
            priledorToolsWrapper?.AuditProgramEnd();
            LogManager.Shutdown();
            mut.ReleaseMutex();
        }
    }
}
