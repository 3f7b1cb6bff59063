using System.Threading;

namespace AccountConfigLib
{
    /// <summary>
    /// A request the controller waits on until the page's answer is delivered.
    /// </summary>
    public interface IAccountConfigRequestContext
    {
        string Response { get; set; }

        void WaitForResponse();

        void GotResponse();
    }

    public class AccountConfigRequestContext : IAccountConfigRequestContext
    {
        private readonly ManualResetEventSlim responseReceived;

        /// <summary>
        /// With blocking true, WaitForResponse blocks until GotResponse is called; with false it
        /// returns at once.
        /// </summary>
        public AccountConfigRequestContext(bool blocking)
        {
            responseReceived = new ManualResetEventSlim(!blocking);
        }

        public string Response { get; set; }

        public void WaitForResponse()
        {
            responseReceived.Wait();
        }

        /// <summary>
        /// Set Response first; the waiting thread reads it once released.
        /// </summary>
        public void GotResponse()
        {
            responseReceived.Set();
        }
    }
}
