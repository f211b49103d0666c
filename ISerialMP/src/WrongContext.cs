/*
 * SynchronizationContext subclass whose Post, Send and Wait overrides only call the base class, so
 * it behaves like the default context; the constructor keeps a message that defaults to "No
 * sender".
 */
namespace ISerialMP
{
    public class WrongContext : System.Threading.SynchronizationContext
    {
        private string message;
        public WrongContext(string message_ = "No sender")
        {
            message = message_;
        }

        /// <summary>
        /// The base Post queues the callback on the thread pool, while the base Send runs it
        /// synchronously on the calling thread.
        /// </summary>
        public override void Post(System.Threading.SendOrPostCallback d, object? state)
        {
            base.Post(d, state);
        }

        public override void Send(System.Threading.SendOrPostCallback d, object? state)
        {
            base.Send(d, state);
        }

        public override int Wait(nint[] waitHandles, bool waitAll, int millisecondsTimeout)
        {
            return base.Wait(waitHandles, waitAll, millisecondsTimeout);
        }
    }
}
