namespace TidyTank;

// The digits the user types to confirm a clean. Only a count typed from
// the keyboard can match: what was typed is what counts.
public sealed class TypedCount
{
    public string Text { get; private set; } = "";

    public bool FromKeyboard { get; private set; }

    public void TypeDigit(char digit)
    {
        // Anything other than a digit is ignored, and at most six digits are kept.
        if (digit is < '0' or > '9' || Text.Length >= 6) return;
        Text += digit;
        FromKeyboard = true;
    }

    public void Backspace()
    {
        if (Text.Length == 0) return;
        Text = Text[..^1];
        // Deleting a digit counts as keyboard input too.
        FromKeyboard = true;
    }

    public void Clear()
    {
        Text = "";
        // After a clear, no count matches until a key is typed again.
        FromKeyboard = false;
    }

    public bool Matches(int count) => FromKeyboard && CleanConfirmation.Matches(Text, count);
}

public enum ConfirmResult { Accepted, Mismatch, NothingTicked }

public enum CleanPhase { Checking, Deleting, Finished }

public enum ApplyPhase { Check, Start, Done }
