using System;
using System.Globalization;
using System.Threading;
using CadDash.Properties;

namespace CadDash
{
    /// <summary>
    /// AutoCAD keeps its own UI culture on its thread, so the plug-in's windows and resource lookups
    /// run under the language chosen in the settings instead.
    /// </summary>
    public static class UiUtilities
    {
        public static void WithPluginCulture(Action action)
        {
            WithPluginCulture<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Runs the function with CurrentUICulture set to SelectedLanguageCultureName and restores the
        /// previous culture afterwards, even when the function throws.
        /// </summary>
        public static T WithPluginCulture<T>(Func<T> function)
        {
            CultureInfo previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Default.SelectedLanguageCultureName);
            try
            {
                return function();
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }
    }
}
