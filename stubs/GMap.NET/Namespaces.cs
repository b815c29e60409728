// The map library's namespaces that the plug-in's files import without using a type from them;
// in this replacement each holds only this marker, so those using lines resolve.
namespace GMap.NET.WindowsForms.ToolTips { internal static class NamespaceMarker { } }
namespace GMap.NET.MapProviders { internal static class NamespaceMarker { } }
namespace GMap.NET.Entity { internal static class NamespaceMarker { } }
namespace GMap.NET.Drawing { internal static class NamespaceMarker { } }
