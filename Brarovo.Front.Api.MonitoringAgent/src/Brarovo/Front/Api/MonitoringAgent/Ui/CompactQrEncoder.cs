using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Brarovo.Front.Api.MonitoringAgent.Ui
{
    /// <summary>QR-код полезной нагрузки в WPF-картинку: чёрные модули на белом, с тихой зоной.</summary>
    internal static class CompactQrEncoder
    {
        public static BitmapSource ToBitmapSource(string payload, int pixelsPerModule, int quietModules)
        {
            if (string.IsNullOrEmpty(payload))
                throw new ArgumentException("Пустой payload QR.", nameof(payload));
            pixelsPerModule = Math.Max(1, pixelsPerModule);
            quietModules = Math.Max(0, quietModules);

            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.L))
            {
                // ModuleMatrix carries QRCoder's own quiet zone around the symbol; it is replaced
                // by quietModules.
                var size = 21 + 4 * (data.Version - 1);
                var offset = (data.ModuleMatrix.Count - size) / 2;
                var side = (size + 2 * quietModules) * pixelsPerModule;
                var pixels = new byte[side * side];
                for (var i = 0; i < pixels.Length; i++)
                    pixels[i] = 0xFF;

                for (var row = 0; row < size; row++)
                {
                    for (var col = 0; col < size; col++)
                    {
                        if (!data.ModuleMatrix[row + offset][col + offset])
                            continue;
                        var top = (row + quietModules) * pixelsPerModule;
                        var left = (col + quietModules) * pixelsPerModule;
                        for (var y = 0; y < pixelsPerModule; y++)
                            for (var x = 0; x < pixelsPerModule; x++)
                                pixels[(top + y) * side + left + x] = 0x00;
                    }
                }

                var bitmap = BitmapSource.Create(side, side, 96, 96, PixelFormats.Gray8, null, pixels, side);
                bitmap.Freeze();
                return bitmap;
            }
        }
    }
}
