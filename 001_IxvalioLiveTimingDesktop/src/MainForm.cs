namespace Ixvalio.LiveTiming.Desktop;

/// <summary>
/// The QualaVia main window. Program runs it and closes it when a newer copy asks this one to
/// make way.
/// </summary>
internal sealed class MainForm : Form
{
    public MainForm()
    {
        Text = "QualaVia";
    }

    /// <summary>
    /// Closes the window, so Application.Run returns and Program releases the instance mutex.
    /// </summary>
    public void ExitForReplacement() => Close();
}
