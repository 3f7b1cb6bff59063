// Stand-in for namespaces of the host's libraries that src files import (mostly AuthHelper.cs) but use
// nothing from: a `using` of a namespace that has no type does not compile, so each one holds one
// empty marker type here. The markers are not used anywhere.

namespace Obrotro.DeliveryServices.Interop.ICA
{
    public static class IcaInteropNamespaceMarker
    {
    }
}

namespace Obrotro.JacarPrimaryObjects.ClientConfiguration
{
    public static class ClientConfigurationNamespaceMarker
    {
    }
}

namespace Obrotro.SingleLogOnSvcLib
{
    public static class SingleLogOnSvcLibNamespaceMarker
    {
    }
}

namespace Dazzle.Model.Authentication.Mode
{
    public static class AuthenticationModeNamespaceMarker
    {
    }
}

namespace Dazzle.Model.Configuration
{
    public static class ModelConfigurationNamespaceMarker
    {
    }
}

namespace Dazzle.Model.Ica.File
{
    public static class IcaFileNamespaceMarker
    {
    }
}

namespace Dazzle.Model.Provider.Module
{
    public static class ProviderModuleNamespaceMarker
    {
    }
}

namespace Dazzle.Net
{
    public static class DazzleNetNamespaceMarker
    {
    }
}

namespace CWA.Web
{
    public static class CwaWebNamespaceMarker
    {
    }
}

namespace Dazzle.Common.Models
{
    public static class CommonModelsNamespaceMarker
    {
    }
}

namespace Dazzle.Common.Browsers
{
    public static class CommonBrowsersNamespaceMarker
    {
    }
}

namespace Dazzle.Logger.Utils
{
    public static class LoggerUtilsNamespaceMarker
    {
    }
}

namespace Dazzle.MP.ApplicationList
{
    public static class ApplicationListNamespaceMarker
    {
    }
}

namespace Dazzle.Shared
{
    public static class DazzleSharedNamespaceMarker
    {
    }
}

namespace Dazzle.Shared.Logger
{
    public static class SharedLoggerNamespaceMarker
    {
    }
}

namespace Dazzle.WorkerIpc
{
    public static class WorkerIpcNamespaceMarker
    {
    }
}

namespace SentryCrashReportingHelper.Classes.Common
{
    public static class SentryClassesCommonNamespaceMarker
    {
    }
}
