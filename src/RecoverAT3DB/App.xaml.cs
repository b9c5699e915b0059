using System.Windows;

namespace RecoverAT3DB
{
    /// <summary>
    /// Minimal application class; the window to show at startup is named by StartupUri in the
    /// markup.
    /// </summary>
    public partial class App : Application
    {
    }
}
