// The start: does Grasshopper's part and no more. It loads the Facade Tools plug-in through the
// Grasshopper stand-in, prints what Grasshopper would show of it, and, given a component's
// nickname and input values, places that component in a document, solves it and prints the outputs.
//
//   mono Host.exe                                  the plug-in and its components
//   mono Host.exe Hist "D=1;2;2;3;3;3;4;4;5" B=4   solve one component
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

/// <summary>
/// Loads FacadeTools.dll from the executable's own folder through the component server and prints
/// the plug-in's info, its category branding, and each component with its inputs and outputs. Given
/// arguments, it picks a component by its first argument and solves it. Each further NickName=value
/// argument is split on ';' into values that Parse turns into numbers, booleans, points, curves or
/// text, and these become that input's persistent data. A new instance of the component's type is
/// added to a new document and solved. Each output's items are then printed by tree path through
/// Show, followed by the runtime messages and the component's Message. The exit code is 0 on
/// success and 2 when a component, input or value is refused.
/// </summary>
static class Program
{
    /// <summary>
    /// Numbers are read and written with the invariant culture, so "1.5" is read the same way on
    /// any machine, and the parsed numbers print with a point.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    static int Main(string[] args)
    {
        // The plug-in is looked up beside the executable, so running from another working
        // directory still finds it.
        var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FacadeTools.dll"));
        var loaded = Instances.ComponentServer.LoadAssembly(plugin);
        var info = loaded.Info;
        Console.WriteLine($"{info.Name} {info.Version}");
        Console.WriteLine(info.Description);
        Console.WriteLine($"by {info.AuthorName} <{info.AuthorContact}>");

        // The category shown is the first component's category; with no components it falls back
        // to the assembly info's name.
        var category = loaded.Components.Select(c => c.Category).FirstOrDefault() ?? info.Name;
        var server = Instances.ComponentServer;
        Console.WriteLine($"Category \"{category}\": short name \"{server.GetCategoryShortName(category)}\", " +
                          $"symbol '{server.GetCategorySymbolName(category)}', icon {Size(server.GetCategoryIcon(category))}");
        Console.WriteLine();

        foreach (var component in loaded.Components)
        {
            Console.WriteLine($"{component.Name} ({component.NickName}) - {component.Category} / {component.SubCategory}, icon {Size(component.Icon_24x24)}");
            foreach (var p in component.Params.Input)
                Console.WriteLine($"   in  {p.NickName,-3} {p.Name} [{p.TypeName}, {p.Access}{(p.Optional ? ", optional" : "")}]");
            foreach (var p in component.Params.Output)
                Console.WriteLine($"   out {p.NickName,-3} {p.Name} [{p.TypeName}, {p.Access}]");
        }
        if (args.Length == 0) return 0;

        // The nickname is matched ignoring case, so "hist" finds Hist; if two components share a
        // nickname, the first one loaded wins.
        var chosen = loaded.Components.FirstOrDefault(c => string.Equals(c.NickName, args[0], StringComparison.OrdinalIgnoreCase));
        if (chosen == null)
        {
            Console.Error.WriteLine($"No component is called \"{args[0]}\".");
            return 2;
        }

        // A new instance of the chosen type is solved rather than the listed one. This needs a
        // public parameterless constructor, which LoadAssembly already required of every type it
        // made.
        var solved = (GH_Component)Activator.CreateInstance(chosen.GetType());
        var document = new GH_Document();
        document.AddObject(solved, false);
        foreach (var arg in args.Skip(1))
        {
            int equals = arg.IndexOf('=');
            var name = equals < 0 ? arg : arg.Substring(0, equals);
            // An input is matched on its exact nickname first, and only then on its full name
            // ignoring case.
            var input = solved.Params.Input.FirstOrDefault(p => p.NickName == name)
                        ?? solved.Params.Input.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // An argument without '=' is refused even when its text names an input.
            if (input == null || equals < 0)
            {
                Console.Error.WriteLine($"\"{arg}\" names no input of {solved.NickName}; write it as NickName=value.");
                return 2;
            }
            // Each ';'-separated piece is parsed on its own, so "D=1;2;2" gives three doubles. An
            // empty value after '=' gives one empty string, which Parse keeps as text.
            var values = arg.Substring(equals + 1).Split(';').Select(Parse).ToArray();
            if (!input.SetPersistentData(values))
            {
                Console.Error.WriteLine($"Input {input.NickName} ({input.Name}) cannot take \"{arg.Substring(equals + 1)}\".");
                return 2;
            }
        }

        // Outputs hold data only after this solve, so they are read after it.
        document.NewSolution(true);
        Console.WriteLine();
        Console.WriteLine($"{solved.Name} solved:");
        foreach (var output in solved.Params.Output)
        {
            Console.WriteLine($"  {output.NickName} {output.Name}:");
            foreach (var path in output.VolatileData.Paths)
                foreach (IGH_Goo goo in output.VolatileData.get_Branch(path))
                    Console.WriteLine($"    {path} {Show(goo)}");
        }
        // Messages are listed by severity: errors, then warnings, then remarks.
        foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
            foreach (var message in solved.RuntimeMessages(level))
                Console.WriteLine($"  {level}: {message}");
        Console.WriteLine($"  Message: {solved.Message}");
        return 0;
    }

    static string Size(System.Drawing.Image icon) => icon == null ? "none" : $"{icon.Width}x{icon.Height}";

    /// <summary>A typed value: a number, a boolean, a point "x,y,z", a curve "x,y,z x,y,z ...", or text.</summary>
    static object Parse(string text)
    {
        text = text.Trim();
        // A number is tried first, so "1" is always a double and never a point or a boolean; the
        // Float style also accepts forms such as "1e3".
        if (double.TryParse(text, NumberStyles.Float, Invariant, out var number)) return number;
        if (bool.TryParse(text, out var truth)) return truth;
        // Points are separated by spaces and coordinates by commas, so "0,0,0 1,0,0" gives two
        // points.
        var points = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Point).ToList();
        // If any piece is not a full x,y,z triple, the whole text stays a string; "0,0 1,0,0" is
        // returned as text.
        if (points.Count == 0 || points.Any(p => !p.HasValue)) return text;
        if (points.Count == 1) return points[0].Value;
        var through = points.Select(p => p.Value).ToList();
        // Two or three points become a polyline through them; four or more become the cubic built
        // by Interpolate.
        return through.Count <= 3 ? new PolylineCurve(through) : Interpolate(through);
    }

    static Point3d? Point(string text)
    {
        var parts = text.Split(',');
        // Exactly three parts are needed, so "1,2" and "1,2,3,4" both give null.
        if (parts.Length != 3) return null;
        var xyz = new double[3];
        for (int i = 0; i < 3; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, Invariant, out xyz[i])) return null;
        return new Point3d(xyz[0], xyz[1], xyz[2]);
    }

    /// <summary>A cubic through the points: one Bezier span between each pair, with Catmull-Rom tangents.</summary>
    static Curve Interpolate(List<Point3d> p)
    {
        // n points give n-1 spans and 3(n-1)+1 control points; for example, 4 points give 3 spans
        // and 10 control points.
        int spans = p.Count - 1;
        var curve = new NurbsCurve(3, 3 * spans + 1);
        for (int i = 0; i < spans; i++)
        {
            // At the ends, the missing neighbour is clamped to the first or last point, so the end
            // tangents use a one-sided difference.
            var before = p[Math.Max(i - 1, 0)];
            var after = p[Math.Min(i + 2, spans)];
            curve.Points.SetPoint(3 * i, p[i]);
            // The inner control points sit a sixth of the neighbour-to-neighbour chord away from
            // each end point, which gives each span's end a Catmull-Rom tangent of half that
            // chord.
            curve.Points.SetPoint(3 * i + 1, p[i] + (p[i + 1] - before) / 6.0);
            curve.Points.SetPoint(3 * i + 2, p[i + 1] - (after - p[i]) / 6.0);
        }
        curve.Points.SetPoint(3 * spans, p[spans]);
        // The division is integer, so every knot value repeats three times. For 10 control points
        // the 12 knots read 0,0,0,1,1,1,2,2,2,3,3,3, which makes span i a separate Bezier piece
        // running over the parameters i to i+1.
        for (int k = 0; k < curve.Knots.Count; k++) curve.Knots[k] = k / 3;
        return curve;
    }

    static string Show(IGH_Goo goo)
    {
        string Xyz(Point3d p) => string.Format(Invariant, "({0:0.###}, {1:0.###}, {2:0.###})", p.X, p.Y, p.Z);
        // A null goo, or one whose script value is null, prints as "<null>".
        switch (goo?.ScriptVariable())
        {
            case null: return "<null>";
            // Doubles print with up to six decimals and no trailing zeros.
            case double d: return d.ToString("0.######", Invariant);
            case Point3d p: return Xyz(p);
            case Vector3d v: return "vector " + Xyz(new Point3d(v));
            case Plane p: return $"plane at {Xyz(p.Origin)} normal {Xyz(new Point3d(p.Normal))}";
            // This case has to stay ahead of GeometryBase, because a curve is also a GeometryBase
            // and would otherwise print only its bounding box.
            case Curve c: return string.Format(Invariant, "{0} {1} to {2}, length {3:0.###}", c.GetType().Name, Xyz(c.PointAtStart), Xyz(c.PointAtEnd), c.GetLength());
            case GeometryBase g:
                var box = g.GetBoundingBox(false);
                return $"{g.GetType().Name} from {Xyz(box.Min)} to {Xyz(box.Max)}";
            // Everything else, such as booleans, integers and text, prints through its invariant
            // string form.
            default: return Convert.ToString(goo.ScriptVariable(), Invariant);
        }
    }
}
