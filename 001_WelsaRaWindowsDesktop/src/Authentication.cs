/*
 * Queues authentication items for processing; an argument that is not an AuthenticationItem
 * reaches the queue as null through the as cast.
 */
using WelsaRa.Queue;
using WelsaRa.Model;

namespace WelsaRa.WindowsDesktop
{
    public class Authentication
    {
        private AuthenticationRequestQueue m_authenticationQueue = new AuthenticationRequestQueue();

        public void Authenticate(object authItem)
        {
            m_authenticationQueue.AddMessage(authItem as AuthenticationItem);
        }
    }
}
