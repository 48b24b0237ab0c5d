namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// Contains information regarding a function invocation that was received
    /// </summary>
    public class ClientInvocationRecievedEventArgs
    {
        private string functionName;
        private string args;

        /// <summary>
        /// Constructs an instance of ClientInvocationRecievedEventArgs
        /// </summary>
        /// <param name="functionName">Name of the function to execute</param>
        /// <param name="args">The arguments to pass into the function</param>
        public ClientInvocationRecievedEventArgs(string functionName, string args)
        {
            this.functionName = functionName;
            this.args = args;
        }

        /// <summary>
        /// Name of the function to execute
        /// </summary>
        public string FunctionName
        {
            get { return functionName; }
        }

        /// <summary>
        /// The arguments to pass into the function
        /// </summary>
        public string Args
        {
            get { return args; }
        }
    }
}
