/*
 * Renders a payment URL as a QR code and returns it as a base64 SVG data URI, or an empty string
 * for blank input.
 */
using System.Collections.Generic;
using System;
using Net.Codecrete.QrCodeGenerator;

namespace Gizmo.PaymentProviders;

public class QrGenerator
{
    public static string GetBase64QrImage(string paymentUrl)
    {
        if (string.IsNullOrWhiteSpace(paymentUrl))
        {
            return string.Empty;
        }

        List<QrSegment> segments = QrSegment.MakeSegments(paymentUrl);
        // High error correction, versions 1 to 40, automatic mask, error level raised when space
        // allows; the SVG below has no border.
        QrCode code = QrCode.EncodeSegments(segments, QrCode.Ecc.High, 1, 40, -1, true);
        string svg = code.ToSvgString(0);
        var bytes = System.Text.Encoding.UTF8.GetBytes(svg);

        const string image = "data:image/svg+xml;charset=utf-8;base64, ";
        var base64 = image + Convert.ToBase64String(bytes);

        return base64;
    }
}
