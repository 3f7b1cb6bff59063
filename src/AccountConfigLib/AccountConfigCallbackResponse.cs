using System.Collections.Generic;

namespace AccountConfigLib
{
    /// <summary>
    /// The envelope of every answer sent to the page: a status and a payload. Enums are written as
    /// numbers (no string converter), so the page reads status 0 as success.
    /// </summary>
    public class AccountConfigCallbackResponse
    {
        public ResponseStatusEnum status { get; set; }

        /// <summary>
        /// The payload object itself (not its JSON text), so callers can read its members, e.g.
        /// payload.isValid.
        /// </summary>
        public dynamic payload { get; set; }

        public static AccountConfigCallbackResponse GenerateSuccessCallbackPayload(object payload)
        {
            return new AccountConfigCallbackResponse
            {
                status = ResponseStatusEnum.Success,
                payload = payload
            };
        }

        /// <summary>
        /// The failure payload has the shape the page uses for its own failures:
        /// {errorCode, errorDescription, payload}.
        /// </summary>
        public static AccountConfigCallbackResponse GenerateFailureCallbackPayload(int errorCode, string errorDescription, string payload)
        {
            return new AccountConfigCallbackResponse
            {
                status = ResponseStatusEnum.Failure,
                payload = new Dictionary<string, object>
                {
                    { "errorCode", errorCode },
                    { "errorDescription", errorDescription },
                    { "payload", payload }
                }
            };
        }
    }

    public enum ResponseStatusEnum
    {
        Success = 0,
        Failure,
        Error
    }

    /// <summary>
    /// Error codes shared with the receiver and the page. Success is 0.
    /// </summary>
    public enum ErrorStatus
    {
        Success = 0,
        AccountActivationNotCompleted,
        CertificateWarning,
        AccountConfigShutdown,
        FetchAppConfigError,
        DefaultAppConfigError,
        AccountRejectedByOperator,
        SingleGACSAccountExists,
        AddCloudAccountException,
        AddCustomPortalAccountException,
        AddOnPremAccountException
    }

    public static class ErrorStatusExtensions
    {
        /// <summary>
        /// A short sentence for logs and messages. Codes the enum does not name (the receiver may
        /// send others) are reported with their number.
        /// </summary>
        public static string ToUserString(this ErrorStatus status)
        {
            switch (status)
            {
                case ErrorStatus.Success:
                    return "The operation completed successfully.";
                case ErrorStatus.AccountActivationNotCompleted:
                    return "The account activation has not been completed.";
                case ErrorStatus.CertificateWarning:
                    return "The server certificate could not be verified.";
                case ErrorStatus.AccountConfigShutdown:
                    return "Account configuration is shutting down.";
                case ErrorStatus.FetchAppConfigError:
                    return "The app configuration could not be fetched.";
                case ErrorStatus.DefaultAppConfigError:
                    return "The app configuration request failed.";
                case ErrorStatus.AccountRejectedByOperator:
                    return "No account that can be trusted was found.";
                case ErrorStatus.SingleGACSAccountExists:
                    return "Only a single account is allowed and one already exists.";
                case ErrorStatus.AddCloudAccountException:
                    return "The cloud account could not be added.";
                case ErrorStatus.AddCustomPortalAccountException:
                    return "The web store could not be added.";
                case ErrorStatus.AddOnPremAccountException:
                    return "The on-premises account could not be added.";
                default:
                    return "An unknown error occurred (code " + (int)status + ").";
            }
        }
    }
}
