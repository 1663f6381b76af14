/*
 * Serializable base holding the integer id, source id and destination id of a command, with plain
 * get and set and no checks.
 */
namespace SharedLib.Commands
{
	using System;

    [Serializable]
    public class CommandBase
    {
        private int id;
        private int sourceID;
        private int destinationID;

        public CommandBase()
		{
        }

        public int SourceID
        {
            get { return sourceID; }
            set { sourceID = value; }
        }

        public int DestinationID
        {
            get { return destinationID; }
            set { destinationID = value; }
        }

        public int Id
        {
            get { return id; }
            set { id = value; }
        }
    }
}
