namespace Google.Play.Games.Service.UI
{
    /// <summary>
    /// A dialog's text; an action left null has no button.
    /// </summary>
    public class DialogModel
    {
        public string Header { get; init; }
        public string Body { get; init; }
        public string PrimaryAction { get; init; }
        public string SecondaryAction { get; init; }
    }
}
