/*
 * WPF application class with no startup logic beyond the base Application.
 */
using System.Windows;

namespace Updater
{
    // ReSharper disable ExceptionNotDocumented
    public partial class App : Application
    {
        public App() : base()
        {
        }
    }
}
