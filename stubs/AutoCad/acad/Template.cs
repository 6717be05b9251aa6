// Stand-in for AutoCAD's metric drawing template (not the real acadiso.dwt): what a new drawing holds.
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AcadStandIn
{
    internal static class Template
    {
        internal static void Open(string name)
        {
            Database database = new Database(true, false);
            database.Insunits = UnitsValue.Millimeters;
            database.Lunits = 2;
            database.Measurement = MeasurementValue.Metric;
            Hatch.PatternNames.AddRange(new[] { "SOLID", "ANSI31" });

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                LinetypeTable linetypes = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForWrite);
                ObjectId byLayer = linetypes.Add(new LinetypeTableRecord { Name = "ByLayer" });
                ObjectId byBlock = linetypes.Add(new LinetypeTableRecord { Name = "ByBlock" });
                ObjectId continuous = linetypes.Add(new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
                linetypes.Add(new LinetypeTableRecord { Name = "DASHED", AsciiDescription = "Dashed __ __ __", PatternLength = 19.05, NumDashes = 2 });
                database.Celtype = byLayer;

                LayerTableRecord zero = (LayerTableRecord)transaction.GetObject(database.Clayer, OpenMode.ForWrite);
                zero.LinetypeObjectId = continuous;

                TextStyleTable styles = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForWrite);
                database.Textstyle = styles.Add(new TextStyleTableRecord { Name = "Standard" });
                DimStyleTable dimensions = (DimStyleTable)transaction.GetObject(database.DimStyleTableId, OpenMode.ForWrite);
                database.Dimstyle = dimensions.Add(new DimStyleTableRecord { Name = "ISO-25" });

                BlockTable blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
                DBDictionary layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForWrite);
                BlockTableRecord model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
                BlockTableRecord paper = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
                blocks.Add(model);
                blocks.Add(paper);
                Layout modelLayout = new Layout { LayoutName = "Model", TabOrder = 0, ModelType = true, BlockTableRecordId = model.ObjectId };
                // Only one paper-space layout is made, while a new drawing from AutoCAD's
                // acadiso.dwt has both Layout1 and Layout2.
                Layout sheet = new Layout { LayoutName = "Layout1", TabOrder = 1, BlockTableRecordId = paper.ObjectId, PlotPaperSize = new Point2d(297, 210), CanonicalMediaName = "ISO_A4_(297.00_x_210.00_MM)" };
                model.LayoutId = layouts.SetAt("Model", modelLayout);
                paper.LayoutId = layouts.SetAt("Layout1", sheet);
                // The sheet's overall viewport, the size of the paper.
                paper.AppendEntity(new Viewport { CenterPoint = new Point3d(148.5, 105, 0), Width = 297, Height = 210, Number = 1 });

                // One block with an attribute, as a template may bring along.
                BlockTableRecord marker = new BlockTableRecord { Name = "Marker" };
                blocks.Add(marker);
                marker.AppendEntity(new Circle(Point3d.Origin, Vector3d.ZAxis, 250));
                marker.AppendEntity(new AttributeDefinition { Tag = "LABEL", Prompt = "Label", TextString = "A", Height = 250, Position = new Point3d(-75, -125, 0) });
                transaction.Commit();
            }

            Application.DocumentManager.Add(database, name);
            LayoutManager.Current.CurrentLayout = "Model";
        }
    }
}
