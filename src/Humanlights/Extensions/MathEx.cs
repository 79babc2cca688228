/*
 * Scales value/total to max: 1 of 4 with max 100 gives 25.
 */
namespace Humanlights.Extensions
{
    /// <summary>
    /// Arithmetic helpers.
    /// </summary>
    public static class MathEx
    {
        public static float Percentage(int value, int total, float max)
        {
            return (float)value / total * max;
        }
    }
}
