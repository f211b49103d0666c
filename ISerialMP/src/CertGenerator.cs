/*
 * Creates a fresh 2048-bit RSA key and a self-signed SHA-256 certificate for the given common
 * name, valid for one year from now, and returns it reloaded from a password-protected PKCS#12
 * export.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ISerialMP
{
    public static class CertGenerator
    {
        public static X509Certificate2 CreateSelfSigned(string cn)
        {
            using var rsa = RSA.Create(2048);

            var req = new CertificateRequest(
                "CN=" + cn,
                rsa,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            req.CertificateExtensions.Add(
                new X509BasicConstraintsExtension(false, false, 0, false));

            req.CertificateExtensions.Add(
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));

            using var cert = req.CreateSelfSigned(
                DateTimeOffset.Now,
                DateTimeOffset.Now.AddYears(1));

            // Exporting and reloading gives back a certificate object that carries its own private
            // key, independent of the rsa and cert objects disposed at the end of this method.
            byte[] pfxBytes = cert.Export(X509ContentType.Pfx, "test123");

            return X509CertificateLoader.LoadPkcs12(
                pfxBytes,
                "test123",
                X509KeyStorageFlags.DefaultKeySet);
        }
    }
}
