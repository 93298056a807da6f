/*
 * Decides whether a presence update may be sent again, based on when the last one was sent and
 * when the last one completed.
 */
using System;

namespace Veldador.Workshop
{
    public static class PresenceCadence
    {
        public const double Interval = 0.5;
        public const double CompletionGap = 0.21;
        /// <summary>
        /// True before any send, or once 0.5 s have passed since sending and 0.21 s since
        /// completion; sent 0.6 s ago but completed 0.1 s ago gives false.
        /// </summary>
        public static bool Ready(DateTime sent, DateTime completed, DateTime now)
        {
            return sent == default
                || (now - sent).TotalSeconds >= Interval
                    && (now - completed).TotalSeconds >= CompletionGap;
        }
    }
}
