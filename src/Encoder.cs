/*
 * Builds a QR code bitmap from a text message with QRCoder, using error-correction level M and
 * UTF-8 ECI, and can draw an icon loaded from a file in its centre.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using QRCoder;

//IO.FIL.WindowsFormsApp1.Encoder.code 二维码编码生成

public static class Encoder
{
    public static Bitmap code(string msg, int version, int pixel, string icon_path, int icon_size, int icon_border, bool white_edge)
    {
        using (QRCodeGenerator generator = new QRCodeGenerator())
        using (QRCodeData data = generator.CreateQrCode(msg, QRCodeGenerator.ECCLevel.M, true, true, QRCodeGenerator.EciMode.Utf8, version))
        using (QRCode qr = new QRCode(data))
        using (Bitmap icon = string.IsNullOrEmpty(icon_path) ? null : new Bitmap(icon_path))
        {
            // The last argument decides whether the white quiet zone is drawn around the code.
            return qr.GetGraphic(pixel, Color.Black, Color.White, icon, icon_size, icon_border, white_edge);
        }
    }
}
