using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.AutoCAD.ButterflyExt
{
    /// <summary>
    /// One order of the server, as the polling response carries it: its id, the method name and
    /// the method's arguments.
    /// </summary>
    public class InvocationRequest
    {
        private long id;
        private string methodName;
        private List<string> arguments;

        public InvocationRequest()
        {
            arguments = new List<string>();
        }

        public long Id
        {
            get { return id; }
        }

        public string MethodName
        {
            get { return methodName; }
        }

        public IList<string> Arguments
        {
            get { return arguments; }
        }

        /// <summary>
        /// Reads the id, the method name, the number of arguments and then each argument.
        /// </summary>
        public void ReadExternal(BinaryReader reader)
        {
            id = reader.ReadInt64();
            methodName = reader.ReadString();
            int numArguments = reader.ReadInt32();
            arguments.Clear();
            for (int i = 0; i < numArguments; i++)
            {
                arguments.Add(reader.ReadString());
            }
        }
    }
}
