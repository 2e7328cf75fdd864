/*
 * Signs text with an RSA private key and deciphers AES-protected passwords. Both methods catch
 * every exception: on any failure the signature comes back as an empty string and the decryption
 * comes back as null.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace MelneFen
{
    public class CSSL
    {
        private string m_pwd;

        #region Construtor
        public CSSL()
        {
        }
        #endregion

        #region Públicos

        /// <summary>
        /// Builds the RSA private key from eight base64 parts and signs the Windows-1252 bytes of
        /// sToHash with SHA-1 through SignData. It returns the signature as base64, or "" if any
        /// part is bad base64, the parts don't form a valid key, or signing fails.
        /// </summary>
        public string Assina_Nova(String sToHash,
            String Modulus,
            String Exponent,
            String P,
            String Q,
            String DP,
            String DQ,
            String InverseQ,
            String D
            )
        {
            String f_assStr = "";
            try
            {
                RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
                RSAParameters rsaParameters = new RSAParameters();

                rsaParameters.Modulus = Convert.FromBase64String(Modulus);
                rsaParameters.Exponent = Convert.FromBase64String(Exponent);
                rsaParameters.P = Convert.FromBase64String(P);
                rsaParameters.Q = Convert.FromBase64String(Q);
                rsaParameters.DP = Convert.FromBase64String(DP);
                rsaParameters.DQ = Convert.FromBase64String(DQ);
                rsaParameters.InverseQ = Convert.FromBase64String(InverseQ);
                rsaParameters.D = Convert.FromBase64String(D);

                rsaCryptoServiceProvider.ImportParameters(rsaParameters);

                // A verifier must hash the same Windows-1252 bytes; characters outside that code
                // page don't keep their own byte value.
                byte[] abToSign = System.Text.Encoding.GetEncoding("Windows-1252").GetBytes(sToHash);
                Byte[] bytes = rsaCryptoServiceProvider.SignData(abToSign, "SHA1");
                f_assStr = Convert.ToBase64String(bytes);
            }
            catch { }
            return f_assStr;
        }

        /// <summary>
        /// A password as Utilizador.Password keeps it, deciphered with the key keyp: the same
        /// cipher as MainMod.EncryptData. Text that the key can't decipher gives null, which
        /// matches no password.
        /// </summary>
        public string Decrypt(string passBD, string keyp)
        {
            try
            {
                // The input is the 16-byte IV followed by the ciphertext. For example, 48 decoded
                // bytes give a 16-byte IV and 32 bytes, or two AES blocks, of ciphertext. Fewer
                // than 16 bytes make Array.Copy throw, which yields null.
                byte[] entrada = Convert.FromBase64String(passBD);
                using (Aes aes = Aes.Create())
                {
                    // The 32-byte SHA-256 hash of the UTF-8 key text gives a 256-bit AES key, so
                    // any key text, even a short one, yields a key of valid length.
                    aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(keyp));
                    byte[] iv = new byte[16];
                    Array.Copy(entrada, iv, 16);
                    aes.IV = iv;
                    byte[] dados = aes.CreateDecryptor().TransformFinalBlock(entrada, 16, entrada.Length - 16);
                    return Encoding.UTF8.GetString(dados);
                }
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
