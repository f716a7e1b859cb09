using QRCoder;

namespace PridaRen
{
    internal static class Qr
    {
        /// <summary>
        /// QRCoder encodes the text; its matrix carries a four-module quiet zone on every side,
        /// which is cut here because ShowQr draws its own. Result is [y, x], true for dark.
        /// </summary>
        public static bool[,] Encode(string text)
        {
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            {
                const int quiet = 4;
                int n = data.ModuleMatrix.Count - quiet * 2;
                var bits = new bool[n, n];
                for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    bits[y, x] = data.ModuleMatrix[y + quiet][x + quiet];
                return bits;
            }
        }
    }
}
