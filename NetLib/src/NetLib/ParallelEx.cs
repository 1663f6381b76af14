using System;
using System.Linq;
using System.Threading.Tasks;

namespace NetLib
{
    public static class ParallelEx
    {
        /// <summary>
        /// Invokes every handler of the event in parallel and waits for all of them. Handler failures are thrown together as an <see cref="AggregateException"/>.
        /// </summary>
        public static void ParallelInvoke<T>(object sender, EventHandler<T> handler, T args)
        {
            if (handler == null)
                return;

            var actions = handler.GetInvocationList()
                .Cast<EventHandler<T>>()
                .Select(listener => new Action(() => listener(sender, args)))
                .ToArray();

            Parallel.Invoke(actions);
        }
    }
}
