using System;
using System.Runtime.CompilerServices;
using Rhino;

namespace FacadeTools.Components
{
    /// <summary>
    /// The plugin's one place for writing to Rhino's command history, so every line is
    /// prefixed the same way and no caller ever has to guard against Rhino being absent.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Every line from this class carries this prefix, whichever component calls it.
        /// </summary>
        private const string Prefix = "Histogram: ";

        /// <summary>Something worth knowing that is not a problem.</summary>
        public static void Info(string message)
        {
            Write(Prefix + message);
        }

        /// <summary>
        /// A failure in something the user did from a menu.
        ///
        /// Recorded instead of thrown because these run on menu clicks, where an exception
        /// closes the menu and the user is left with nothing and no indication why.
        /// </summary>
        public static void Error(string context, Exception ex)
        {
            Write(Prefix + context + " failed - " + ex.GetType().Name + ": " + ex.Message);
        }

        private static void Write(string line)
        {
            try
            {
                WriteToRhino(line);
            }
            catch
            {
                // A component must not fail because a log line could not be written - this runs
                // from menu actions, where an exception would escape into Rhino.
            }
        }

        /// <summary>Split out so the JIT resolves Rhino's methods only when actually logging.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteToRhino(string line)
        {
            RhinoApp.WriteLine(line);
        }
    }
}
