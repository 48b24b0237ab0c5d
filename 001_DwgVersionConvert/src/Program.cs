/*
 * Reads the DWG file named by the first argument and saves it in the current DWG format to the
 * path in the second, inside a runtime that is initialized first and terminated after the database
 * is disposed.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace DwgVersionConvert
{
  class Program
  {
    static int Main(string[] args)
    {
      // Stays -1 unless the save completes, so fewer than two arguments or any caught exception
      // also return -1.
      int retcode = -1;

      if (2 <= args.Length)
      {
        try
        {
          // IMPORTANT: Initialize the Runtime System.
          RuntimeSystem.Initialize(new MyHostApplicationServices(), 1033);

          try
          {
            using (var db = new Database(false, false))
            {
              db.ReadDwgFile(args[0], FileOpenMode.OpenForReadAndAllShare, true, null);
              db.SaveAs(args[1], DwgVersion.Current);
              retcode = 0;
            }
          }
          finally
          {
            // IMPORTANT: Clean up the Runtime System.
            RuntimeSystem.Terminate();
          }
        }
        catch (System.Exception e)
        {
          System.Console.Error.WriteLine(e.Message);
        }
      }

      return retcode;
    }
  }
}
