/*
 * Registers the mod with BepInEx, running only under Rounds.exe after the two listed dependencies
 * load. On Start it builds the egg card before creating the ChaosDirector with this plugin's
 * logger.
 */
using BepInEx;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Cards;

namespace HuevitoRey
{
    [BepInDependency("com.willis.rounds.modsplus")]
    [BepInDependency("com.willis.rounds.unbound")]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModId = "com.fennotro.rounds.huevito-rey";
        public const string ModName = "Huevito Rey";
        public const string Version = "1.6.0";

        private void Start()
        {
            CustomCard.BuildCard<HuevitoReyCard>();
            ChaosDirector.Create(Logger, this);
            Logger.LogInfo("Huevito Rey cargado: la yema manda y el anfitrion puede abrir las reglas con F8 o con el boton visible.");
        }
    }
}
