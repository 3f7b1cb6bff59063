/*
 * Plain holder of two settable strings, WebView and referenceUri.
 */
namespace AccountConfig
{
    public class SwitchNativeWebViewParams
    {
        public string WebView
        {
            get; set;
        }
        public string referenceUri
        {
            get; set;
        }
    }
}
