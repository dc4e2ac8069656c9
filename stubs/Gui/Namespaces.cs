// Stand-in for the outside widget library: namespaces the mod imports but takes no type from.
// Each needs one type to exist; these placeholders are all they hold here.
namespace Gui.Core { internal static class Placeholder { } }
namespace Gui.Core.Framework { internal static class Placeholder { } }
namespace Gui.Core.Layout { internal static class Placeholder { } }
namespace Gui.Icons { internal static class Placeholder { } }
namespace Gui.Icons.Text { internal static class Placeholder { } }
namespace Gui.Widgets.Gestures { internal static class Placeholder { } }
