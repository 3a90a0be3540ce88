/*
 * Captures the current game's mode for progression checks. No game, sandbox, modes other than
 * career or science, and a missing R&D instance all give no tech test. Otherwise a tech id counts
 * as unlocked when its R&D state is Available.
 */
using KSP.Localization;

namespace TalbeRel.Koffee {
	static class KspGameProgressionContext {
		internal static IGameProgressionContext Capture() {
			Game game = HighLogic.CurrentGame;
			if (game == null) return new GameProgressionContext(KoffeeGameMode.Other, null);
			if (game.Mode == Game.Modes.SANDBOX) return new GameProgressionContext(KoffeeGameMode.Sandbox, null);
			var mode = game.Mode == Game.Modes.CAREER ? KoffeeGameMode.Career :
				game.Mode == Game.Modes.SCIENCE_SANDBOX ? KoffeeGameMode.Science : KoffeeGameMode.Other;
			if (mode == KoffeeGameMode.Other || ResearchAndDevelopment.Instance == null) return new GameProgressionContext(mode, null);
			return new GameProgressionContext(mode, techId => ResearchAndDevelopment.GetTechnologyState(techId) == RDTech.State.Available);
		}
	}
}
