// Stand-in for AutoCAD's copying of an insert (not the real AutoCAD API): as in AutoCAD, a copy of
// a block reference holds none of the original's attributes until attributes are appended to it.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class BlockReference
    {
        public override object Clone()
        {
            BlockReference copy = (BlockReference)base.Clone();
            copy.attributes = new System.Collections.Generic.List<ObjectId>();
            return copy;
        }
    }
}
