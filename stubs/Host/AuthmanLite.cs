// Stand-in for the host's lightweight sign-in window controller (AuthmanLite): whether the sign-in
// window is open and the page address it was opened for.
namespace AuthmanLite
{
    public class AuthmanLiteController
    {
        private static readonly AuthmanLiteController instance = new AuthmanLiteController();

        public static bool IsAMLWindowOpen { get; set; }

        public static AuthmanLiteController Instance
        {
            get { return instance; }
        }

        public string referenceUri { get; set; }

        public static AuthmanLiteController GetInstance()
        {
            return instance;
        }
    }
}
