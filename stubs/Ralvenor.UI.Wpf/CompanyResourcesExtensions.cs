// Stand-in for the maker's LoadCompanyResources extension (Ralvenor.UI.Wpf).
using System.Linq;
using System.Windows;
using Ralvenor.UI.Wpf.Themes;

namespace Ralvenor.UI.Wpf
{
    public static class CompanyResourcesExtensions
    {
        /// <summary>Merges the company resource dictionary into the window's own resources.</summary>
        public static void LoadCompanyResources(this Window window)
        {
            if (!window.Resources.MergedDictionaries.OfType<CompanyResources>().Any())
            {
                window.Resources.MergedDictionaries.Add(new CompanyResources());
            }
        }
    }
}
