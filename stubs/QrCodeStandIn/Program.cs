// Stand-in for the public QR code image service (not that service): answers
// GET /v1/create-qr-code/?size=WxH&data=... on 127.0.0.1 with a PNG QR code of data.
// Usage: QrCodeStandIn <port>
using System.Net;
using QRCoder;

var port = int.Parse(args[0]);
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("listening on 127.0.0.1:" + port);

while (true)
{
    var context = listener.GetContext();
    var response = context.Response;
    try
    {
        var data = context.Request.QueryString["data"];
        if (!context.Request.Url.AbsolutePath.TrimEnd('/').EndsWith("/create-qr-code") || string.IsNullOrEmpty(data))
        {
            response.StatusCode = 400;
            continue;
        }

        // size=320x320 asks for the image's width in pixels; the modules are scaled to fit it.
        var sizeText = (context.Request.QueryString["size"] ?? "320x320").Split('x')[0];
        var size = int.TryParse(sizeText, out var s) && s > 0 ? s : 320;
        using var generator = new QRCodeGenerator();
        using var code = generator.CreateQrCode(data, QRCodeGenerator.ECCLevel.M);
        var modules = code.ModuleMatrix.Count;
        var png = new PngByteQRCode(code).GetGraphic(Math.Max(1, size / modules));

        response.ContentType = "image/png";
        response.ContentLength64 = png.Length;
        response.OutputStream.Write(png, 0, png.Length);
    }
    finally
    {
        response.Close();
    }
}
