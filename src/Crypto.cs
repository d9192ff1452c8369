using System.Security.Cryptography;
using System.Text;

namespace AlneRo;

/// <summary>Assinatura do manifesto: ECDSA P-256 com SHA-256 sobre o texto em UTF-8.</summary>
internal static class Crypto
{
    /// <summary>Chave pública do servidor de atualização (SubjectPublicKeyInfo, base64).</summary>
    private const string ChavePublica =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE8pbJYEAGl0JAoGkvIXrLZkW9l137PbbJpkqsqrnoN354EykLrIVYrjscJEU4uS0se2B2TLSxSNc5vIiDf+NzmQ==";

    /// <summary>sig em base64. Qualquer entrada malformada é false, nunca exceção.</summary>
    public static bool Verificar(string texto, string sig)
    {
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ChavePublica), out _);
            return ec.VerifyData(Encoding.UTF8.GetBytes(texto), Convert.FromBase64String(sig), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }
}
