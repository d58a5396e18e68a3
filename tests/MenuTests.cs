/*
 * Checks the F8 rules window through the text lines GUI.Drawn lists and the clicks Program.Click
 * makes on named buttons. It covers opening and closing by key and by button, how Apply keeps
 * modifications and shows its confirmation, and the read-only view a client gets. Game.AsClient
 * switches the role for one test, and its finally block switches back because the "game"
 * collection shares this state.
 */
using System.Linq;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;

namespace HuevitoRey.Tests
{
    [Collection("game")]
    public sealed class MenuTests
    {
        /// <summary>
        /// This title line is present only while the window is open.
        /// </summary>
        private const string Window = "== Huevito Rey — reglas de la partida ==";

        [Fact]
        public void KeyAndButtonOpenAndCloseTheMenu()
        {
            Game.OpenMenu();
            Program.Click("Cerrar");
            Assert.DoesNotContain(Window, GUI.Drawn);

            // The key press is read on the next frame, so one frame runs before the check.
            Input.Press(KeyCode.F8);
            Program.Frames(1);
            // Each open and close logs how it happened, with the level padded to seven characters.
            Assert.Equal("[Info   :Huevito Rey] Selector F8 abierto.", ManualLogSource.Lines.Last());
            Assert.Contains(Window, GUI.Drawn);

            Program.Click("Cerrar reglas (F8)");
            Assert.Equal("[Info   :Huevito Rey] Selector botón cerrado.", ManualLogSource.Lines.Last());
            Assert.DoesNotContain(Window, GUI.Drawn);
            Program.Click("Reglas de la partida (F8)");
            Assert.Contains(Window, GUI.Drawn);
        }

        [Fact]
        public void ApplyKeepsTheFirstTicksInCatalogOrderUpToTheMaximum()
        {
            // Three are ticked but at most two are kept: Arena menguante is dropped even though it
            // is passed first, because the two kept come before it in the catalog.
            Game.Apply(2, 2, true, "Arena menguante", "Rivalidades", "Eventos aleatorios");
            Assert.Contains("| Reglas sincronizadas para todos. Ya pueden iniciar la partida. |", GUI.Drawn);

            Game.OpenMenu();
            Assert.Contains("[x] Eventos aleatorios", GUI.Drawn);
            Assert.Contains("[x] Rivalidades", GUI.Drawn);
            Assert.Contains("[ ] Arena menguante", GUI.Drawn);
            Assert.Contains("[x] Permitir votacion de reglas entre jugadores", GUI.Drawn);
            Assert.Contains("Intensidad: 2   (1 suave / 2 caotica / 3 ridicula)", GUI.Drawn);
            // Seed 2600 and round 0, since no round has started.
            Assert.Contains("Estado: 2 modificaciones | semilla 2600 | round 0", GUI.Drawn);

            // The confirmation line is gone within 60 frames.
            Program.Frames(60);
            Assert.DoesNotContain(GUI.Drawn, l => l.StartsWith("| Reglas sincronizadas"));
        }

        [Fact]
        public void AClientSeesTheRulesButCannotChangeThem()
        {
            Game.Apply(1, 4, false, "Rivalidades");
            Game.AsClient();
            try
            {
                Game.OpenMenu();
                // The third drawn line tells the client that only the host applies changes.
                Assert.Equal("Solo el anfitrion puede aplicar cambios; esta vista muestra tu estado local.", GUI.Drawn[2]);
                Program.Click("Eventos aleatorios");
                Program.Click("+");
                Program.Click("Aplicar y sincronizar");
                // The clicks on a modification, on + and on apply changed nothing: the box stays
                // unticked, intensity stays 1 and apply is disabled.
                Assert.Contains("[ ] Eventos aleatorios (disabled)", GUI.Drawn);
                Assert.Contains("Intensidad: 1   (1 suave / 2 caotica / 3 ridicula)", GUI.Drawn);
                Assert.Contains("[Aplicar y sincronizar] (disabled)", GUI.Drawn);

                Program.Click("Permitir votacion de reglas entre jugadores");
                // The voting box is expected to be ticked after the client's click, though Apply
                // left it off.
                Assert.Contains("[x] Permitir votacion de reglas entre jugadores", GUI.Drawn);
                Program.Click("Cerrar");
                Assert.DoesNotContain(Window, GUI.Drawn);
            }
            finally { Game.AsHost(); }
        }
    }
}
