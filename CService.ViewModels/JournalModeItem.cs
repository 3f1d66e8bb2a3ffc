/*
 * Holds a journal mode and its display name, which the localizer looks up by the mode's enum text.
 */
using CService.ViewModels;
using CService.ViewModels.Enums;
using static Ralvenor.Localization.Localizer;

public class JournalModeItem : Ralvenor.UI.Common.ViewModels.ViewModelExt
{
    public JournalModeEnum Mode { get; set; }
    public string Name => Instance.GetValue(typeof(JournalModeItem), Mode.ToString());
}
