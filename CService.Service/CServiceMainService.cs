/*
 * Runs the service's schedule. Start loads the schedule list from the database and marks leftover
 * service runs as stopped. It then creates a registration-check timer and a schedule timer that
 * loads the program list on demand through LoadPrograms. Stop disposes the timers and the change
 * detector and closes the registration client. The null-conditional calls let Stop run even if
 * Start never created the timers.
 */
using CService.Model;
using CService.Model.DAL;
using CService.Model.Enums;
using CService.Model.FileChangeDetectors;
using CService.Model.LogJournal;
using CService.Model.RW;
using CService.Model.Schedule;
using CService.Model.Schedule.Timers;
using CService.Model.ServiceMonitor;
using CService.Model.Shared;
using Ralvenor.ComTlsClient;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.Interfaces;

namespace CService.Service
{
     /// <summary>
     /// Created and started by the background service. The stop action it receives is passed on to
     /// the registration-check timer.
     /// </summary>
     class CServiceMainService
     {
          private ScheduleListTimer? _timer;
          private ScheduleListChangeDetectable? _scheduleList;
          /// <summary>
          /// Kept nullable so Stop can dispose it through a null-conditional call.
          /// </summary>
          private DatabaseChangeDetector? _databaseChangeDetector;
          private readonly IComTlsClient _comTlsClient;
          private readonly Func<Settings> _getSettingsFunc;
          private RegistCheckTimer? _registCheckTimer;
          private readonly Action _serviceStopAction;

          public CServiceMainService(IComTlsClient comTlsClient, DatabaseChangeDetector databaseChangeDetector, Func<Settings> getSettingsFunc, Action serviceStopAction)
          {
               _comTlsClient = comTlsClient;
               _databaseChangeDetector = databaseChangeDetector;
               _getSettingsFunc = getSettingsFunc;
               _serviceStopAction = serviceStopAction;
          }

          /// <summary>
          /// Blocks the calling thread until LoadProgramsAsync completes. This synchronous form is
          /// what the schedule timer is given as its program loader.
          /// </summary>
          public ProgramList LoadPrograms(Func<Settings> getSettingsFunc)
          {
               return LoadProgramsAsync(getSettingsFunc).ConfigureAwait(false).GetAwaiter().GetResult();
          }

          public async Task<ProgramList> LoadProgramsAsync(Func<Settings> getSettingsFunc)
          {
               var uiInteraction = RalvenorSetup.Model.Shared.UIInteraction.UIInteractionClass.Auto;
               // Settings come from the factory on every call, and the factory rebuilds
               // configuration each time, so each load sees the current appsettings values.
               var progList = new ProgramList(getSettingsFunc.Invoke(), true);
               await progList.Load(uiInteraction, null, false, null);
               return progList;
          }

          public async Task Start()
          {
               var windowManager = new FakeWindowManagerRalvenorTools();
               var scheduleListReader = new ScheduleListReaderDb(CServiceCommonInfo.DatabaseDataSource);
               _scheduleList = new ScheduleListChangeDetectable(
                    new ScheduleListWriterDb(CServiceCommonInfo.DatabaseDataSource), 
                    scheduleListReader, 
                    _databaseChangeDetector!);
               // Refresh loads the current schedule before either timer is created, so their first
               // reads find data.
               _scheduleList.Refresh();
               var logJournalContainer = new LogJournalContainerDb(false, "svc");

               // No timer has started yet at this point, so any service-owned run still marked
               // Running cannot belong to this process. Such runs are set to Stopped with a
               // cancellation comment.
               CommonReader.RunSql(
                    "update run" +
                    " set status='" + RunStatusEnum.Stopped + "', comment='Cancelled by service.'" +
                    " where isserviceyn='Y' and status='Running'");

               _registCheckTimer = new RegistCheckTimer(_comTlsClient, _getSettingsFunc, _scheduleList, _serviceStopAction);
               // The loader is passed as a lambda, so every call reloads programs with fresh
               // settings instead of reusing a list built here.
               _timer = new ScheduleListTimer(true, _scheduleList, () => LoadPrograms(() => _getSettingsFunc.Invoke()), windowManager,
                       logJournalContainer, _getSettingsFunc, new ServiceStatusMonitorFake(), _comTlsClient);
               _timer.Start(false);
          }

          public async Task Stop()
          {
               // The schedule timer is disposed before the change detector so no tick fires
               // against a disposed detector.
               _timer?.Dispose();
               _databaseChangeDetector?.Dispose();
               _registCheckTimer?.Dispose();

               //stop com tls client to release resources
               _comTlsClient.Close();
          }
     }
}
