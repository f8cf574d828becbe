using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.UI
{
    public interface IDialogService
    {
        /// <summary>
        /// Shows the dialog and returns how the user closed it.
        /// </summary>
        Task<DialogOutcome> ShowThemedDialogAsync(DialogModel model, CancellationToken ct);
    }
}
