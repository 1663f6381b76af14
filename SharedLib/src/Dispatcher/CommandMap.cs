/*
 * Immutable pairing of a command's id, source and destination with a local command id and local
 * source id. The private setters fix all values at construction.
 */
namespace SharedLib.Dispatcher
{
    public sealed class CommandMap
    {
        /// <summary>
        /// Parameters map in order to CommandId, CommandSourceId, CommandDestinationId,
        /// LocalCommandId and LocalCommandSourceId.
        /// </summary>
        public CommandMap(int rcId, int rcsId, int rcdId, int lcId, int lcsId)
        {
            CommandId = rcId;
            CommandSourceId = rcsId;
            CommandDestinationId = rcdId;
            LocalCommandId = lcId;
            LocalCommandSourceId = lcsId;
        }

        public int CommandId { get; private set; }

        public int CommandSourceId { get; private set; }

        public int CommandDestinationId { get; private set; }

        public int LocalCommandId { get; private set; }

        public int LocalCommandSourceId { get; private set; }
    }
}
