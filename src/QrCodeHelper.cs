using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;

public static class QrCodeHelper
{
    /// <summary>
    /// Renders content as a Bgra32 QR bitmap with a 4-module quiet zone. Each module is at least 2
    /// pixels, so the image may be larger than targetSize. For example, version 1 (21 modules) at
    /// 250 gives scale 8 and 232 px. Any failure returns a plain 100x100 light-grey image instead
    /// of throwing.
    /// </summary>
    public static BitmapSource GenerateQrBitmap(string content, int targetSize = 250)
    {
        try
        {
            bool[,] matrix = GenerateMatrix(content);
            int size = matrix.GetLength(0);
            // Integer division rounds down, so the result never exceeds targetSize unless the
            // minimum scale of 2 applies.
            int scale = Math.Max(2, targetSize / (size + 8));
            int finalSize = (size + 8) * scale;
            int stride = finalSize * 4;
            byte[] pixels = new byte[finalSize * finalSize * 4];

            // The buffer starts fully white and opaque, and only dark modules are painted over it.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i]     = 255;  // B
                pixels[i + 1] = 255;  // G
                pixels[i + 2] = 255;  // R
                pixels[i + 3] = 255;  // A
            }

            int quietZone = 4 * scale;
            for (int r = 0; r < size; r++)
            {
                for (int c = 0; c < size; c++)
                {
                    if (matrix[r, c])
                    {
                        int startX = quietZone + (c * scale);
                        int startY = quietZone + (r * scale);
                        for (int py = 0; py < scale; py++)
                        {
                            int rowOff = (startY + py) * stride;
                            for (int px = 0; px < scale; px++)
                            {
                                int offset = rowOff + ((startX + px) * 4);
                                pixels[offset]     = 24;  // B
                                pixels[offset + 1] = 16;  // G
                                pixels[offset + 2] = 34;  // R
                                pixels[offset + 3] = 255; // A
                            }
                        }
                    }
                }
            }

            return BitmapSource.Create(finalSize, finalSize, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        }
        catch
        {
            int fallbackSize = 100;
            byte[] fPixels = new byte[fallbackSize * fallbackSize * 4];
            for (int i = 0; i < fPixels.Length; i += 4) { fPixels[i] = 240; fPixels[i+1] = 240; fPixels[i+2] = 240; fPixels[i+3] = 255; }
            return BitmapSource.Create(fallbackSize, fallbackSize, 96, 96, PixelFormats.Bgra32, null, fPixels, fallbackSize * 4);
        }
    }

    /// <summary>
    /// Builds a byte-mode symbol, choosing the smallest version 1..20 whose capacity in the table
    /// fits the UTF-8 length. Longer input stays at version 20 and is cut off when the data modules
    /// run out.
    /// </summary>
    private static bool[,] GenerateMatrix(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text ?? "");
        int len = data.Length;

        int version = 1;
        int[] dataCapacities = { 17, 32, 53, 78, 106, 134, 154, 192, 230, 271, 321, 367, 425, 458, 520, 586, 644, 718, 792, 858 };
        for (int v = 1; v <= 20; v++) {
            if (dataCapacities[v - 1] >= len) { version = v; break; }
            version = v;
        }

        // Each version adds 4 modules per side: v1 is 21 and v20 is 97.
        int size = 21 + (version - 1) * 4;
        bool[,] grid = new bool[size, size];
        bool[,] reserved = new bool[size, size];

        DrawFinder(grid, reserved, 0, 0);
        DrawFinder(grid, reserved, size - 7, 0);
        DrawFinder(grid, reserved, 0, size - 7);

        // Timing patterns alternate, starting dark at index 8, between the finder separators.
        for (int i = 8; i < size - 8; i++)
        {
            grid[6, i] = i % 2 == 0;
            grid[i, 6] = i % 2 == 0;
            reserved[6, i] = true;
            reserved[i, 6] = true;
        }

        // This is the fixed dark module beside the lower-left finder, at row 4v+9.
        grid[(4 * version) + 9, 8] = true;
        reserved[(4 * version) + 9, 8] = true;

        // Reserves the format-information strips around the finders so data bits skip them.
        for (int i = 0; i < 9; i++)
        {
            if (i != 6) { reserved[8, i] = true; reserved[i, 8] = true; }
        }
        for (int i = 0; i < 8; i++)
        {
            reserved[8, size - 1 - i] = true;
            reserved[size - 1 - i, 8] = true;
        }

        int bitIdx = 0;
        List<bool> bits = new List<bool>();
        // Mode: Byte (0100)
        bits.Add(false); bits.Add(true); bits.Add(false); bits.Add(false);
        // The byte-mode count field is 8 bits up to version 9 and 16 bits above that.
        int charCountBits = version <= 9 ? 8 : 16;
        for (int i = charCountBits - 1; i >= 0; i--) bits.Add(((len >> i) & 1) == 1);
        foreach (byte b in data) { for (int i = 7; i >= 0; i--) bits.Add(((b >> i) & 1) == 1); }
        for (int i = 0; i < 4; i++) bits.Add(false); // Terminator

        // Places bits in two-column strips from the right edge, alternating upward and downward.
        // Column 6 holds the vertical timing pattern and is skipped.
        int col = size - 1;
        bool upward = true;
        while (col > 0)
        {
            if (col == 6) col--;
            for (int wR = 0; wR < size; wR++)
            {
                int r = upward ? size - 1 - wR : wR;
                for (int offset = 0; offset < 2; offset++)
                {
                    int c = col - offset;
                    if (!reserved[r, c])
                    {
                        // After the data bits run out, the remaining modules get a position
                        // pattern. Every module is then flipped where (r+c) is even.
                        bool val = bitIdx < bits.Count ? bits[bitIdx++] : ((r + c) % 3 == 0);
                        if ((r + c) % 2 == 0) val = !val;
                        grid[r, c] = val;
                    }
                }
            }
            upward = !upward;
            col -= 2;
        }

        // The 15-bit format word is written twice, once around the top-left finder and once split
        // between the other two finders.
        int formatVal = 30660;
        for (int i = 0; i < 15; i++)
        {
            bool bitVal = ((formatVal >> (14 - i)) & 1) == 1;
            if (i < 6) grid[8, i] = bitVal;
            else if (i == 6) grid[8, 7] = bitVal;
            else if (i == 7) grid[8, 8] = bitVal;
            else if (i == 8) grid[7, 8] = bitVal;
            else grid[14 - i, 8] = bitVal;

            if (i < 8) grid[size - 1 - i, 8] = bitVal;
            else grid[8, size - 15 + i] = bitVal;
        }

        return grid;
    }

    /// <summary>
    /// Draws a 7x7 finder and reserves it plus a 1-module separator ring, clipped to the grid
    /// edges.
    /// </summary>
    private static void DrawFinder(bool[,] grid, bool[,] reserved, int startR, int startC)
    {
        for (int r = 0; r < 7; r++) {
            for (int c = 0; c < 7; c++) {
                bool val = (r == 0 || r == 6 || c == 0 || c == 6 || (r >= 2 && r <= 4 && c >= 2 && c <= 4));
                grid[startR + r, startC + c] = val;
                reserved[startR + r, startC + c] = true;
            }
        }
        for (int r = -1; r <= 7; r++) {
            for (int c = -1; c <= 7; c++) {
                int gr = startR + r, gc = startC + c;
                if (gr >= 0 && gr < grid.GetLength(0) && gc >= 0 && gc < grid.GetLength(1)) reserved[gr, gc] = true;
            }
        }
    }
}
