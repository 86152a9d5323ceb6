using System;
using System.Drawing;
using System.IO;

internal static class TestFiles
{
    /// <summary>
    /// A file of the stand-ins in stubs/, found from the test assembly's folder (tests/bin/Debug/net48).
    /// </summary>
    public static string Stub(string relativePath)
    {
        return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", relativePath));
    }

    /// <summary>
    /// Counts the near-white (headline text) pixels in a band of rows of a banner.
    /// </summary>
    public static int BrightPixels(Image image, int top, int bottom)
    {
        var bitmap = (Bitmap)image;
        var count = 0;
        for (var y = top; y < bottom; y++)
        {
            for (var x = 0; x < bitmap.Width / 2; x++)
            {
                if (bitmap.GetPixel(x, y).GetBrightness() > 0.8f)
                {
                    count++;
                }
            }
        }
        return count;
    }
}
