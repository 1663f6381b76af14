/*
 * Holds license bytes and their signature. GetMergedBuffer returns a new array with the license
 * bytes followed directly by the signature bytes.
 */
namespace Gizmo.Server.Models;

internal sealed class SignedLicense
{
    public byte[] LicenseData;
    public byte[] Signature;

    public byte[] GetMergedBuffer()
    {
        var merged = new byte [LicenseData.Length + Signature.Length];

        Array.Copy(LicenseData, merged, LicenseData.Length);
        Array.Copy(Signature, 0, merged, LicenseData.Length, Signature.Length);

        return merged;
    }
}
