// Stand-in for AutoCAD's Application.SetSystemVariable (not the real AutoCAD API): sets a session
// variable such as BLOCKEDITOR or REFEDITNAME, as AutoCAD does when an editor opens; a drawing's
// header values (INSUNITS and the like) are set on its Database.
namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static void SetSystemVariable(string name, object value)
        {
            lock (Variables)
            {
                Variables[name] = value;
            }
        }
    }
}
