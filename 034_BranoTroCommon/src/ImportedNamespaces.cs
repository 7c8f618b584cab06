// Namespaces that files across the suite import (using directives) but whose types live elsewhere or
// no longer exist. Each holds one internal marker type so the namespace also exists in this assembly's
// metadata for the parts that reference it.
namespace BranoTro.Common.Alignment { internal static class NamespaceMarker { } }
namespace BranoTro.Common.Constants { internal static class NamespaceMarker { } }
namespace BranoTro.Common.EnumCmdProtocol { internal static class NamespaceMarker { } }
namespace BranoTro.Common.Logging { internal static class NamespaceMarker { } }
namespace BranoTro.Common.TimingInfo { internal static class NamespaceMarker { } }
namespace BranoTro.Common.DataModel.LevitationEngineInterface { internal static class NamespaceMarker { } }
namespace BranoTro.Common.Extensions
{
    /// <summary>
    /// Imported with `using static` next to EnumExtensions; the attribute readers themselves are in EnumExtensions.
    /// </summary>
    public static class AttributeExtensions { }
}
