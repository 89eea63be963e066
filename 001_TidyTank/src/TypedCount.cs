namespace TidyTank;

/// <summary>
/// The count a user has actually TYPED, digit by digit, to confirm an action.
/// </summary>
public sealed class TypedCount
{
    /// <summary>What has been typed so far, exactly as it will be compared.</summary>
    public string Text { get; private set; } = "";

    /// <summary>True once the text has been edited on the keyboard.</summary>
    public bool FromKeyboard { get; private set; }

    /// <summary>Types one digit. Anything that is not a digit is refused, and the value is capped so it cannot grow unbounded.</summary>
    public void TypeDigit(char digit)
    {
        // At most six digits are kept; extra keystrokes are ignored.
        if (digit is < '0' or > '9' || Text.Length >= 6)
        {
            return;
        }
        Text += digit;
        // Only real keystrokes set this, so text that was never typed cannot confirm.
        FromKeyboard = true;
    }

    public void Backspace()
    {
        if (Text.Length == 0)
        {
            return;
        }
        Text = Text[..^1];
        FromKeyboard = true;
    }

    public void Clear()
    {
        Text = "";
        // Clearing also forgets keyboard origin, so a fresh entry must be typed again.
        FromKeyboard = false;
    }

    /// <summary>
    /// Whether the text typed on the keyboard is exactly the given count.
    /// </summary>
    public bool Matches(int count) => FromKeyboard && CleanConfirmation.Matches(Text, count);
}
