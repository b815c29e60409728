// The host's namespaces that the plug-in's files import without using a type from them; in the
// host stand-in each holds only this marker, so the plug-in's using lines resolve.
namespace MissionPlanner.ArduPilot { internal static class NamespaceMarker { } }
namespace MissionPlanner.Comms { internal static class NamespaceMarker { } }
namespace MissionPlanner.Controls.Icon { internal static class NamespaceMarker { } }
namespace MissionPlanner.Controls.PreFlight { internal static class NamespaceMarker { } }
namespace MissionPlanner.GCSViews.ConfigurationView { internal static class NamespaceMarker { } }
namespace MissionPlanner.Graphs { internal static class NamespaceMarker { } }
namespace MissionPlanner.Log { internal static class NamespaceMarker { } }
namespace MissionPlanner.Utilities.LTM { internal static class NamespaceMarker { } }
namespace MissionPlanner.Maps { public static class MapProviders { } }
namespace MissionPlanner.Controls { public static class MainSwitcher { } }
