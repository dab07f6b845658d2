// Stand-in for the Coding4Fun toolkit's ToastPrompt (a phone-only library): the toast's text goes
// to whatever shows the phone's dialogs (see Phone/DialogHost.cs).
namespace Coding4Fun.Toolkit.Controls
{
    public class ToastPrompt
    {
        public string Message { get; set; }
        public int MillisecondsUntilHidden { get; set; }

        public void Show()
        {
            Platform.DialogHost.Toast(Message);
        }
    }
}
