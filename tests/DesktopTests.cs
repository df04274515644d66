using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WelsaRa.Common;
using WelsaRa.Common.Enums;
using WelsaRa.Common.Interfaces;
using WelsaRa.Model;
using WelsaRa.Queue;
using WelsaRa.WindowsDesktop;
using Xunit;

namespace WelsaRa.Tests
{
    /// <summary>
    /// MessageManager and WindowManager joined as WindowsDesktopClient joins them; the test plays the
    /// service on the other side of the queues.
    /// </summary>
    public class DesktopTests : TestSetup
    {
        /// <summary>
        /// Keeps only messageManager notifications, in arrival order. The queue is concurrent
        /// because the managers notify from their own threads while the test reads.
        /// </summary>
        public class Recorder : IObserver
        {
            public readonly ConcurrentQueue<MessageManagerEvent> Events = new ConcurrentQueue<MessageManagerEvent>();

            public void Notify(ObservableTypes observableType, object anObject)
            {
                if (observableType == ObservableTypes.messageManager)
                {
                    Events.Enqueue(anObject as MessageManagerEvent);
                }
            }

            /// <summary>
            /// Returns the first recorded event of the type, not the newest, so a type seen earlier
            /// in the test satisfies it at once.
            /// </summary>
            public MessageManagerEvent WaitFor(MessageManagerNotificationType type)
            {
                return Until(() => Events.FirstOrDefault(e => e.NotificationType == type));
            }
        }

        public class Client : IDisposable
        {
            public MessageManager Messages;
            public WindowManager Windows;
            public Recorder Observer = new Recorder();
            public string FacebookID = Unique("fb");
            public string SessionToken = Unique("session");
            public DeviceControlQueue DeviceControl;

            /// <summary>
            /// Each manager registers the recorder and the other manager, so notifications pass
            /// both ways. Messages has all its observers before it starts.
            /// </summary>
            public Client()
            {
                Messages = new MessageManager();
                Windows = new WindowManager();
                Messages.Register(Observer);
                Messages.Register(Windows);
                Messages.Start();
                Windows.Register(Observer);
                Windows.Register(Messages);
                Windows.Start();
            }

            /// <summary>
            /// Stopping after sign-in sends a logoff request (see StoppingAfterSignInSignsOff), so
            /// tests that read that request call this themselves.
            /// </summary>
            public void Dispose()
            {
                Messages.Stop();
                Windows.Stop();
                Windows.CloseWindows();
            }
        }

        /// <summary>
        /// Polls every 100 ms until get returns non-null; with the default 20 s that is at most
        /// about 200 calls. get must tolerate repeated calls, and a boolean check must return an
        /// object or null. A timeout fails the test at Assert.NotNull.
        /// </summary>
        internal static T Until<T>(Func<T> get, int seconds = 20) where T : class
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            T value;
            while ((value = get()) == null && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.NotNull(value);
            return value;
        }

        /// <summary>
        /// One per-user file that the client reads at start and writes its device name back to, so
        /// tests that write it overwrite each other's profile.
        /// </summary>
        internal static string ProfilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaRa", "welsara.device.cfg"); }
        }

        internal static void WriteProfile(string deviceName, string iTunesPath)
        {
            // An empty DeviceName makes the client register as a new device first; "sig-1" comes
            // back as the request's DeviceSignature.
            DeviceProfileItem profile = new DeviceProfileItem { DeviceName = deviceName, DeviceSignature = "sig-1", iTunesPath = new WelsaRaString(iTunesPath) };
            // Encrypted with the user name and domain as pass phrase and salt, so ReadProfile must
            // pass the same pair.
            Assert.True(new WelsaRaFileOperations<DeviceProfileItem>().WriteToFile(profile, ProfilePath, Environment.UserName, Environment.UserDomainName));
        }

        internal static DeviceProfileItem ReadProfile()
        {
            return new WelsaRaFileOperations<DeviceProfileItem>().ReadFromFile(ProfilePath, Environment.UserName, Environment.UserDomainName);
        }

        /// <summary>The next authentication request from this client; requests of earlier clients are dropped.</summary>
        internal static AuthenticationItem NextRequest(Client client)
        {
            // Every message read is deleted, matching or not, so only the first match of a batch
            // is kept. Until repeats the read until one matches.
            AuthenticationRequestQueue queue = new AuthenticationRequestQueue();
            return Until(() =>
            {
                AuthenticationItem found = null;
                foreach (AuthenticationItem request in queue.GetMessages())
                {
                    queue.DeleteMessage(request);
                    if (request.FacebookID == client.FacebookID && found == null)
                    {
                        found = request;
                    }
                }
                return found;
            });
        }

        internal static void Respond(AuthenticationItem request, AuthenticationResponseItem response)
        {
            // The client matches a response to its request by the request's Name and
            // authentication type; the response goes to the queue the request named.
            response.RequestedMessageID = request.Name;
            response.ClientAuthenticationType = request.ClientAuthenticationType;
            Assert.True(new AuthenticationResponseQueue(request.AuthenticationResponseQueueName).AddMessage(response));
        }

        /// <summary>A client of a known device, signed in with its device control queue.</summary>
        internal static Client SignedIn(string iTunesPath)
        {
            // A known device name means the client sends a plain login without registering.
            WriteProfile("dev-1", iTunesPath);
            Client client = new Client();
            client.Messages.Authenticate(client.FacebookID, "token-1", YesNo.no);
            string controlName = Unique("deviceControl-");
            // The queue is opened here, before the response hands its name to the client.
            client.DeviceControl = new DeviceControlQueue(controlName);
            Respond(NextRequest(client), new AuthenticationResponseItem { AuthenticationResponseType = AuthenticationResponseType.authOK, SessionToken = client.SessionToken, DeviceControlQueueName = controlName });
            // After this the client holds SessionToken and accepts control messages stamped with
            // it.
            client.Observer.WaitFor(MessageManagerNotificationType.authenticationResponse);
            return client;
        }

        private static string Library()
        {
            return PlaylistAndQueueTests.WriteLibrary(PlaylistAndQueueTests.NewFolder());
        }

        [Fact]
        public void NewDeviceRegistersThenSignsIn()
        {
            WriteProfile(string.Empty, Library());
            using (Client client = new Client())
            {
                client.Messages.Authenticate(client.FacebookID, "token-1", YesNo.no);

                AuthenticationItem register = NextRequest(client);
                Assert.Equal(ClientAuthenticationType.newDevice, register.ClientAuthenticationType);
                Assert.Equal("sig-1", register.DeviceSignature);
                Assert.Equal(DevicePlatform.desktop, register.DevicePlatform);
                Assert.Equal(DeviceOS.windows, register.DeviceOS);
                Assert.Equal("token-1", register.AccessToken);
                // The register reply carries only the new DeviceID; the client logs in with it
                // next and stores it in the profile.
                Respond(register, new AuthenticationResponseItem { AuthenticationResponseType = AuthenticationResponseType.authOK, DeviceID = "dev-9" });

                AuthenticationItem login = NextRequest(client);
                Assert.Equal(ClientAuthenticationType.login, login.ClientAuthenticationType);
                Assert.Equal("dev-9", login.DeviceID);
                // The same address Utility.GetExternalIP returns under TestSetup.
                Assert.Equal("127.0.0.1", login.IPAddress);
                Assert.Equal("dev-9", ReadProfile().DeviceName);

                string controlName = Unique("deviceControl-");
                Respond(login, new AuthenticationResponseItem { AuthenticationResponseType = AuthenticationResponseType.authOK, SessionToken = client.SessionToken, DeviceControlQueueName = controlName });
                AuthenticationResponseItem signedIn = client.Observer.WaitFor(MessageManagerNotificationType.authenticationResponse).ManagerEvent as AuthenticationResponseItem;
                Assert.Equal(client.SessionToken, signedIn.SessionToken);
                // The login response did not carry a DeviceID; the client adds it to the event.
                Assert.Equal("dev-9", signedIn.DeviceID);
            }
        }

        [Fact]
        public void FailedSignInOpensSignUpWindowThatSignsUp()
        {
            WriteProfile("dev-2", Library());
            using (Client client = new Client())
            {
                client.Messages.Authenticate(client.FacebookID, "old-token", YesNo.no);
                // requestFailed opens NewSubscriberWindow instead of retrying.
                Respond(NextRequest(client), new AuthenticationResponseItem { AuthenticationResponseType = AuthenticationResponseType.requestFailed });

                Form window = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "NewSubscriberWindow"));
                // The form belongs to the window manager's UI thread, so its controls are changed
                // through Invoke.
                window.Invoke(new Action(() =>
                {
                    window.Controls["facebookID"].Text = client.FacebookID;
                    window.Controls["accessToken"].Text = "new-token";
                    ((Button)window.Controls["signUp"]).PerformClick();
                }));

                AuthenticationItem signUp = NextRequest(client);
                // Signing up from the window sends a login, not newDevice, with the new token and
                // the device from the profile.
                Assert.Equal(ClientAuthenticationType.login, signUp.ClientAuthenticationType);
                Assert.Equal("new-token", signUp.AccessToken);
                Assert.Equal("dev-2", signUp.DeviceID);
            }
        }

        [Fact]
        public void StoppingAfterSignInSignsOff()
        {
            Client client = SignedIn(Library());
            // Disposed by hand because the logoff request is read after the client stops.
            client.Dispose();

            AuthenticationItem logoff = NextRequest(client);
            Assert.Equal(ClientAuthenticationType.logoff, logoff.ClientAuthenticationType);
            Assert.Equal(client.SessionToken, logoff.SessionToken);
            Assert.Equal("dev-1", logoff.DeviceID);
        }

        [Fact]
        public void ControlMessageOfAnotherSessionIsDroppedUnhandled()
        {
            using (Client client = SignedIn(Library()))
            {
                Dictionary<QueueType, string> foreign = new Dictionary<QueueType, string> { { QueueType.serverRequest, Unique("r") }, { QueueType.serverResponse, Unique("s") }, { QueueType.iTunesUpdate, Unique("u") } };
                ServerResponseQueue foreignResponses = new ServerResponseQueue(foreign[QueueType.serverResponse]);
                // The foreign message goes first, so once the own answer appears the foreign one
                // has been read. Its empty response queue then shows it was dropped.
                client.DeviceControl.AddMessage(new DeviceControlItem { SessionToken = "someone-else", ControlMessageType = ControlMessageType.queueNames, QueueNames = foreign, TransactionID = "t-0" });

                Dictionary<QueueType, string> own = new Dictionary<QueueType, string> { { QueueType.serverRequest, Unique("r") }, { QueueType.serverResponse, Unique("s") }, { QueueType.iTunesUpdate, Unique("u") } };
                ServerResponseQueue responses = new ServerResponseQueue(own[QueueType.serverResponse]);
                client.DeviceControl.AddMessage(new DeviceControlItem { SessionToken = client.SessionToken, ControlMessageType = ControlMessageType.queueNames, QueueNames = own, TransactionID = "t-1" });

                Assert.Equal("t-1", Until(() => responses.GetMessages().FirstOrDefault()).TransactionID);
                Assert.Empty(foreignResponses.GetMessages());
            }
        }
    }
}
