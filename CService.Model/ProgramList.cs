using System.Collections;
using CService.Model.Shared;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.Interfaces;
using RalvenorTools.Model.Shared;
using RalvenorTools.Model.Shared.ProgramInfo;

namespace CService.Model;

/// <summary>
/// One item per program id (case-insensitive) named by the update source's versions.ini or by
/// renew.ini. Load swaps the new items in at once, so a list being reloaded still enumerates the
/// previous ones.
/// </summary>
public class ProgramList : IEnumerable<ProgramItem>
{
    private readonly Settings _settings;
    private ProgramItem[] _items = [];

    /// <summary>isAuto: loaded for a run without a UI; no rule depends on it.</summary>
    public ProgramList(Settings settings, bool isAuto) => _settings = settings;

    /// <summary>
    /// A null versionsIni is discovered from the settings' update source; its ids are always listed.
    /// With localOnly nothing else is taken from the source (the items say so through
    /// ProgramLoadedFromLocalOnly). Progress goes 0..100.
    /// </summary>
    public async Task Load(UIInteractionClass ui, VersionsIni versionsIni, bool localOnly, IProgressInteraction progress)
    {
        if (versionsIni == null)
        {
            var discovery = new VersionsIniDiscovery(_settings.AutoRenew);
            discovery.Discover();
            versionsIni = discovery.VersionsIni;
        }
        var ids = versionsIni.Sections.Concat(SaveFolders.ReadRenewIni().Sections)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var excluded = _settings.ExcludedPrograms.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        using var loader = new ProgramInfoLoader(_settings.AutoRenew, ui, versionsIni);
        var infos = await loader.LoadAsync<ProgramInfoFull>(ids, localOnly, progress);
        _items = infos.Select(m => new ProgramItem
        {
            Id = m.ProgramId,
            NameRu = m.ProgramNameRu,
            NameEn = m.ProgramNameEn,
            DescRu = m.ProgramDescRu,
            DescEn = m.ProgramDescEn,
            RenewMask = m.ProgramMask,
            Site = m.Site,
            IsOnline = m.IsOnline,
            InstalledPath = m.InstalledPath,
            InstalledVersion = m.InstalledVersion,
            MainFileName = m.MainFile,
            LatestAvailableVersion = m.LatestAvailableVersion,
            ProgramLoadedFromLocalOnly = m.LocalOnly,
            IsExcluded = excluded.Contains(m.ProgramId, StringComparer.OrdinalIgnoreCase)
        }).ToArray();
    }

    public IEnumerator<ProgramItem> GetEnumerator() => ((IEnumerable<ProgramItem>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
