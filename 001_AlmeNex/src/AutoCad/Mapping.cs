/*
 * Holds a drawing space's block, layout, name, model flag, order and overall viewport. It also
 * converts points, offsets and angles between AutoCAD drawing units and the bridge's metres and
 * degrees through UnitState.
 */
namespace AlmeNex.AutoCad
{
    using System;
    using System.Collections.Generic;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    internal sealed class Space
    {
        internal Space(ObjectId block, ObjectId layout, string name, bool model,
            int order, ObjectId overallViewport)
        {
            Block = block;
            Layout = layout;
            Name = name;
            IsModel = model;
            Order = order;
            OverallViewport = overallViewport;
        }

        internal ObjectId Block { get; }
        internal ObjectId Layout { get; }
        internal string Name { get; }
        internal bool IsModel { get; }
        internal int Order { get; }
        internal ObjectId OverallViewport { get; }
    }

    internal static class Coordinates
    {
        internal static List<object> Point(Point3d point, AlmeNex.Drawing.UnitState units) =>
            new List<object> { units.Metres(point.X), units.Metres(point.Y), units.Metres(point.Z) };

        /// <summary>
        /// Input points are two-dimensional, so Z is always 0.
        /// </summary>
        internal static Point3d At(AlmeNex.Bridge.Xy point, AlmeNex.Drawing.UnitState units) =>
            new Point3d(units.Units(point.X), units.Units(point.Y), 0);

        /// <summary>
        /// by needs at least two entries; a missing third entry gives a zero Z offset.
        /// </summary>
        internal static Vector3d Offset(double[] by, AlmeNex.Drawing.UnitState units) =>
            new Vector3d(units.Units(by[0]), units.Units(by[1]), by.Length > 2 ? units.Units(by[2]) : 0);

        /// <summary>
        /// The result goes through Geometry.Clean, so Math.PI / 2 comes back as 90 after cleaning.
        /// </summary>
        internal static double Degrees(double radians) =>
            AlmeNex.Bridge.Geometry.Clean(radians * 180.0 / Math.PI);

        internal static double Radians(double degrees) => degrees * Math.PI / 180.0;
    }
}
