/*
 * Chooses the HTTP transport. When the process was launched with the private test argument,
 * traffic goes through the local test transport; otherwise it uses a standard handler with its own
 * cookie container and automatic redirects turned off.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Veldador.Workshop {
    public static class InstalledNpcTestConnection {
        public const string Argument = "-veldador-private-npc-test";
        /// <summary>
        /// Reads the command line once, when the type initializes, so the flag stays fixed for the
        /// rest of the run.
        /// </summary>
        public static readonly bool Enabled = HasFlag(Environment.GetCommandLineArgs());

        public static bool HasFlag(string[] arguments) {
            return Array.IndexOf(arguments, Argument) >= 0;
        }

        public static HttpMessageHandler CreateHandler() {
            if(Enabled) {
                UnityEngine.Debug.LogWarning(
                    "PRIVATE NPC TEST: API traffic is restricted to localhost:33923. " +
                    "Use only the private test account; live maintenance is unchanged.");
                return new NpcLocalTestTransport();
            }
            return new HttpClientHandler {
                CookieContainer = new CookieContainer(),
                UseCookies = true,
                AllowAutoRedirect = false
            };
        }
    }
}
