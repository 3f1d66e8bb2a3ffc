// Stand-in for the maker's licence client (Ralvenor.ComTlsClient). There is no licence server
// here: the client always refuses. GetMode() is 0, and every registration check only raises
// OnRegistCheck.
using Ralvenor.Localization;

namespace Ralvenor.ComTlsClient
{
    public interface IComTlsClient
    {
        event Action OnRegistCheck;
        void Open(IntPtr hwnd, int flags);
        int GetMode();
        void CheckRegistration(bool hasProgress = false, bool showMessage = false, string message = "");
        void SetLanguage(int languageId);
        void OpenDialog();
        void Close();
    }

    public class ComTlsClient : IComTlsClient
    {
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public ComTlsClient(string progId, string progVer, string progMask, string fileName, bool isUi)
        {
        }

        public event Action OnRegistCheck;

        public void Open(IntPtr hwnd, int flags) => _logger.Info("Licence client opened");

        public int GetMode() => 0;

        public void CheckRegistration(bool hasProgress = false, bool showMessage = false, string message = "")
        {
            _logger.Info("Licence check: not registered");
            OnRegistCheck?.Invoke();
        }

        public void SetLanguage(int languageId) { }

        public void OpenDialog() => _logger.Info("Registration dialog requested: no licence server");

        public void Close() => _logger.Info("Licence client closed");
    }

    public static class LocalizationLanguageExtensions
    {
        public static int ToLanguageId(this LocalizationLanguage lang) => (int)lang;
    }
}
