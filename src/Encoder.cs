using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using QRCoder;

//IO.FIL.WindowsFormsApp1.Encoder.code 二维码编码生成

public static class Encoder
{
    public static Bitmap code(string msg, int version, int pixel, string icon_path, int icon_size, int icon_border, bool white_edge)
    {
        QRCodeGenerator qR = new QRCodeGenerator();
        QRCode qr = new QRCode(qR.CreateQrCode(msg, QRCodeGenerator.ECCLevel.M, true, true, QRCodeGenerator.EciMode.Utf8, version));
        return qr.GetGraphic(pixel, Color.Black, Color.White, null, 0, icon_border, white_edge);
    }
}
