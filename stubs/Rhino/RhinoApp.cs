// Stand-in for RhinoCommon's RhinoApp: what Rhino would print to its command history goes to
// standard output here.
namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>Writes a line to the command history, that is, to standard output.</summary>
        public static void WriteLine(string message) => System.Console.Out.WriteLine(message);
    }
}
