/*
 * When deserialized, the formatter replaces this object with a new IPAddress built from zero.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Policy;

namespace SharedLib
{
    [Serializable]
    public class IPObject : IObjectReference
    {

        public object GetRealObject(StreamingContext context)
        {
            return new IPAddress(0);
        }
    }
}
