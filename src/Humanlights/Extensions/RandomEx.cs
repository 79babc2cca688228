/*
 * Builds a string of the given length from letters and digits, each drawn independently from the
 * shared generator, so characters can repeat.
 */
using System;

namespace Humanlights.Extensions
{
    /// <summary>
    /// Random values.
    /// </summary>
    public static class RandomEx
    {
        private const string Characters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static string GetRandomString(int length)
        {
            return new string(Random.Shared.GetItems(Characters.ToCharArray(), length));
        }
    }
}
