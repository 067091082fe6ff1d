using System.Collections.Generic;
using Rhino.Geometry;

namespace FacadeTools.Core
{
    /// <summary>
    /// One inflection: where along a curve, where in space, and of which kind.
    /// </summary>
    public sealed class Inflection
    {
        public Inflection(double parameter, Point3d point, InflectionKind kind)
        {
            Parameter = parameter;
            Point = point;
            Kind = kind;
        }

        public double Parameter { get; }
        public Point3d Point { get; }
        public InflectionKind Kind { get; }
    }

    /// <summary>
    /// The report for one curve: where the inflections and straights are, and a
    /// plain message.
    /// </summary>
    public sealed class InflectionReport
    {
        public List<Inflection> Points { get; } = new List<Inflection>();
        public List<Interval> Straight { get; } = new List<Interval>();

        /// <summary>
        /// Found reflects inflection points only; straight spans alone do not set it.
        /// </summary>
        public bool Found => Points.Count > 0;

        public string Message { get; set; } = string.Empty;
    }
}
