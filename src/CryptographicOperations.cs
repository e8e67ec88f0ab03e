/*
 * The two CryptographicOperations helpers that .NET Framework 4.8 lacks: wiping a buffer and
 * comparing two byte sequences in time that does not depend on where they differ.
 */
namespace System.Security.Cryptography;

internal static class CryptographicOperations
{
    internal static void ZeroMemory(byte[] buffer) => Array.Clear(buffer, 0, buffer.Length);

    internal static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        if (left.Length != right.Length) return false;
        int difference = 0;
        for (int i = 0; i < left.Length; i++) difference |= left[i] ^ right[i];
        return difference == 0;
    }
}
