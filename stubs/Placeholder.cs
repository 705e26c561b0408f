// Stand-in for the host's namespaces that the plug-in imports but uses nothing from: one placeholder each.
namespace Autodesk.AutoCAD.ApplicationServices.PreferencesFiles { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.Internal.Dc { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.Windows.ToolPalette { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.Windows.Extensions { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.Windows.Extensions.Data { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.BoundaryRepresentation { internal static class NamespacePlaceholder { } }
namespace AcDx { internal static class NamespacePlaceholder { } }
