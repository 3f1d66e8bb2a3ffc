using System.Diagnostics;

namespace CService.Model.Shared;

public static class CServiceCommonInfo
{
    /// <summary>The database both the program and the service use; tests point it elsewhere.</summary>
    public static string DatabaseDataSource { get; set; } = Path.Combine(AppContext.BaseDirectory, "cservice.db");

    /// <summary>The desktop program's single-instance mutex is session-local, so its process is looked for.</summary>
    public static bool IsUIOpened() => Process.GetProcessesByName("CService").Length > 0;
}
