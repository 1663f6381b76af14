/*
 * Declares an empty class with no members or behaviour.
 */
using System.Net.Http;

namespace ServerService
{
    public class HostInitiator
    {
    }
}
