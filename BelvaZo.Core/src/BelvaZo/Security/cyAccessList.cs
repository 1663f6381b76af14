using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SharedLib.Dispatcher;

namespace BelvaZo.Security
{
    /// <summary>
    /// Who may use a share and how: the access it grants, and the dispatchers (connections) it
    /// is limited to. An empty list, or AllowAny, lets every dispatcher in.
    /// </summary>
    public class cyAccessList : Collection<IMessageDispatcher>
    {
        public FileAccess Access { get; set; }

        public bool AllowAny { get; set; }

        public bool HasValidDispatchers => this.Any(dispatcher => dispatcher.IsValid);

        public bool IsAllowed(IMessageDispatcher dispatcher, FileAccess access)
        {
            return (Access & access) == access && (AllowAny || Count == 0 || Contains(dispatcher));
        }
    }

    public class VerifyAccessEventArgs : EventArgs
    {
        public VerifyAccessEventArgs(string path, FileAccess access, IMessageDispatcher dispatcher, bool sucess)
        {
            Path = path;
            Access = access;
            Dispatcher = dispatcher;
            Sucess = sucess;
            TimeStamp = DateTime.Now;
        }

        public string Path { get; }

        public FileAccess Access { get; }

        public IMessageDispatcher Dispatcher { get; }

        public bool Sucess { get; }

        public DateTime TimeStamp { get; }
    }
}
