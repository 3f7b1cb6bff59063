/*
 * Two public string fields, address and transactionId, with no logic or checks.
 */
namespace AccountConfig.GACS
{
    public class GetAppConfigDiscoveryDocumentReqObj
    {
        public string address;
        public string transactionId;
    }
}
