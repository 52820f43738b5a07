/*
 * Appends one character to an Entry until its MaxLength is reached, then moves the cursor to the
 * end.
 */
namespace QuadeTec.Pages;

public partial class Dojirna : ContentPage
{
    #region UI event
    #region Entry
    private static void PridejZnak(Entry AEntry, char? AChar)
    {
        try
        {
            AEntry.Focus();
            // Trim turns a whitespace character into nothing, and a null AChar makes Value throw.
            if (AEntry.Text.Length < AEntry.MaxLength) { AEntry.Text += AChar.Value.ToString().Trim(); }
            AEntry.CursorPosition = AEntry.Text.Length;
        }
        catch
        {
            // Any exception is swallowed and signalled only by this sound.
            App.PlaySound(false);
        }
    }

    #endregion
    #endregion
}
