// Namespaces that first-commit files import (using lines) but take nothing from:
// each needs one declared type to exist.
namespace Assets.Scripts.POI { internal static class NamespaceMarker { } }
namespace Assets.Scripts.HexCombat { internal static class NamespaceMarker { } }
namespace Assets.Scripts.UI.InGame { internal static class NamespaceMarker { } }
namespace Common { internal static class NamespaceMarker { } }
namespace HexaWars.Common { internal static class NamespaceMarker { } }
