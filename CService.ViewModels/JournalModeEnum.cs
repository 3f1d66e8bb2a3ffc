/// <summary>
/// Three journal modes, App, Service and Both, with default values 0 to 2.
/// </summary>
public enum JournalModeEnum
{
    App,
    Service,
    Both
}
