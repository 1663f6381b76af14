/*
 * Base for test commands: subclasses list command descriptors and execute a context; FirstFound
 * returns the first item, or default when empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.Net.NetworkInformation;

namespace ServerService
{
    public abstract partial class AbstractCommandTest
    {
        protected T FirstFound<T>(IEnumerable<T> enumerable)
        {
            return enumerable.FirstOrDefault();
        }

        public abstract IEnumerable<CommandInfo> GetCommands();

        public abstract object Execute(ExecutionContextInfo info);
    }
}
