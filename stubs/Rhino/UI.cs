// Stand-in for RhinoCommon's Rhino.UI namespace: the plug-in imports it but calls nothing in it, so it holds only
// Rhino's message-box dialog, which writes to the command line here.
namespace Rhino.UI
{
    public static class Dialogs
    {
        public static void ShowMessage(string message, string title) => RhinoApp.WriteLine($"{title}: {message}");
    }
}
