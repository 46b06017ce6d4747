/*
 * Guards that return when a value passes and otherwise throw an exception whose message includes
 * the offending value; the methods share no state.
 */
using System;
using System.Globalization;

public static class Shapes
{
    public static void CheckScale(double scale)
    {
        if (scale <= 0)
            throw new ArgumentException($"scale must be positive, got {scale}");
    }

    public static void CheckAxis(int axis, int ndim)
    {
        if (axis >= ndim)
            throw new ArgumentOutOfRangeException(nameof(axis), axis, "axis is out of bounds");
    }

    public static void CheckSize(int size, int expected)
    {
        if (size != expected)
            throw new InvalidOperationException("cannot reshape: " + Describe(size));
        // Reached only when size equals expected; this message is built with the invariant
        // culture.
        if (size < 0)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"negative size {size}"));
    }

    static string Describe(int size) => $"array of size {size}";
}
