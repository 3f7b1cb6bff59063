using System;
using System.Linq;
using System.Threading.Tasks;
using AccountConfigLib;
using Dazzle.Logger;
using Dazzle.Model;
using Newtonsoft.Json;
using Shared;
using UtilityDotNet;

namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Joins the pipe client to the module: connects to SRA in the background, answers its
    /// GetStoreInformation requests and announces the host events that end a store's or the app's life.
    /// </summary>
    public class SessionRecordingLink
    {
        private static readonly CWAHelper cwaHelper = new CWAHelper();
        private readonly SessionRecordingPipeClient pipeClient = new SessionRecordingPipeClient();
        private Task<bool> connectTask;

        /// <summary>
        /// Returns at once; the connect (up to 5 s) runs in the background. With no agent it times out
        /// and is logged, and the link stays idle.
        /// </summary>
        public static SessionRecordingLink Start()
        {
            var link = new SessionRecordingLink();
            link.pipeClient.MessageReceivedEvent += link.OnMessageReceived;
            EventManager.Register("Exit", (s, e) => link.SendExit(ActivityType.Exit, null));
            EventManager.Register("ResetOrUninstall", (s, e) => link.SendExit(ActivityType.ResetOrUninstall, null));
            EventManager.Register("StoreDeletion", (s, e) => link.SendExit(ActivityType.StoreRemoval, (e as StoreDeletionEventArgs)?.storeUrl));
            link.connectTask = Task.Run(() => link.pipeClient.ConnectToPipe());
            return link;
        }

        /// <summary>
        /// Final: host events no longer reach SRA, which would otherwise connect the client again.
        /// </summary>
        public void Stop()
        {
            connectTask = Task.FromResult(false);
            pipeClient.Stop();
        }

        private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // An exception here would end the client's reader loop, so every failure stays here.
            try
            {
                var message = JsonConvert.DeserializeObject<SraToCwaStoreInfoMsg>(e.Message);
                Tracer.SessionRecording.Trace($"Msg {message?.MessageId} received from SRA.");
                if (message?.MessageId == SraToCwaMessages.GetStoreInformation)
                {
                    SendStoreInformation(message.CorrelationId, message.StoreUrl);
                }
            }
            catch (Exception ex)
            {
                Tracer.SessionRecording.Error($"Exception occurred while handling msg from SRA: {ex}.");
            }
        }

        private void SendStoreInformation(string correlationId, string storeUrl)
        {
            var providers = GlobalState.Instance.Providers;
            IProvider provider = providers.FirstOrDefault(p => string.Equals(p.ConfigURL?.TrimEnd('/'), storeUrl?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            StoreInfo storeInfo = cwaHelper.GetStoreInfoForServiceRecordId(provider?.ServiceRecordId);
            if (storeInfo == null)
            {
                Tracer.SessionRecording.Error($"Store {storeUrl} asked for by SRA is not in the store list.");
                return;
            }

            var loginInfo = new LoginInfo()
            {
                configUrl = storeInfo.configUrl,
                authDomain = storeInfo.authDomain,
                userSid = provider.GetUserInfo()?.UserSID ?? string.Empty,
                serviceRecordId = storeInfo.serviceRecordId
            };
            string transactionId = Guid.NewGuid().ToString();
            CwaToSraStoreInfoBasePayload payload;
            if (AuthHelper.IsOnPremStore(provider))
            {
                AuthInfoOnPrem authInfo = AuthHelper.GetAuthInfoForOnPremUsingSraEndpoint(providers, loginInfo, storeInfo, transactionId);
                payload = new CwaToSraStoreInfoPayload()
                {
                    StoreType = AccountType.OnPremise,
                    SrSecondaryDSAuthToken = authInfo.SecondaryToken,
                    GatewayUrl = authInfo.GatewayUrl,
                    NgsCookie = authInfo.NgsCookie,
                    ReachabilityMode = authInfo.NetworkType,
                    SrPolicyUrl = storeInfo.SessionRecordingPolicy
                };
            }
            else
            {
                AuthInfoCloud authInfo = AuthHelper.GetAuthInfoForCloudUsingSraEndpoint(providers, loginInfo, storeInfo, transactionId);
                payload = new CwaToSraCloudStoreInfoPayload()
                {
                    StoreType = AccountType.Cloud,
                    SrSecondaryDSAuthToken = authInfo.SecondaryToken,
                    SrCloudEndpoints = authInfo.CustomerEndpoints,
                    ServiceEnabled = authInfo.ServiceEnabled
                };
            }
            payload.Username = loginInfo.userSid;
            payload.CustomerId = storeInfo.customerId;
            Write(CwaToSraMessages.StoreInformation, correlationId, storeUrl, payload);
        }

        private void SendExit(ActivityType activityType, string storeUrl)
        {
            // Waits only while the startup connect is still running; once it has failed, a host
            // event does not wait for another connect.
            if (!connectTask.Result)
            {
                Tracer.SessionRecording.Trace($"CWA not connected to SRA, {activityType} not sent.");
                return;
            }
            Write(CwaToSraMessages.Exit, null, storeUrl, new CwaToSraExitMsg() { ActivityType = activityType, Reason = activityType.ToString() });
        }

        private void Write<T>(CwaToSraMessages messageId, string correlationId, string storeUrl, T payload)
        {
            var message = new CwaToSraMsg<T>() { MessageId = messageId, CorrelationId = correlationId, StoreUrl = storeUrl, Payload = payload };
            pipeClient.WriteToPipe(JsonConvert.SerializeObject(message));
        }
    }
}
