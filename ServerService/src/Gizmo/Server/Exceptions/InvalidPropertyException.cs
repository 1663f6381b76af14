namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// A property of the request does not meet a rule; PropertyName names it.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.InvalidPropertyException)]
    public class InvalidPropertyException : Exception
    {
        public InvalidPropertyException(string propertyName, string message) : base(message)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }
}
