// Placeholder declarations, replaced by the real stand-ins for the game's contracts system.
namespace Contracts { public class Contract {} }
namespace Contracts.Parameters { public class Dummy {} }
