/*
 * Asks the server to create a reference folder named after the drawing's file name. On success it
 * stores the returned folder id on the drawing and raises folderCreatedEvent with the drawing,
 * folder id and user.
 */
using System;

namespace Autodesk.AutoCAD.ButterflyExt
{
    using Autodesk.AutoCAD.DatabaseServices;

    public class CreateReferenceFolderCommand : BaseCommand
    {
        public event EventHandler<FolderCreatedEventArgs> folderCreatedEvent;
        protected DrawingEntry drawing;


        public CreateReferenceFolderCommand(DrawingEntry drawing, CommService communicationSrevice, int userId)
            : base(communicationSrevice, userId)
        {
            this.drawing = drawing;
        }

        public override bool execute()
        {
            // Starts at 0 and is filled by the server call through ref.
            int folderId = 0;
            try
            {
                bool result = communicationSrevice.createReferenceFolder(drawing.FileName, ref folderId);
                if (result)
                {
                    drawing.RefFolderId = folderId;
                    // The event is raised only on success; a failed or throwing call returns false
                    // without notifying anyone.
                    folderCreatedEvent(this, new FolderCreatedEventArgs(drawing, folderId, userId));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.log(ex, true);
            }
            return false;
        }

    }
}
