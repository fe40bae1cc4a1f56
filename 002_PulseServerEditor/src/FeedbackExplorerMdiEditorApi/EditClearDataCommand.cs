using TELTATRO.AppKit;

namespace B3.FeedbackExplorerMdiEditorApi
{
    /// <summary>Clears the data of the Feedback server (the admin program keeps it disabled).</summary>
    public class EditClearDataCommand : Command
    {
    }
}
