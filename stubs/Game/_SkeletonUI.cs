// Placeholder declarations, replaced by the real stand-ins for the game's UI.
namespace KSP.Localization { public static class Localizer {} }
namespace KSP.UI { }
namespace KSP.UI.Screens { public class ApplicationLauncherButton {} public class ApplicationLauncher { public static void Create() {} } public class MessageSystem {} }
namespace KSP.UI.TooltipTypes { public class TooltipController_CrewAC {} public class TooltipController_Text {} }
public class PopupDialog { public static void ClearAll() {} }
public class UISkinDef : UnityEngine.Object {}
public class EditorLogic { public static void Create() {} }
public class ShipConstruct {} public class VesselCrewManifest {}
public class PreFlightTests { public interface IPreFlightTest {} } public class PreFlightCheck {}
