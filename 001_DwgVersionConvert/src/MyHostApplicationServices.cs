/*
 * Host services for the runtime that resolve every file lookup to the given name, unchanged.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace DwgVersionConvert
{
  public class MyHostApplicationServices : HostApplicationServices
  {
    public override string FindFile(string fileName, Database database, FindFileHint hint) 
    {
      return fileName;
    }
  }
}
