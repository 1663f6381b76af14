namespace SharedLib.Dispatcher
{
    using System;
    using System.IO;
    using SharedLib.Commands;
    using TransformLib;

    /// <summary>
    /// The wire form of a command, the same on both ends of a connection: one array of the routing ids,
    /// the request id, the kind, the states and the parameters, written by Transformation (MessagePack
    /// with type names), so parameters come back as the types they were sent as, an operation code as
    /// its enum. The parameters are written apart (a byte array in the array), so a command whose
    /// parameters cannot be read can still be answered. One frame of the connection carries one command.
    /// </summary>
    public static class CommandSerializer
    {
        private const int FIELD_COUNT = 10;

        public static byte[] Serialize(IDispatcherCommand command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            return Transformation.Serialize(new object[]
            {
                command.Id,
                command.SourceID,
                command.DestinationID,
                command.RequestID,
                (int)command.Type,
                (int)command.RequestType,
                (int)command.State,
                (int)command.ResponseStates,
                (int)command.OperationState,
                Transformation.Serialize(command.Params),
            });
        }

        /// <summary>
        /// Reads a command from a received frame; the command belongs to the dispatcher that received it.
        /// Parameters that cannot be read are left null and their error is given in paramsError.
        /// </summary>
        public static Command Deserialize(IMessageDispatcher dispatcher, byte[] buffer, int offset, int count, out Exception paramsError)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            if (Transformation.DeSerialize<object>(buffer.AsSpan(offset, count).ToArray()) is not object[] fields
                || fields.Length != FIELD_COUNT)
                throw new InvalidDataException("The frame does not hold a command.");

            for (int i = 0; i < FIELD_COUNT - 1; i++)
            {
                if (fields[i] is not int)
                    throw new InvalidDataException("The frame does not hold a command.");
            }

            object parameters = null;
            paramsError = null;
            try
            {
                parameters = Transformation.DeSerialize<object>((byte[])fields[9]);
            }
            catch (Exception ex)
            {
                paramsError = ex;
            }

            return new Command(dispatcher)
            {
                Id = (int)fields[0],
                SourceID = (int)fields[1],
                DestinationID = (int)fields[2],
                RequestID = (int)fields[3],
                Type = (CommandType)(int)fields[4],
                RequestType = (RequestsType)(int)fields[5],
                State = (CommandStates)(int)fields[6],
                ResponseStates = (CommandStates)(int)fields[7],
                OperationState = (OperationState)(int)fields[8],
                Params = parameters,
            };
        }
    }
}
