/*
 * Output of the program picker: whether confirmed, and the picks.
 */
namespace CService.Model.Shared.DialogResults;

public struct SelectProgramsDialogResult
{
    public bool Result { get; set; }
    public IEnumerable<ProgramItem> Items { get; set; }
}
