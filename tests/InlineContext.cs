using System.Threading;

namespace InGame.Tests
{
    /// <summary>
    /// Runs each post at once on the posting thread, so posts keep their order: the host's events
    /// run before its listener answers the service, and WebClient's progress before its result.
    /// </summary>
    internal class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            d(state);
        }
    }
}
