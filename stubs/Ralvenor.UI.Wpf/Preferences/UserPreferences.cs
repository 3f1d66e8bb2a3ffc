// Stand-in for the maker's window preferences (Ralvenor.UI.Wpf.Preferences): the main window's
// size, position and state, saved to a small JSON file in the program folder.
using System;
using System.IO;
using System.Text.Json;

namespace Ralvenor.UI.Wpf.Preferences
{
    public class UserPreferences
    {
        /// <summary>userpreferences.json in the program folder.</summary>
        public static string FilePath => Path.Combine(AppContext.BaseDirectory, "userpreferences.json");

        public double WindowHeight { get; set; }
        public double WindowWidth { get; set; }
        public double WindowTop { get; set; }
        public double WindowLeft { get; set; }
        public int WindowState { get; set; }

        public void Save()
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
