/*
 * Sets the Harmony priorities for the mod's transpilers. Harmony applies higher values first, and
 * each transpiler sees the instructions produced by those before it. Mechanic at 217 therefore
 * rewrites first and BargainHunter at 200 last, and every value is distinct.
 */
namespace LethalRPG
{
    static class TranspilerPriority
    {
        public const int Mechanic = 217;
        public const int Overcharge = 216;
        public const int GhostStep = 215;
        public const int SoftLanding = 214;
        public const int CadaverPlantKillGuard = 213;
        public const int GentleCollector = 212;
        public const int PestControl = 211;
        public const int GunkProof = 210;
        public const int Marksman = 209;
        public const int Analyst = 208;
        public const int Strength = 207;
        public const int SurefootedSinking = 206;
        public const int Adrenaline = 205;
        public const int Stamina = 204;
        public const int Sneak = 203;
        public const int Lungs = 202;
        public const int Packmule = 201;
        public const int BargainHunter = 200;
    }
}
