/*
 * Names two places a lantern is carried: the hand or the hip.
 */
namespace Veldador.Game
{
    public enum LanternCarry { Hand, Hip }
}
