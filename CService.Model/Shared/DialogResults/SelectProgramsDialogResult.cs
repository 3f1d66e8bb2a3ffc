namespace CService.Model.Shared.DialogResults;

public class SelectProgramsDialogResult
{
    public bool Result { get; set; }
    public IEnumerable<ProgramItem> Items { get; set; }
}
