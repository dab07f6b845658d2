// Stand-in for Silverlight's clipboard (System.Windows.Clipboard): the text put on it is kept for
// the run.
namespace System.Windows
{
    public static class Clipboard
    {
        internal static string Text { get; private set; }

        public static void SetText(string text)
        {
            Text = text;
        }
    }
}
