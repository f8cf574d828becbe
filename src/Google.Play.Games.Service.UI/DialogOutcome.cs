/*
 * How a dialog ended: with one of its two actions, or dismissed without a choice.
 */
namespace Google.Play.Games.Service.UI
{
    public enum DialogOutcome
    {
        Primary,
        Secondary,
        Dismissed
    }
}
