/*
 * Root of all requests. Subclasses implement Execute, while Update and UpdateFromClientData
 * default to no-ops. IsExecuted starts false, and a request needs login unless it overrides
 * AllowExecutionWithoutLogin. App gives access to the MainApp singleton.
 */
namespace Autodesk.AutoCAD.ButterflyExt
{
    public abstract class BaseRequest : IAutocadRequest
    {
        public BaseRequest()
        {
            IsExecuted = false;
        }

        public abstract void Execute();

        public virtual void Update()
        {
        }

        public virtual void UpdateFromClientData() { }
        public MainApp App
        {
            get
            {
                return MainApp.Instance;
            }
        }

        public bool IsExecuted
        {
            get;
            set;
        }

        public virtual bool AllowExecutionWithoutLogin
        {
            get
            {
                return false;
            }
        }
    }
}
