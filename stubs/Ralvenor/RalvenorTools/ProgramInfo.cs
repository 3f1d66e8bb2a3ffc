// Stand-in for the maker's update engine (RalvenorTools), which here works on plain files: program
// information from the update source's versions.ini, renew.ini in the program folder and each
// install folder's setup.ini.
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.Interfaces;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;

namespace RalvenorTools.Model.Shared.ProgramInfo
{
    /// <summary>What is known of one program: catalog data from the source, install data from disk.</summary>
    public class ProgramInfoFull
    {
        public string ProgramId { get; set; }
        public string ProgramNameRu { get; set; }
        public string ProgramNameEn { get; set; }
        public string ProgramMask { get; set; }
        public string ProgramDescRu { get; set; }
        public string ProgramDescEn { get; set; }
        public string Site { get; set; }
        public bool IsOnline { get; set; }
        public string LatestAvailableVersion { get; set; }

        /// <summary>True when nothing came from the update source (local-only load or source not reachable).</summary>
        public bool LocalOnly { get; set; }

        /// <summary>True when the install folder named in renew.ini holds setup.ini; the install fields are empty otherwise.</summary>
        public bool IsProgramInstalled { get; set; }
        public string InstalledPath { get; set; }
        public string InstalledVersion { get; set; }
        public string MainFile { get; set; }
    }

    public class ProgramInfoLoader : IDisposable
    {
        private readonly UIInteractionClass _ui;
        private readonly VersionsIni _versionsIni;
        private readonly RenewIniList _renewIni;

        public ProgramInfoLoader(IAutoRenewIni autoRenew, UIInteractionClass ui, VersionsIni versionsIni)
        {
            _ui = ui;
            UpdateFolders.Remember(autoRenew);
            _versionsIni = versionsIni;
            _renewIni = ProgramSearcher.FindRenewIniList();
            if (_renewIni.Exists()) _renewIni.Read();
        }

        /// <summary>One item per id, in order; with localOnly nothing is taken from the source.</summary>
        public Task<T[]> LoadAsync<T>(string[] programIds, bool localOnly, IProgressInteraction progress) where T : ProgramInfoFull, new()
        {
            progress?.ReportProgress(0);
            var result = new T[programIds.Length];
            for (var i = 0; i < programIds.Length; i++)
            {
                result[i] = Load<T>(programIds[i], localOnly);
                progress?.ReportProgress((i + 1) * 100 / programIds.Length);
            }
            if (programIds.Length == 0) progress?.ReportProgress(100);
            return Task.FromResult(result);
        }

        private T Load<T>(string id, bool localOnly) where T : ProgramInfoFull, new()
        {
            var fromSource = !localOnly && _versionsIni.Contains(id);
            string Source(string key) => fromSource ? _versionsIni.GetValue(id, key) : string.Empty;
            var desc = Source("Desc");
            var online = Source("Online");
            var info = new T
            {
                ProgramId = id,
                ProgramNameRu = Source("NameRu"),
                ProgramNameEn = Source("NameEn"),
                ProgramMask = Source("Mask"),
                ProgramDescRu = desc,
                ProgramDescEn = desc,
                Site = Source("Site"),
                IsOnline = online == "1" || online.Equals("true", StringComparison.OrdinalIgnoreCase),
                LatestAvailableVersion = Source("Version"),
                LocalOnly = localOnly || !_versionsIni.Exists(),
                InstalledPath = string.Empty,
                InstalledVersion = string.Empty,
                MainFile = string.Empty,
            };

            var path = _renewIni.GetPath(id);
            if (string.IsNullOrEmpty(path)) return info;
            try
            {
                var setupIni = UpdateFolders.ReadSetupIni(path);
                if (!setupIni.Exists()) return info;
                info.IsProgramInstalled = true;
                info.InstalledPath = path;
                info.InstalledVersion = setupIni.Version;
                info.MainFile = setupIni.MainFile;
                if (!fromSource)
                {
                    info.ProgramNameRu = setupIni.ProgramName;
                    info.ProgramNameEn = setupIni.ProgramNameEng;
                    info.ProgramMask = setupIni.Tmpl;
                }
            }
            catch (IOException e)
            {
                _ui.ResultMessagesHandler.HandleMessage($"{id}: setup.ini in {path} cannot be read: {e.Message}", ResultMessageType.Warning);
            }
            return info;
        }

        public void Dispose() { }
    }
}
