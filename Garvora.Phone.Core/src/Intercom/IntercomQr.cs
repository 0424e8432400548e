using QRCoder;

namespace Garvora.Phone.Intercom;

/// <summary>QR codes of intercom links, as module matrices the UI draws.</summary>
public static class IntercomQr
{
    /// <summary>The payload's QR (error correction M) without the quiet zone: side <c>n</c> and the row-major dark modules; null when it does not fit.</summary>
    public static (int N, bool[] Bits)? Matrix(string payload)
    {
        if (string.IsNullOrEmpty(payload)) return null;
        try
        {
            using var data = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            const int quiet = 4;
            var n = data.ModuleMatrix.Count - 2 * quiet;
            var bits = new bool[n * n];
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                    bits[y * n + x] = data.ModuleMatrix[y + quiet][x + quiet];
            return (n, bits);
        }
        catch (QRCoder.Exceptions.DataTooLongException) { return null; }
    }
}
