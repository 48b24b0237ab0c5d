using System;

namespace Autodesk.AutoCAD.ButterflyExt.Interfaces
{
    public interface IDrawingEntry
    {

        event DrawingEntrySaveEventHandler drawingSavedEvent;

        event EventHandler<XrefSaveEventArgs> xrefSavedEvent;

        event EventHandler<DependenciesDrawingArgs> dependenciesAdded;

        void close();
    }
}

namespace Autodesk.AutoCAD.ButterflyExt
{
    public interface IAutocadRequest
    {
        void Update();

        void UpdateFromClientData();

        /// <summary>
        /// At some cases a request shouldn't be executed twice (I.E Import drawing request)
        /// So these events should be blocked
        /// </summary>
        void Execute();

        bool IsExecuted
        {
            get;
            set;
        }

        bool AllowExecutionWithoutLogin
        {
            get;
        }
    }
}
