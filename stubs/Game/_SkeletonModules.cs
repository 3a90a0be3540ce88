// Placeholder declarations, replaced by the real stand-ins for the game's resource and part modules.
namespace Expansions.Serenity { public class ModuleRoboticController {} }
public class BaseConverter : PartModule {} public class ModuleScienceConverter : BaseConverter {} public class ConversionRecipe {} public struct ConverterResults {}
public interface IResourceBroker {} public class ResourceBroker {} public class ResourceConverter {}
public class ModuleInventoryPart : PartModule { public void SaveTo(ConfigNode n) {} } public class StoredPart {}
public class ModuleDockingNode : PartModule {} public class ModuleAnimateGeneric : PartModule {} public class ModuleLight : PartModule {}
public interface IScalarModule {} public interface IPartMassModifier {} public interface IPartCostModifier {} public enum ModifierStagingSituation {} public enum ModifierChangeWhen {}
public class KerbalEVA : PartModule {}
