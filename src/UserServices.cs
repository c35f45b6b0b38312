/*
 * Turns the login exchange into a single awaited call. LoginUser sends credentials through the
 * shared SocketClient and then waits, up to a timeout, for the reader's login-response event,
 * which the constructor subscribes to and Dispose unsubscribes from. The handler stores the parsed
 * response, records the server's version on the reader and completes the task source that
 * LoginUser is awaiting.
 */
using System;
using System.Threading.Tasks;

namespace DalreZa.Common
{
	using Entities;
	using Newtonsoft.Json;
	using Serilog;
    using System.IO;

    public class UserServices : IDisposable
    {
        private SocketClient _socketClient = SocketClient.Instance;
        private LoginAuthResponse _loginResponse;
        /// <summary>
        /// Replaced on every LoginUser call, so a response completes only the waiter of the most
        /// recent call.
        /// </summary>
        private TaskCompletionSource<LoginAuthResponse> tcs;
        private bool _disposed;

        public UserServices()
        {
            _socketClient.CCSStreamReader.ClientLoginResponseEvent += SocketClientOnClientLoginResponseEvent;
        }


        public async Task<LoginAuthResponse> LoginUser(CCS ccs, string uName, string pWord)
        {
            return await LoginUser(ccs, uName, pWord, TimeSpan.FromSeconds(3.0));
        }

        public async Task<LoginAuthResponse> LoginUser(CCS ccs, string uName, string pWord, TimeSpan timeout)
        {
            // The machine id comes from Helper.GetMacAddress and the version from the shared
            // client's ClientVersion.
            return await LoginUser(new LoginAuth()
            {
                machineId = Helper.GetMacAddress(),
                username = uName,
                password = pWord,
                version = _socketClient.ClientVersion
            }, timeout);
        }

        public async Task<LoginAuthResponse> LoginUser(LoginAuth loginAuth)
        {
            return await LoginUser(loginAuth, TimeSpan.FromSeconds(3.0));
        }

        /// <summary>
        /// Login user to the connected CCS using the supplied login details.
        /// </summary>
        /// <param name="loginAuth">Login details of the user.</param>
        /// <param name="timeout">Time to wait for the CCS to respond.</param>
        /// <returns>Authentication response.</returns>
        public async Task<LoginAuthResponse> LoginUser(LoginAuth loginAuth, TimeSpan timeout)
        {
            // Created before sending so that even a very fast response finds a waiter to complete.
            tcs = new TaskCompletionSource<LoginAuthResponse>();

            await _socketClient.Login(loginAuth);
            // Wait for either the response or the timeout to expire, whichever comes first.
            await Task.WhenAny(tcs.Task, Task.Delay(timeout));

            // Still incomplete means the delay finished first. The returned value is the response
            // that completed this call's task.
            if (!tcs.Task.IsCompleted)
            {
                throw new IOException("Timeout waiting for CCS to respond.");
            }

            return tcs.Task.Result;
        }

        private void SocketClientOnClientLoginResponseEvent(Object sender, InboundMessage message)
        {
            // SocketClient's own handler also receives this event and clears its token when the
            // status is false.
            _loginResponse = JsonConvert.DeserializeObject<LoginAuthResponse>(message.PayloadContent);
            Log.Information("CCS reports version: " + _loginResponse.ccsversion);
            _socketClient.CCSStreamReader.CCSVersionConnected = _loginResponse.ccsversion;
            // Let awaiting Task that we got a response.
            tcs?.TrySetResult(_loginResponse);
        }

        #region IDisposable

        /// <summary>
        /// Unhooks the shared reader's event so it no longer calls this instance or keeps it
        /// reachable.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _socketClient.CCSStreamReader.ClientLoginResponseEvent -= SocketClientOnClientLoginResponseEvent;
                }

                _disposed = true;
            }
        }

        #endregion
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);  // Suppress finalization
        }
    }
}
