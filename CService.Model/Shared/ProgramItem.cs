/*
 * Describes one program as the schedule runner sees it: an Id that selections are matched against,
 * an install state derived from path and version, and flags that keep it out of runs.
 */
using Ralvenor.Localization;

namespace CService.Model.Shared;

public class ProgramItem
{
    /// <summary>
    /// The language is read on every access, so Name and Desc follow a language switch without a
    /// reload.
    /// </summary>
    private static bool IsEng => Localizer.Instance.CurrentLang == LocalizationLanguage.Eng;

    public string Id { get; set; }

    /// <summary>The English name in English, else (and when it is empty) the Russian one.</summary>
    public string Name => IsEng && !string.IsNullOrEmpty(NameEn) ? NameEn : NameRu;
    public string NameRu { get; set; }
    public string NameEn { get; set; }

    /// <summary>
    /// Uses the same English-else-Russian fallback as Name.
    /// </summary>
    public string Desc => IsEng && !string.IsNullOrEmpty(DescEn) ? DescEn : DescRu;
    public string DescRu { get; set; }
    public string DescEn { get; set; }

    public string InstalledVersion { get; set; }
    public string LatestAvailableVersion { get; set; }
    public string InstalledPath { get; set; }
    public string RenewMask { get; set; }
    public string MainFileName { get; set; }
    public string Site { get; set; }

    public List<string> CheckErrors { get; set; } = new();
    public bool HasCheckErrors => CheckErrors.Count > 0;

    /// <summary>
    /// Both path and version must be non-blank. A path with an empty version counts as not
    /// installed, so the runner skips check-repair, renew and build for it.
    /// </summary>
    public bool IsInstalled => !string.IsNullOrWhiteSpace(InstalledPath) && !string.IsNullOrWhiteSpace(InstalledVersion);
    public bool IsOnline { get; set; }
    public bool IsExcluded { get; set; }
    public bool ProgramLoadedFromLocalOnly { get; set; }
    /// <summary>
    /// When set, the schedule runner drops the program entirely, without even a skipped row in the
    /// journal.
    /// </summary>
    public bool IsPRILEDORRail { get; set; }
}
