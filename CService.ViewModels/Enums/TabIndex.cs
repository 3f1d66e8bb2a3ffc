/*
 * Gives each tab a zero-based index, with None set to -1.
 */
namespace CService.ViewModels.Enums;

public enum TabIndex
{
    None = -1,
    Programs = 0,
    Schedule = 1,
    Settings = 2,
    Journal = 3,
    Service = 4
}
