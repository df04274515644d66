/*
 * Binds the shared queue base to AuthenticationItem messages under one fixed queue name.
 */
using WelsaRa.Common.SQS;
using WelsaRa.Model;

namespace WelsaRa.Queue
{
    public class AuthenticationRequestQueue : WelsaRaQueue<AuthenticationItem>
    {
        public AuthenticationRequestQueue() : base("wmAuthenticationRequest") { }
    }
}
