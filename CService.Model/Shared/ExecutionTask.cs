using RalvenorSetup.Model.Shared.UIInteraction;

namespace CService.Model.Shared;

/// <summary>A job for the execution window: one or two steps run on each program.</summary>
public class ExecutionTask
{
    public string Name { get; set; }
    public ExecutionAction FirstAction { get; set; }
    public ExecutionAction SecondAction { get; set; }
    public Action CompleteAction { get; set; }
}

public class ExecutionAction
{
    public string Name { get; set; }

    /// <summary>Gets the step's interaction, the program and the execution window's handle.</summary>
    public Action<UIInteractionClass, ProgramItem, IntPtr> RunAction { get; set; }
}
