/*
 * Renders text as a QR code bitmap for WPF. GenerateMatrix gets the module grid from QRCoder
 * without its quiet zone. GenerateQrBitmap then draws each dark module as a square block of pixels
 * on a white canvas with a four-module border. Any exception yields a plain 100x100 light grey
 * image instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;

public static class QrCodeHelper
{
    public static BitmapSource GenerateQrBitmap(string content, int targetSize = 250)
    {
        try
        {
            bool[,] matrix = GenerateMatrix(content);
            int size = matrix.GetLength(0);
            // Scale is the integer number of pixels per module, with a minimum of 2, so the image
            // stays at or below targetSize unless that minimum applies. For example, 25 modules
            // and a target of 250 give 250/33 = 7, which makes a 231-pixel image.
            int scale = Math.Max(2, targetSize / (size + 8));
            int finalSize = (size + 8) * scale;
            // Pixels are BGRA32 with 4 bytes each and no row padding, so the stride is the width
            // times 4.
            int stride = finalSize * 4;
            byte[] pixels = new byte[finalSize * finalSize * 4];

            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i]     = 255;  // B
                pixels[i + 1] = 255;  // G
                pixels[i + 2] = 255;  // R
                pixels[i + 3] = 255;  // A
            }

            // This is the four-module margin, expressed in pixels.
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
                                // Dark modules get one fixed dark colour and are fully opaque.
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
            // The fallback image has a fixed size and ignores targetSize.
            int fallbackSize = 100;
            byte[] fPixels = new byte[fallbackSize * fallbackSize * 4];
            for (int i = 0; i < fPixels.Length; i += 4) { fPixels[i] = 240; fPixels[i+1] = 240; fPixels[i+2] = 240; fPixels[i+3] = 255; }
            return BitmapSource.Create(fallbackSize, fallbackSize, 96, 96, PixelFormats.Bgra32, null, fPixels, fallbackSize * 4);
        }
    }

    /// <summary>
    /// Builds the symbol with QRCoder at error-correction level L, in byte mode over UTF-8, at the
    /// smallest version that holds the text. The modules come back without the quiet zone, which
    /// GenerateQrBitmap adds.
    /// </summary>
    private static bool[,] GenerateMatrix(string text)
    {
        using (QRCoder.QRCodeGenerator generator = new QRCoder.QRCodeGenerator())
        using (QRCoder.QRCodeData data = generator.CreateQrCode(text ?? "", QRCoder.QRCodeGenerator.ECCLevel.L, true))
        {
            // QRCoder's matrix carries a 4-module quiet zone on every side.
            int size = data.ModuleMatrix.Count - 8;
            bool[,] grid = new bool[size, size];
            for (int r = 0; r < size; r++)
            {
                for (int c = 0; c < size; c++) grid[r, c] = data.ModuleMatrix[r + 4][c + 4];
            }
            return grid;
        }
    }
}
