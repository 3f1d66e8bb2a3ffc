using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule.ScheduleItemSettings;
using Ralvenor.Exceptions.RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;

namespace CService.Model.Rates;

/// <summary>
/// Copies the files of the source's rates/val and rates/crs folders into RatesValDirectory and
/// RatesCRSDirectory, each only when its DoSave... is set. Source Ralvenor is the update source of
/// autoRenew (its local folder in local mode, else the maker's server, not reachable here); source
/// Local is autoRenew's local folder. Failures are reported as errors, not thrown; a cancel is thrown.
/// </summary>
public class RatesLoaderMain
{
    private readonly ScheduleItemSettingsRates _rates;
    private readonly IAutoRenewIni _autoRenew;
    private readonly UIInteractionClass _ui;

    public RatesLoaderMain(ScheduleItemSettingsRates rates, IAutoRenewIni autoRenew, UIInteractionClass ui)
    {
        _rates = rates;
        _autoRenew = autoRenew;
        _ui = ui;
    }

    public void Load()
    {
        if (_rates.DoSaveVal) Copy("val", _rates.RatesValDirectory);
        if (_rates.DoSaveCRS) Copy("crs", _rates.RatesCRSDirectory);
    }

    private void Copy(string kind, string target)
    {
        var local = _rates.RatesValSource == RatesValSourceEnum.Local || _autoRenew.IsRenewModeLocal;
        if (!local)
        {
            Report($"Rates {kind}: update source {_autoRenew.FtpServerAddr} not reachable.", ResultMessageType.Error);
            return;
        }
        var source = Path.Combine(_autoRenew.LocalRootDir, "rates", kind);
        if (!Directory.Exists(source))
        {
            Report($"Rates {kind}: {source} not found.", ResultMessageType.Error);
            return;
        }
        if (string.IsNullOrWhiteSpace(target))
        {
            Report($"Rates {kind}: no folder to save them in.", ResultMessageType.Error);
            return;
        }
        try
        {
            var files = Directory.GetFiles(source);
            foreach (var file in files)
            {
                _ui.ThrowIfCancelled();
                IOHelperShared.CopyFile(file, Path.Combine(target, Path.GetFileName(file)));
            }
            Report($"Rates {kind}: {files.Length} files copied to {target}.", ResultMessageType.Info);
        }
        catch (Exception e) when (e is not UserCancelledException)
        {
            Report($"Rates {kind}: {e.Message}", ResultMessageType.Error);
        }
    }

    private void Report(string message, ResultMessageType type) => _ui.ResultMessagesHandler.HandleMessage(message, type);
}
