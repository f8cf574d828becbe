/*
 * Writes a DialogModel to a text writer as a header, a body and numbered actions, then reads lines
 * until it gets a valid choice or the input ends. Input that is blank or out of range brings the
 * prompt back.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Play.Games.Service.UI
{
    /// <summary>
    /// Shows a dialog as text: header, body and numbered actions, then reads the number of the
    /// chosen action. The end of the input dismisses the dialog.
    /// </summary>
    public class ConsoleDialogService : IDialogService
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;

        public ConsoleDialogService(TextReader input, TextWriter output)
        {
            _input = Require.NotNull(input);
            _output = Require.NotNull(output);
        }

        public async Task<DialogOutcome> ShowThemedDialogAsync(DialogModel model, CancellationToken ct)
        {
            _output.WriteLine($"== {model.Header} ==");
            _output.WriteLine(model.Body);
            _output.WriteLine($"  1) {model.PrimaryAction}");
            // Option 2 is listed only when there is a secondary action, and the "2" case below
            // accepts it only then.
            if (model.SecondaryAction != null)
            {
                _output.WriteLine($"  2) {model.SecondaryAction}");
            }

            while (true)
            {
                _output.Write("> ");
                string answer = await _input.ReadLineAsync(ct);
                // Trimming lets " 1 " count as 1; the end of input gives null, which stays null.
                switch (answer?.Trim())
                {
                    case null:
                        // Ends the prompt line left open by the unanswered "> ".
                        _output.WriteLine();
                        return DialogOutcome.Dismissed;
                    case "1":
                        return DialogOutcome.Primary;
                    // Without a secondary action, "2" falls through like any other invalid answer
                    // and the prompt repeats.
                    case "2" when model.SecondaryAction != null:
                        return DialogOutcome.Secondary;
                }
            }
        }
    }
}
