// Stand-in for the maker's company resources (Ralvenor.UI.Wpf): the dictionary class and the
// application-level loading that the windows' constructors rely on.
using System.Linq;
using System.Windows;

namespace Ralvenor.UI.Wpf.Themes
{
    /// <summary>The company resource dictionary (CompanyResources.xaml).</summary>
    public partial class CompanyResources : ResourceDictionary
    {
        public CompanyResources()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Makes sure an Application exists and that its resources include this dictionary, so
        /// that FindResource(typeof(Window)) succeeds in any window constructor. Creates the
        /// Application (explicit shutdown, never run) when the program made none. Call it on the
        /// UI thread.
        /// </summary>
        public static void EnsureApplicationResources()
        {
            var app = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            if (!app.Resources.MergedDictionaries.OfType<CompanyResources>().Any())
            {
                app.Resources.MergedDictionaries.Add(new CompanyResources());
            }
        }
    }
}
